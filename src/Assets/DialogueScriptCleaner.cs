using PixelCrushers;
using PixelCrushers.DialogueSystem;
using UnityEngine;

public class DialogueScriptCleaner : MonoBehaviour
{
    private string _clearedStartNodeScript;

    public void OnPrepareConversationLine(DialogueEntry entry)
    {
        EventDialogueUI dialogueUI = (EventDialogueUI)DialogueManager.DialogueUI;
        if (dialogueUI.IsReminderDialogue)
        {
            if (entry.id == 0)
            {
                _clearedStartNodeScript = entry.userScript;
            }
            entry.userScript = null;
        }
    }

    public void OnConversationEnd(Transform actor)
    {
        EventDialogueUI dialogueUI = (EventDialogueUI)DialogueManager.DialogueUI;
        if (!string.IsNullOrEmpty(_clearedStartNodeScript))        {
            Conversation conversation =
                DialogueManager.DatabaseManager.DefaultDatabase.GetConversation(DialogueManager.LastConversationID);
            foreach (DialogueEntry entry in conversation.dialogueEntries)
            {
                if (entry.id == 0)
                {
                    entry.userScript = _clearedStartNodeScript;
                    break;
                }
            }
        }
        _clearedStartNodeScript = null;
    }
}
