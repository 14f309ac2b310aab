/*
 * A response button that first expands quest or event variables in its text. When the text
 * contains "##", the part before it becomes the label and the trimmed part after it becomes the
 * button's tooltip. For example, "Buy ## Costs 50" shows "Buy" with the tooltip "Costs 50".
 */
using PixelCrushers.DialogueSystem.UnityGUI;
using UnityEngine;
using TMPro;
using PixelCrushers.DialogueSystem;
using System;

public class EventResponseButton : StandardUIResponseButton
{
    public override void SetFormattedText(FormattedText formattedText)
    {
		// Apply variables in response text
		if (!string.IsNullOrEmpty(GameManager.QuestManager.CurrentQuest))
		{
			formattedText.text = GameManager.QuestManager.ExpandDialogueVariables(formattedText.text, GameManager.QuestManager.CurrentQuest);
		}
		else
		{
			formattedText.text = GameManager.QuestManager.ExpandEventVariables(formattedText.text);
		}

		if (formattedText.text.Contains("##"))
        {
			var sp = formattedText.text.Split(new []{ "##" }, StringSplitOptions.RemoveEmptyEntries);
			GetComponent<Tooltip>().SetText(sp[1].Trim(), null, TextAlignmentOptions.Left);

			var newFormattedText = new FormattedText(sp[0].TrimEnd(' '), null);
			base.SetFormattedText(newFormattedText);
		}
		else
        {
			base.SetFormattedText(formattedText);
		}
	}
}
