/*
 * Sets the text of one sales popup line. Title lines switch to the title font at size 24,
 * left-aligned and in small caps, while other lines keep the prefab's styling.
 */
using TMPro;
using UnityEngine;

public class RevenuesProfitListElement : MonoBehaviour
{
    private TextMeshProUGUI text;
    public TMP_FontAsset titleFont;

    public void Initialize(string text_, bool isTitle)
    {
        text = GetComponent<TextMeshProUGUI>();
        text.SetText(text_);

        if (isTitle)
        {
            text.font = titleFont;
            text.fontSize = 24.0f;
            text.alignment = TextAlignmentOptions.Left;
            text.fontStyle = FontStyles.SmallCaps;
        }
    }
}
