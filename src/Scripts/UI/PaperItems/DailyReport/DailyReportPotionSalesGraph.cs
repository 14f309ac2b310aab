/*
 * Shows one potion's bar, sales count and change against the previous window, animating each from
 * zero over two seconds. Pointer enter and exit are forwarded to OnHover with the potion entity.
 */
using DG.Tweening;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DailyReportPotionSalesGraph : MonoBehaviour
{
    public RectTransform bar;
    public Image bottleIcon;
    public TextMeshProUGUI sales;
    public TextMeshProUGUI salesChange;
    
    public Entity Potion { get; private set; }
    
    public System.Action<Entity, bool> OnHover;
    
    /// <summary>
    /// length is a fraction of the bar's full width, read from the bar's current size before it is
    /// reset to zero and tweened out.
    /// </summary>
    public void SetPotion(Entity potion, float length, int numSales, int change)
    {
        Potion = potion;
        if (potion == Entity.Null)
        {
            // A null potion hides this graph.
            gameObject.SetActive(false);
            return;
        }
        
        bottleIcon.sprite = GameManager.UIManager.bottleIconManager.GetBottleSprite(potion, true);
        
        float maxLength = bar.sizeDelta.x;
        bar.sizeDelta = new Vector2(0, bar.sizeDelta.y);
        bar.DOSizeDelta(new Vector2(length * maxLength, bar.sizeDelta.y), 2);

        int numDisplayed = 0;
        int changeNumDisplayed = 0;
        DOTween.To(() => numDisplayed, (s) =>
        {
            numDisplayed = s;
            sales.text = numDisplayed.ToString();
        }, numSales, 2);
        
        if (change != 0)
        {
            DOTween.To(() => changeNumDisplayed, (s) =>
            {
                changeNumDisplayed = s;
                // The format writes positives with a plus, negatives with a minus and zero as
                // nothing: 3 gives (+3), -2 gives (-2), 0 gives ().
                salesChange.text = string.Format("({0:+#;-#;})", changeNumDisplayed);
            }, change, 2);
        }
        else
        {
            salesChange.text = "";
        }
    }
    
    public void OnPointerEnter(BaseEventData data)
    {
        OnHover?.Invoke(Potion, true);
    }
    
    public void OnPointerExit(BaseEventData data)
    {
        OnHover?.Invoke(Potion, false);
    }
}
