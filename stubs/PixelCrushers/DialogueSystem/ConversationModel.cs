// Stand-in for the Pixel Crushers Dialogue System's conversation pieces (ConversationModel, ConversationState, Subtitle, Response, FormattedText, CharacterInfo): entries prepared, their Lua run and their links weighed.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public class FormattedText
    {
        public string text;
        public object[] emphases;

        public FormattedText(string text) : this(text, null)
        {
        }

        public FormattedText(string text, object[] emphases)
        {
            this.text = text ?? "";
            this.emphases = emphases;
        }

        public override string ToString() => text;
    }

    // A conversation participant.
    public class CharacterInfo
    {
        public int id;
        public string nameInDatabase;
        public string Name;
        public Transform transform;
        public bool isPlayer;

        public CharacterInfo(int id, string nameInDatabase, Transform transform, bool isPlayer)
        {
            this.id = id;
            this.nameInDatabase = nameInDatabase;
            Name = nameInDatabase;
            this.transform = transform;
            this.isPlayer = isPlayer;
        }
    }

    // A line being said: who says it to whom, its text and its entry.
    public class Subtitle
    {
        public CharacterInfo speakerInfo;
        public CharacterInfo listenerInfo;
        public FormattedText formattedText;
        public DialogueEntry dialogueEntry;

        public Subtitle(CharacterInfo speakerInfo, CharacterInfo listenerInfo, FormattedText formattedText, DialogueEntry dialogueEntry)
        {
            this.speakerInfo = speakerInfo;
            this.listenerInfo = listenerInfo;
            this.formattedText = formattedText;
            this.dialogueEntry = dialogueEntry;
        }
    }

    // A line that may follow: its text and entry, and whether its condition allows it.
    public class Response
    {
        public FormattedText formattedText;
        public DialogueEntry destinationEntry;
        public bool enabled;

        public Response(FormattedText formattedText, DialogueEntry destinationEntry, bool enabled = true)
        {
            this.formattedText = formattedText;
            this.destinationEntry = destinationEntry;
            this.enabled = enabled;
        }
    }

    // Where a conversation stands: the line said and the lines that may follow, the player's and the others'.
    public class ConversationState
    {
        public Subtitle subtitle;
        public Response[] npcResponses;
        public Response[] pcResponses;

        public ConversationState(Subtitle subtitle, Response[] npcResponses, Response[] pcResponses)
        {
            this.subtitle = subtitle;
            this.npcResponses = npcResponses;
            this.pcResponses = pcResponses;
        }

        public bool HasNPCResponse => npcResponses != null && npcResponses.Length > 0;
        public bool HasPCResponses => pcResponses != null && pcResponses.Length > 0;
        public Response firstNPCResponse => HasNPCResponse ? npcResponses[0] : null;
    }

    public class ConversationModel
    {
        readonly DialogueDatabase _database;
        readonly Transform _actor;
        readonly Transform _conversant;
        readonly IList<GameObject> _receivers;

        // When true, lines whose conditions are false are offered as disabled responses.
        public bool includeInvalidEntries;

        public ConversationModel(DialogueDatabase database, string title, Transform actor, Transform conversant, IList<GameObject> receivers)
        {
            _database = database;
            _actor = actor;
            _conversant = conversant;
            _receivers = receivers;
            conversation = database.GetConversation(title);
            if (conversation == null)
                return;
            var actorRecord = database.GetActor(conversation.ActorID);
            var conversantRecord = database.GetActor(conversation.ConversantID);
            actorInfo = Info(actorRecord, conversation.ActorID);
            conversantInfo = Info(conversantRecord, conversation.ConversantID);
        }

        public Conversation conversation { get; }
        public CharacterInfo actorInfo { get; }
        public CharacterInfo conversantInfo { get; }

        CharacterInfo Info(Actor actor, int id)
        {
            var isPlayer = actor != null && actor.IsPlayer;
            var transform = conversation != null && id == conversation.ActorID ? _actor : _conversant;
            return new CharacterInfo(id, actor?.Name ?? "", transform, isPlayer);
        }

        CharacterInfo GetCharacterInfo(int actorID)
        {
            if (actorID == actorInfo?.id)
                return actorInfo;
            if (actorID == conversantInfo?.id)
                return conversantInfo;
            var actor = _database.GetActor(actorID);
            return new CharacterInfo(actorID, actor?.Name ?? "", null, actor != null && actor.IsPlayer);
        }

        // Prepares an entry: tells the receivers (OnPrepareConversationLine), runs its Lua script, then weighs its links.
        public ConversationState GetState(DialogueEntry entry)
        {
            if (entry == null)
                return null;
            DialogueSystemController.Send(_receivers, "OnPrepareConversationLine", entry);
            if (!string.IsNullOrWhiteSpace(entry.userScript))
                Lua.Run(entry.userScript, DialogueDebug.logInfo);
            var speaker = GetCharacterInfo(entry.ActorID);
            var listener = GetCharacterInfo(entry.ConversantID);
            // The entry's text is used exactly as stored. The Dialogue System parses markup such
            // as [var=...] tags in a line's text before showing it, and this stub does not.
            var subtitle = new Subtitle(speaker, listener, new FormattedText(entry.currentDialogueText), entry);
            var state = new ConversationState(subtitle, null, null);
            UpdateResponses(state);
            return state;
        }

        // Weighs the state's links again: the lines whose conditions hold, split into the player's and the others'.
        public void UpdateResponses(ConversationState state)
        {
            var npc = new List<Response>();
            var pc = new List<Response>();
            // Links are taken in list order and all weigh the same. The Dialogue System also
            // weighs each link's priority and offers only the entries of the highest priority that
            // has valid ones. This stub's Link has no priority.
            foreach (var link in state.subtitle.dialogueEntry.outgoingLinks.ToList())
            {
                var destination = _database.GetDialogueEntry(link);
                if (destination == null)
                    continue;
                var valid = Lua.IsTrue(destination.conditionsString, DialogueDebug.logInfo);
                var isPlayer = GetCharacterInfo(destination.ActorID).isPlayer;
                if (!valid && !(includeInvalidEntries && isPlayer))
                    continue;
                var text = new FormattedText(isPlayer ? destination.currentMenuText : destination.currentDialogueText);
                (isPlayer ? pc : npc).Add(new Response(text, destination, valid));
            }
            state.npcResponses = npc.ToArray();
            state.pcResponses = pc.ToArray();
        }
    }
}
