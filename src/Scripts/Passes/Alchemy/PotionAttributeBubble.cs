using UnityEngine;
using TMPro;

public class PotionAttributeBubble : MonoBehaviour
{
    public TextMeshProUGUI label;
    public Color positiveColor;
    public Color neutralColor;
    public Color negativeColor;

    /// <summary>
    /// Set the name of the attribute, and color the text according to the weight
    /// </summary>
    public Vector2 SetText(string text, int weight)
    {
        label.text = text;

        // Only the sign of the weight picks the colour.
        if (weight < 0)
            label.color = negativeColor;
        else if (weight > 0)
            label.color = positiveColor;
        else
            label.color = neutralColor;

        var preferred = label.GetPreferredValues();

        // Size the transform to the size of the text
        var t = (RectTransform)transform;
        // Adds 16 units of padding to the text width and keeps the height, e.g. text 84 wide gives
        // 100. The size is returned so the caller can lay out rows.
        t.sizeDelta = new Vector2(preferred.x + 16, t.sizeDelta.y);
        return t.sizeDelta;
    }

    public void SetTooltip(string text)
    {
        // The bubble needs a Tooltip component.
        GetComponent<Tooltip>().SetText(text);
    }
}
