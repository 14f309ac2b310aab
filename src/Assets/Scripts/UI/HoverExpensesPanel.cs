/*
 * Fills a tooltip panel with a title and up to two body texts, sizes it to fit, places it beside
 * an anchor element and activates it. Hide releases the instance through Addressables instead of
 * deactivating it.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using TMPro;

public class HoverExpensesPanel : MonoBehaviour, IHideable
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI contentText;
    public TextMeshProUGUI contentText2;
    
    public bool IsVisible { get; set; }

    public void Show(string title, string content, string content2, RectTransform anchorRT)
    {
        IsVisible = true;
        
        titleText.SetText(title);

        // An empty first body shows the localized "nothing" text; an empty second body is hidden.
        if (content != "")
            contentText.SetText(content);
        else
            contentText.SetText(Localize.GetText("Ledger/Nothing"));

        contentText2.gameObject.SetActive(content2 != "");
        contentText2.SetText(content2);
        
        RectTransform rt = (RectTransform)transform;
        // The layout is rebuilt before positioning so that the tooltip position is computed from
        // the panel's new size.
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)transform);      
        
        if (anchorRT != null)
            rt.anchoredPosition = UIHelpers.CalculateTooltipPosition(anchorRT, rt) + new Vector2(GameManager.UIManager.ledgerPanel.popupManager.popupMargin, 0f);
        
        gameObject.SetActive(true);
    }
    
    public void Hide()
    {
        Addressables.ReleaseInstance(gameObject);
    }
}
