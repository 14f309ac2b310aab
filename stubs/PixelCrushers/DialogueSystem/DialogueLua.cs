// Stand-in for the Pixel Crushers Dialogue System's DialogueLua: the Actor, Item (= Quest), Variable and Conversation tables kept in the Lua state.
using System.Globalization;
using System.Linq;
using System.Text;
using Language.Lua;

namespace PixelCrushers.DialogueSystem
{
    public static class DialogueLua
    {
        // A name as a Lua table key: every character that is not a letter, digit or underscore becomes an underscore.
        public static string StringToTableIndex(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
                sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            return sb.ToString();
        }

        internal static LuaTable Table(string tableName)
        {
            if (Lua.Environment.GetValue(tableName) is LuaTable table)
                return table;
            table = new LuaTable();
            Lua.Environment.SetNameValue(tableName, table);
            return table;
        }

        static LuaTable Element(string tableName, string element, bool create)
        {
            var table = Table(tableName);
            var index = StringToTableIndex(element);
            if (table.GetValue(index) is LuaTable row)
                return row;
            if (!create)
                return null;
            row = new LuaTable();
            row.SetNameValue("Name", new LuaString(element));
            table.SetNameValue(index, row);
            return row;
        }

        internal static Lua.Result GetTableField(string tableName, string element, string field) =>
            new Lua.Result(Element(tableName, element, false)?.GetValue(StringToTableIndex(field)) ?? LuaNil.Nil);

        // Sets a field, adding the element when missing.
        internal static void SetTableField(string tableName, string element, string field, object value) =>
            Element(tableName, element, true).SetNameValue(StringToTableIndex(field), Lua.ToLuaValue(value));

        public static Lua.Result GetVariable(string variable) => new Lua.Result(Table("Variable").GetValue(StringToTableIndex(variable)));

        public static void SetVariable(string variable, object value) => Table("Variable").SetNameValue(StringToTableIndex(variable), Lua.ToLuaValue(value));

        public static bool DoesVariableExist(string variable) => Table("Variable").ContainsKey(new LuaString(StringToTableIndex(variable)));

        public static bool DoesTableElementExist(string table, string element) => Element(table, element, false) != null;

        public static Lua.Result GetQuestField(string quest, string field) => GetTableField("Item", quest, field);

        public static void SetQuestField(string quest, string field, object value) => SetTableField("Item", quest, field, value);

        public static Lua.Result GetItemField(string item, string field) => GetTableField("Item", item, field);

        public static void SetItemField(string item, string field, object value) => SetTableField("Item", item, field, value);

        public static Lua.Result GetActorField(string actor, string field) => GetTableField("Actor", actor, field);

        public static void SetActorField(string actor, string field, object value) => SetTableField("Actor", actor, field, value);

        public static Lua.Result GetConversationField(int conversationID, string field) =>
            new Lua.Result((Table("Conversation").GetValue(conversationID) as LuaTable)?.GetValue(StringToTableIndex(field)) ?? LuaNil.Nil);

        // Empties the tables (Quest is the Item table under a second name).
        internal static void ClearTables()
        {
            foreach (var name in new[] { "Actor", "Item", "Variable", "Conversation" })
                Lua.Environment.SetNameValue(name, new LuaTable());
            Lua.Environment.SetNameValue("Quest", Table("Item"));
        }

        // Puts a database's records into the tables, with each field as a string, number or boolean.
        internal static void AddDatabase(DialogueDatabase database)
        {
            if (database == null)
                return;
            if (!(Lua.Environment.GetValue("Quest") is LuaTable))
                Lua.Environment.SetNameValue("Quest", Table("Item"));
            foreach (var actor in database.actors)
                Table("Actor").SetNameValue(StringToTableIndex(actor.Name), Row(actor));
            foreach (var item in database.items)
                Table("Item").SetNameValue(StringToTableIndex(item.Name), Row(item));
            foreach (var variable in database.variables)
                Table("Variable").SetNameValue(StringToTableIndex(variable.Name), FieldValue(Field.Lookup(variable.fields, "Initial Value")));
            foreach (var conversation in database.conversations)
                Table("Conversation").SetKeyValue(new LuaNumber(conversation.id), Row(conversation));
        }

        static LuaTable Row(Asset asset)
        {
            var row = new LuaTable();
            foreach (var field in asset.fields.Where(f => !string.IsNullOrEmpty(f.title)))
                row.SetNameValue(StringToTableIndex(field.title), FieldValue(field));
            return row;
        }

        static LuaValue FieldValue(Field field)
        {
            if (field == null)
                return LuaNil.Nil;
            switch (field.type)
            {
                case FieldType.Number:
                    return new LuaNumber(double.TryParse(field.value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0);
                case FieldType.Boolean:
                    return LuaBoolean.From(string.Equals(field.value, "true", System.StringComparison.OrdinalIgnoreCase));
                default:
                    return new LuaString(field.value ?? "");
            }
        }
    }
}
