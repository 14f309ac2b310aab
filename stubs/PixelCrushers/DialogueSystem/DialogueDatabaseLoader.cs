// Stand-in for the Pixel Crushers Dialogue System's database asset: reads a DialogueDatabase from the game's data folder, Data/Dialogue/<name>.json.
// Format (every key optional):
// { "actors":    [{ "id": 1, "name": "Player", "isPlayer": true, "fields": { "Faction": "Guild", "Tier": 2 } }],
//   "items":     [{ "id": 1, "name": "Banker/LoanWarning", "state": "unassigned", "isItem": false, "fields": { "Amount": 0 } }],
//   "variables": [{ "id": 1, "name": "LoanPaymentsMissed", "value": 0 }],
//   "conversations": [{ "id": 1, "title": "Banker/LoanWarning/Start", "actor": 1, "conversant": 2, "fields": { },
//       "entries": [{ "id": 0, "actor": 2, "conversant": 1, "text": "Hello.", "menuText": "", "condition": "Lua expression",
//                     "script": "Lua code", "links": [1, 2, { "conversation": 3, "entry": 0 }], "fields": { } }] }] }
// Field values are strings, numbers or booleans (the field takes that type). Items are quests unless "isItem" is true;
// entry 0 starts a conversation; a link given as a number points at an entry of the same conversation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    /// <summary>
    /// The Dialogue System holds a database as a Unity asset, but this stub reads one from a JSON
    /// file under the application's base folder, and each load builds a new instance.
    /// </summary>
    public static class DialogueDatabaseLoader
    {
        public static string Folder => Path.Combine(AppContext.BaseDirectory, "Data", "Dialogue");

        public static bool Exists(string name) => File.Exists(Path.Combine(Folder, name + ".json"));

        // Loads Data/Dialogue/<name>.json; a missing or unreadable file logs an error and gives null.
        public static DialogueDatabase Load(string name)
        {
            var path = Path.Combine(Folder, name + ".json");
            if (!File.Exists(path))
            {
                Debug.LogError("Dialogue System: no dialogue database at " + path);
                return null;
            }
            try
            {
                var database = FromJson(File.ReadAllText(path));
                database.name = name;
                return database;
            }
            catch (Exception e)
            {
                Debug.LogError("Dialogue System: can't read " + path + ": " + e.Message);
                return null;
            }
        }

        public static DialogueDatabase FromJson(string json)
        {
            var root = JObject.Parse(json);
            var database = ScriptableObject.CreateInstance<DialogueDatabase>();
            foreach (var a in Array(root, "actors"))
            {
                var actor = new Actor { id = (int?)a["id"] ?? 0, fields = Fields(a) };
                actor.Name = (string)a["name"] ?? "";
                actor.IsPlayer = (bool?)a["isPlayer"] ?? false;
                database.actors.Add(actor);
            }
            foreach (var i in Array(root, "items"))
            {
                var item = new Item { id = (int?)i["id"] ?? 0, fields = Fields(i) };
                item.Name = (string)i["name"] ?? "";
                item.IsItem = (bool?)i["isItem"] ?? false;
                if (!item.IsItem)
                    Field.SetValue(item.fields, "State", (string)i["state"] ?? "unassigned");
                database.items.Add(item);
            }
            foreach (var v in Array(root, "variables"))
            {
                var variable = new Variable { id = (int?)v["id"] ?? 0, fields = Fields(v) };
                variable.Name = (string)v["name"] ?? "";
                var value = Value(v["value"]);
                Field.SetValue(variable.fields, "Initial Value", value.value, value.type);
                Field.Lookup(variable.fields, "Initial Value").type = value.type;
                database.variables.Add(variable);
            }
            foreach (var c in Array(root, "conversations"))
            {
                var conversation = new Conversation { id = (int?)c["id"] ?? 0, fields = Fields(c) };
                conversation.Title = (string)c["title"] ?? "";
                conversation.ActorID = (int?)c["actor"] ?? 0;
                conversation.ConversantID = (int?)c["conversant"] ?? 0;
                foreach (var e in Array(c, "entries"))
                {
                    var entry = new DialogueEntry
                    {
                        id = (int?)e["id"] ?? 0,
                        conversationID = conversation.id,
                        fields = Fields(e),
                        conditionsString = (string)e["condition"] ?? "",
                        userScript = (string)e["script"] ?? ""
                    };
                    entry.ActorID = (int?)e["actor"] ?? conversation.ConversantID;
                    entry.ConversantID = (int?)e["conversant"] ?? conversation.ActorID;
                    entry.DialogueText = (string)e["text"] ?? "";
                    entry.MenuText = (string)e["menuText"] ?? "";
                    if (entry.Title == null)
                        entry.Title = entry.id == 0 ? "START" : "";
                    foreach (var l in Array(e, "links"))
                    {
                        if (l.Type == JTokenType.Object)
                            entry.outgoingLinks.Add(new Link(conversation.id, entry.id, (int?)l["conversation"] ?? conversation.id, (int?)l["entry"] ?? 0));
                        else
                            entry.outgoingLinks.Add(new Link(conversation.id, entry.id, conversation.id, (int)l));
                    }
                    conversation.dialogueEntries.Add(entry);
                }
                database.conversations.Add(conversation);
            }
            return database;
        }

        static IEnumerable<JToken> Array(JToken token, string key) => token[key] as JArray ?? new JArray();

        static List<Field> Fields(JToken token)
        {
            var fields = new List<Field>();
            if (token["fields"] is JObject o)
                foreach (var p in o.Properties())
                {
                    var value = Value(p.Value);
                    fields.Add(new Field(p.Name, value.value, value.type));
                }
            return fields;
        }

        static (string value, FieldType type) Value(JToken token)
        {
            switch (token?.Type)
            {
                case JTokenType.Boolean:
                    return ((bool)token ? "True" : "False", FieldType.Boolean);
                case JTokenType.Integer:
                case JTokenType.Float:
                    return (((double)token).ToString(CultureInfo.InvariantCulture), FieldType.Number);
                case null:
                case JTokenType.Null:
                    return ("", FieldType.Text);
                default:
                    return ((string)token, FieldType.Text);
            }
        }
    }
}
