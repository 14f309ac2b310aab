// Stand-in for the Pixel Crushers Dialogue System's PersistentDataManager: the Lua tables saved as a Lua chunk and restored by running it.
using System.Globalization;
using System.Linq;
using System.Text;
using Language.Lua;

namespace PixelCrushers.DialogueSystem
{
    public static class PersistentDataManager
    {
        // When true every field of every item/quest is saved; else only their State fields.
        public static bool includeAllItemData { get; set; }

        // Lua code that sets the Variable, Item and Actor tables back to what they hold now.
        public static string GetSaveData()
        {
            var sb = new StringBuilder();
            sb.Append("Variable={");
            AppendFields(sb, DialogueLua.Table("Variable"));
            sb.Append("}; ");
            foreach (var pair in DialogueLua.Table("Item").KeyValuePairs)
            {
                if (!(pair.Value is LuaTable row))
                    continue;
                if (includeAllItemData)
                {
                    sb.Append("Item[").Append(Key(pair.Key)).Append("]={");
                    AppendFields(sb, row);
                    sb.Append("}; ");
                }
                else if (row.GetValue("State") is LuaString state)
                {
                    sb.Append("if Item[").Append(Key(pair.Key)).Append("] then Item[").Append(Key(pair.Key)).Append("].State=")
                        .Append(Quote(state.Text)).Append(" end; ");
                }
            }
            foreach (var pair in DialogueLua.Table("Actor").KeyValuePairs)
            {
                if (!(pair.Value is LuaTable row))
                    continue;
                sb.Append("Actor[").Append(Key(pair.Key)).Append("]={");
                AppendFields(sb, row);
                sb.Append("}; ");
            }
            // Only the Variable, Item and Actor tables are written. The Dialogue System's save
            // data also holds more, such as relationship and status data and conversation
            // SimStatus.
            return sb.ToString();
        }

        // Puts the tables back to the database's values, then runs the saved chunk.
        public static void ApplySaveData(string saveData, DatabaseResetOptions databaseResetOptions = DatabaseResetOptions.RevertToDefault)
        {
            DialogueManager.ResetDatabase(databaseResetOptions);
            if (!string.IsNullOrEmpty(saveData))
                Lua.Run(saveData, DialogueDebug.logInfo);
            DialogueManager.SendUpdateTracker();
        }

        static void AppendFields(StringBuilder sb, LuaTable table)
        {
            foreach (var pair in table.KeyValuePairs)
            {
                var value = Literal(pair.Value);
                if (value != null)
                    sb.Append('[').Append(Key(pair.Key)).Append("]=").Append(value).Append(", ");
            }
        }

        static string Key(LuaValue key) => Literal(key) ?? Quote(key.ToString());

        // A value as Lua source; functions and userdata are not saved.
        static string Literal(LuaValue value)
        {
            switch (value)
            {
                case LuaString s:
                    return Quote(s.Text);
                case LuaNumber n:
                    return n.Number.ToString("R", CultureInfo.InvariantCulture);
                case LuaBoolean b:
                    return b.BoolValue ? "true" : "false";
                case LuaTable t:
                    var sb = new StringBuilder("{");
                    AppendFields(sb, t);
                    return sb.Append('}').ToString();
                default:
                    return null;
            }
        }

        static string Quote(string s) =>
            "\"" + string.Concat(s.Select(c => c == '\\' ? "\\\\" : c == '"' ? "\\\"" : c == '\n' ? "\\n" : c == '\r' ? "\\r" : c.ToString())) + "\"";
    }
}
