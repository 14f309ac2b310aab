/*
 * A minimized reminder for a postponed quest or event conversation. Both initializers copy the
 * current NPC portrait. A click is ignored while a conversation is running; otherwise it restarts
 * the quest conversation if Quest is set, or the event one if not, and then releases the root
 * instance. On destroy it clears the dialogue UI's reminder reference, which OnConversationEnd
 * checks before resuming time.
 */
using PixelCrushers.DialogueSystem;
using PixelCrushers.DialogueSystem.UnityGUI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class MinimizedDialogue : MonoBehaviour
{
	public Image portrait;
	public string Quest { get; set; }
	public DelayedEventConversation Event { get; set; }

	private void OnDestroy()
	{
		((EventDialogueUI)DialogueManager.DialogueUI).MinimizedDialogueReminder = null;
	}
	public void InitializeQuest(string quest)
    {
		Quest = quest;
		var standardUI = (DialogueManager.DialogueUI as EventDialogueUI).dialogueControls as StandardUIDialogueControls;
		portrait.sprite = standardUI.defaultNPCSubtitlePanel.portraitImage.sprite;
	}

	public void InitializeEvent(DelayedEventConversation e)
    {
		Event = e;
		var standardUI = (DialogueManager.DialogueUI as EventDialogueUI).dialogueControls as StandardUIDialogueControls;
		portrait.sprite = standardUI.defaultNPCSubtitlePanel.portraitImage.sprite;
	}

	public void OnClick()
	{
		if (DialogueManager.IsConversationActive) return;

		if (Quest != null)
        {
			GameManager.QuestManager.RestartDelayedQuestConversation(Quest);
		}
		else
        {
			GameManager.QuestManager.RestartDelayedEventConversation(Event);
		}

		Addressables.ReleaseInstance(transform.root.gameObject);
	}
}
