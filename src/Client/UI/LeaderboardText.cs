/*
 * Displays one leaderboard row: the rank number with a trailing period, the house title in the
 * bold or regular default font, a tinted sigil and a top-right aligned tooltip. Initialize also
 * activates the row, and Hide deactivates it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardText : MonoBehaviour
{
	public TextMeshProUGUI indexText;
	public TextMeshProUGUI titleText;
	
	public Image houseSigil;

	public Tooltip tooltipText;

	public void Initialize(string index, string title, Sprite sigil, Color color, string tooltip, bool bold = false)
	{
		indexText.SetText(index + ".");
		titleText.SetText(title);
		var defaultFont = Localize.GetFont("Default");
		var defaultBoldFont = Localize.GetFont("Default Bold");
		var font = bold ? defaultBoldFont : defaultFont;
		titleText.font = font;
		houseSigil.sprite = sigil;
		houseSigil.color = color;
		tooltipText.SetText(tooltip, alignment: TextAlignmentOptions.TopRight);
		gameObject.SetActive(true);
	}

	public void Hide()
	{
		gameObject.SetActive(false);
	}
}
