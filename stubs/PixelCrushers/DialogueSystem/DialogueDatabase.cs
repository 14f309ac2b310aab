// Stand-in for the Pixel Crushers Dialogue System's DialogueDatabase and its assets (Asset, Actor, Item, Variable, Conversation, DialogueEntry, Link, Field, Template): plain data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public enum FieldType
    {
        Text,
        Number,
        Boolean
    }

    [Serializable]
    public class Field
    {
        public string title;
        public string value;
        public FieldType type;

        public Field()
        {
        }

        public Field(string title, string value, FieldType type)
        {
            this.title = title;
            this.value = value;
            this.type = type;
        }

        public Field(Field source) : this(source.title, source.value, source.type)
        {
        }

        public static Field Lookup(List<Field> fields, string title) => fields?.Find(f => f.title == title);

        public static string LookupValue(List<Field> fields, string title) => Lookup(fields, title)?.value;

        public static int LookupInt(List<Field> fields, string title) =>
            int.TryParse(LookupValue(fields, title), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : (int)LookupFloat(fields, title);

        public static float LookupFloat(List<Field> fields, string title) =>
            float.TryParse(LookupValue(fields, title), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f;

        public static bool LookupBool(List<Field> fields, string title) =>
            string.Equals(LookupValue(fields, title), "true", StringComparison.OrdinalIgnoreCase);

        // Sets the field's value, adding the field when missing.
        public static void SetValue(List<Field> fields, string title, string value, FieldType type = FieldType.Text)
        {
            var field = Lookup(fields, title);
            if (field == null)
                fields.Add(new Field(title, value, type));
            else
                field.value = value;
        }

        internal static List<Field> Copy(List<Field> fields) => fields?.Select(f => new Field(f)).ToList() ?? new List<Field>();
    }

    // A database record: an id and titled fields ("Name", ...).
    [Serializable]
    public class Asset
    {
        public int id;
        public List<Field> fields = new List<Field>();

        public string Name
        {
            get => LookupValue("Name");
            set => Field.SetValue(fields, "Name", value);
        }

        public string LookupValue(string title) => Field.LookupValue(fields, title);
    }

    [Serializable]
    public class Actor : Asset
    {
        Sprite _portrait;

        public bool IsPlayer
        {
            get => Field.LookupBool(fields, "IsPlayer");
            set => Field.SetValue(fields, "IsPlayer", value ? "True" : "False", FieldType.Boolean);
        }

        public Sprite spritePortrait => GetPortraitSprite();

        // The portrait named by the "Pictures" field: a blank placeholder sprite of that name (no art is loaded).
        public Sprite GetPortraitSprite()
        {
            var picture = LookupValue("Pictures");
            if (string.IsNullOrEmpty(picture))
                return null;
            if (_portrait == null)
            {
                _portrait = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
                _portrait.name = picture;
            }
            return _portrait;
        }
    }

    // An item or a quest (a quest is an item whose "Is Item" field is not true).
    [Serializable]
    public class Item : Asset
    {
        public bool IsItem
        {
            get => Field.LookupBool(fields, "Is Item");
            set => Field.SetValue(fields, "Is Item", value ? "True" : "False", FieldType.Boolean);
        }
    }

    // A variable; its "Initial Value" field holds the value it starts with.
    [Serializable]
    public class Variable : Asset
    {
    }

    [Serializable]
    public class Link
    {
        public int originConversationID;
        public int originDialogueID;
        public int destinationConversationID;
        public int destinationDialogueID;

        public Link()
        {
        }

        public Link(int originConversationID, int originDialogueID, int destinationConversationID, int destinationDialogueID)
        {
            this.originConversationID = originConversationID;
            this.originDialogueID = originDialogueID;
            this.destinationConversationID = destinationConversationID;
            this.destinationDialogueID = destinationDialogueID;
        }

        public Link(Link source) : this(source.originConversationID, source.originDialogueID, source.destinationConversationID, source.destinationDialogueID)
        {
        }
    }

    // One line of a conversation: who says it, its text, the Lua condition that lets it be taken, the Lua script run
    // when it is reached, and the links to the lines that may follow.
    [Serializable]
    public class DialogueEntry
    {
        public int id;
        public int conversationID;
        public List<Field> fields = new List<Field>();
        public List<Link> outgoingLinks = new List<Link>();
        public string conditionsString = "";
        public string userScript = "";

        public DialogueEntry()
        {
        }

        public DialogueEntry(DialogueEntry source)
        {
            id = source.id;
            conversationID = source.conversationID;
            fields = Field.Copy(source.fields);
            outgoingLinks = source.outgoingLinks.Select(l => new Link(l)).ToList();
            conditionsString = source.conditionsString;
            userScript = source.userScript;
        }

        public string Title
        {
            get => Field.LookupValue(fields, "Title");
            set => Field.SetValue(fields, "Title", value);
        }

        public int ActorID
        {
            get => Field.LookupInt(fields, "Actor");
            set => Field.SetValue(fields, "Actor", value.ToString(CultureInfo.InvariantCulture), FieldType.Number);
        }

        public int ConversantID
        {
            get => Field.LookupInt(fields, "Conversant");
            set => Field.SetValue(fields, "Conversant", value.ToString(CultureInfo.InvariantCulture), FieldType.Number);
        }

        public string DialogueText
        {
            get => Field.LookupValue(fields, "Dialogue Text") ?? "";
            set => Field.SetValue(fields, "Dialogue Text", value);
        }

        public string MenuText
        {
            get => Field.LookupValue(fields, "Menu Text") ?? "";
            set => Field.SetValue(fields, "Menu Text", value);
        }

        /// <summary>
        /// This is always the base "Dialogue Text" field, and currentMenuText below likewise uses
        /// only the base fields. The Dialogue System's properties of these names use the localized
        /// field for the current language when one exists, and this stub has no localization.
        /// </summary>
        public string currentDialogueText => DialogueText;

        // The text shown in a response menu: the menu text when there is one, else the dialogue text.
        public string currentMenuText => string.IsNullOrEmpty(MenuText) ? DialogueText : MenuText;
    }

    [Serializable]
    public class Conversation : Asset
    {
        public List<DialogueEntry> dialogueEntries = new List<DialogueEntry>();

        public string Title
        {
            get => LookupValue("Title");
            set => Field.SetValue(fields, "Title", value);
        }

        public int ActorID
        {
            get => Field.LookupInt(fields, "Actor");
            set => Field.SetValue(fields, "Actor", value.ToString(CultureInfo.InvariantCulture), FieldType.Number);
        }

        public int ConversantID
        {
            get => Field.LookupInt(fields, "Conversant");
            set => Field.SetValue(fields, "Conversant", value.ToString(CultureInfo.InvariantCulture), FieldType.Number);
        }

        public DialogueEntry GetDialogueEntry(int dialogueEntryID) => dialogueEntries.Find(e => e.id == dialogueEntryID);

        // The start entry: id 0 when there is one, else the first.
        public DialogueEntry GetFirstDialogueEntry() => GetDialogueEntry(0) ?? dialogueEntries.FirstOrDefault();
    }

    public class DialogueDatabase : ScriptableObject
    {
        public List<Actor> actors = new List<Actor>();
        public List<Item> items = new List<Item>();
        public List<Variable> variables = new List<Variable>();
        public List<Conversation> conversations = new List<Conversation>();

        public Actor GetActor(int id) => actors.Find(a => a.id == id);

        public Actor GetActor(string actorName) => actors.Find(a => a.Name == actorName);

        public Conversation GetConversation(int conversationID) => conversations.Find(c => c.id == conversationID);

        public Conversation GetConversation(string conversationTitle) => conversations.Find(c => c.Title == conversationTitle);

        internal DialogueEntry GetDialogueEntry(Link link) => GetConversation(link.destinationConversationID)?.GetDialogueEntry(link.destinationDialogueID);

        // Adds the other database's records that this one doesn't hold yet (matched by id).
        internal void Add(DialogueDatabase other)
        {
            if (other == null || other == this)
                return;
            actors.AddRange(other.actors.Where(a => GetActor(a.id) == null));
            items.AddRange(other.items.Where(i => items.All(x => x.id != i.id)));
            variables.AddRange(other.variables.Where(v => variables.All(x => x.id != v.id)));
            conversations.AddRange(other.conversations.Where(c => GetConversation(c.id) == null));
        }

        internal void Clear()
        {
            actors.Clear();
            items.Clear();
            variables.Clear();
            conversations.Clear();
        }
    }

    // Makes new records with the fields a dialogue entry needs.
    public class Template
    {
        public static Template FromDefault() => new Template();

        /// <summary>
        /// Only Title, Actor, Conversant, Menu Text and Dialogue Text are set. The Dialogue
        /// System's default template gives a new entry more fields, such as Sequence.
        /// </summary>
        public DialogueEntry CreateDialogueEntry(int id, int conversationID, string title)
        {
            var entry = new DialogueEntry { id = id, conversationID = conversationID };
            entry.Title = title;
            entry.ActorID = 0;
            entry.ConversantID = 0;
            entry.MenuText = "";
            entry.DialogueText = "";
            return entry;
        }
    }
}
