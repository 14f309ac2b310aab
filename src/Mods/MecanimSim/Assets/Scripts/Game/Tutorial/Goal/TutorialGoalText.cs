/*
 * Shows one line of the tutorial goal list. Passive goals get a bullet and the others a checkbox,
 * with a checkmark when filled; sub-goals are indented, and a filled goal plays the checkmark
 * animation.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TutorialGoalText : MonoBehaviour
{
    public TextMeshProUGUI text;
    public Image checkbox;
    public Image checkmark;

    public GameObject bulletObject;

    public RectTransform panelRect;
    public RectTransform textRect;

    public void Initialize(string goal, bool filled, bool isSub, bool isPassive)
    {
        checkbox.gameObject.SetActive(!isPassive);
        checkmark.gameObject.SetActive(!isPassive && filled);
        bulletObject.SetActive(isPassive);

        // Sub-goals start 20 units further right, and their text stops 20 units further from the
        // right edge (-100 instead of -80).
        Vector2 offsetMin = new Vector2(isSub ? 20f : 0f, 0f);
        panelRect.offsetMin = offsetMin;

        Vector2 offsetMax = new Vector2(isSub ? -100f : -80f, 0f);
        textRect.offsetMax = offsetMax;

        text.SetText(goal);

        if (filled)
        {
            PlayAnimation();
        }
    }

    private void PlayAnimation()
    {
        RectTransform rectTransform = checkmark.GetComponent<RectTransform>();

        var sequence = DOTween.Sequence();
        // From() makes each tween start at the given value and end at the current one. The
        // checkmark shrinks from 8x scale over 0.5 s and fades in from alpha 0 over 0.3 s; Insert
        // at 0 runs both together.
        sequence.Append(rectTransform.DOScale(8f, 0.5f).SetEase(Ease.InQuint).From());
        sequence.Insert(0f, checkmark.DOFade(0f, 0.3f).SetEase(Ease.InQuint).From());
    }
}
