/*
 * Holds back the per-line user scripts of a reminder dialogue and puts them back when the
 * conversation ends. While the custom dialogue UI flags a reminder, each prepared entry's
 * userScript is saved and then set to null. The start entry (id 0) is stored in its own field, and
 * every other non-empty script is stored in a dictionary keyed by the entry object.
 * OnConversationEnd restores both and clears the saved state, so it must follow the preparation
 * calls of the same conversation.
 */
using System.Collections.Generic;
using PixelCrushers;
using PixelCrushers.DialogueSystem;
using UnityEngine;

public class DialogueScriptCleaner : MonoBehaviour
{
    private string _clearedStartNodeScript;
    private readonly Dictionary<DialogueEntry, string> _clearedEntryScripts = new Dictionary<DialogueEntry, string>();

    public void OnPrepareConversationLine(DialogueEntry entry)
    {
        EventDialogueUI dialogueUI = (EventDialogueUI)DialogueManager.DialogueUI;
        if (dialogueUI.IsReminderDialogue)
        {
            // The start entry's script is saved even when it is empty. It is later found by id in
            // the last conversation rather than by reference.
            if (entry.id == 0)
            {
                _clearedStartNodeScript = entry.userScript;
            }
            else if (!string.IsNullOrEmpty(entry.userScript))
            {
                _clearedEntryScripts[entry] = entry.userScript;
            }
            // Every entry of a reminder dialogue is cleared, including entries whose script was
            // already empty.
            entry.userScript = null;
        }
    }

    public void OnConversationEnd(Transform actor)
    {
        EventDialogueUI dialogueUI = (EventDialogueUI)DialogueManager.DialogueUI;
        // An empty or null saved start script skips the lookup, so an empty start script is never
        // written back.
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
        foreach (KeyValuePair<DialogueEntry, string> cleared in _clearedEntryScripts)
        {
            cleared.Key.userScript = cleared.Value;
        }
        // Resetting both stores keeps scripts from one conversation from being restored into a
        // later one.
        _clearedEntryScripts.Clear();
        _clearedStartNodeScript = null;
    }
}
