/*
 * Shows a demand category and tag, coloring the tag from an HTML-style color string such as
 * "#RRGGBB" or a named color.
 */
using TMPro;
using UnityEngine;

public class LedgerFactionsCustomerDemand : MonoBehaviour
{
	public TextMeshProUGUI categoryText;
	public TextMeshProUGUI tagText;

	public void Initialize(string category, string tag, string color)
	{
		categoryText.SetText(category);
		tagText.SetText(tag);
		Color demandColor = tagText.color;
		ColorUtility.TryParseHtmlString(color, out demandColor);
		tagText.color = demandColor;
	}
}
