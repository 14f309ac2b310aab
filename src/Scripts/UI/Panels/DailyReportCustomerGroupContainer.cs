/*
 * Holds the widgets for one customer group's row in the daily report and animates its two-bar
 * grumpy/happy graph.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

public class DailyReportCustomerGroupContainer : MonoBehaviour
{
    public TextMeshProUGUI groupName;
    public Image customerIcon;
    public TextMeshProUGUI grumpyNumber;
    public TextMeshProUGUI happyNumber;
    public Tooltip grumpyTooltip;
    public Tooltip happyTooltip;
    public GameObject newRecordText;
    public RectTransform graphLayout;
    public RectTransform graphBottom;
    public RectTransform graphTop;

    /// <summary>
    /// Resets both bars to zero height, then tweens each over 2 s to its share of the layout
    /// height. Total is raised to at least bottom + top so the bars never overflow. For example, a
    /// layout height of 100 with total 10, bottom 2 and top 3 gives 20 and 30. A total of zero
    /// leaves both bars flat.
    /// </summary>
    public void SetGraphValues(float total, float bottom, float top)
    {
        graphBottom.sizeDelta = new Vector2(graphBottom.sizeDelta.x, 0.0f);
        graphTop.sizeDelta = new Vector2(graphTop.sizeDelta.x, 0.0f);
        total = Mathf.Max(total, bottom + top);
        float negativeValueGraphHeight = total > 0.0f ? graphLayout.sizeDelta.y * (bottom / total) : 0.0f;
        float positiveValueGraphHeight = total > 0.0f ? graphLayout.sizeDelta.y * (top / total) : 0.0f;
        graphBottom.DOSizeDelta(new Vector2(graphBottom.sizeDelta.x, negativeValueGraphHeight), 2.0f);
        graphTop.DOSizeDelta(new Vector2(graphTop.sizeDelta.x, positiveValueGraphHeight), 2.0f);
    }
}
