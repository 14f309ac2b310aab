// Stand-in for the Pixel Crushers Dialogue System's QuestLog and QuestState: quest states kept as Item[quest].State strings in the Lua state.
using System;
using System.Collections.Generic;
using System.Linq;
using Language.Lua;

namespace PixelCrushers.DialogueSystem
{
    [Flags]
    public enum QuestState
    {
        Unassigned = 1,
        Active = 2,
        Success = 4,
        Failure = 8,
        Abandoned = 16,
        Grantable = 32,
        ReturnToNPC = 64
    }

    public delegate void SetQuestStateDelegate(string questName, string state);

    public static class QuestLog
    {
        // When set, SetQuestState hands the change to it instead (and raises no quest events).
        public static SetQuestStateDelegate SetQuestStateOverride { get; set; }

        public static string StateToString(QuestState state)
        {
            switch (state)
            {
                case QuestState.Active: return "active";
                case QuestState.Success: return "success";
                case QuestState.Failure: return "failure";
                case QuestState.Abandoned: return "abandoned";
                case QuestState.Grantable: return "grantable";
                case QuestState.ReturnToNPC: return "returnToNPC";
                default: return "unassigned";
            }
        }

        public static QuestState StringToState(string state)
        {
            foreach (QuestState s in Enum.GetValues(typeof(QuestState)))
                if (string.Equals(StateToString(s), state, StringComparison.OrdinalIgnoreCase) || string.Equals(s.ToString(), state, StringComparison.OrdinalIgnoreCase))
                    return s;
            if (string.Equals(state, "done", StringComparison.OrdinalIgnoreCase))
                return QuestState.Success;
            return QuestState.Unassigned;
        }

        public static QuestState GetQuestState(string questName) => StringToState(DialogueLua.GetQuestField(questName, "State").AsString);

        public static void SetQuestState(string questName, QuestState state) => SetQuestState(questName, StateToString(state));

        public static void SetQuestState(string questName, string state)
        {
            if (SetQuestStateOverride != null)
            {
                SetQuestStateOverride(questName, state);
                return;
            }
            DialogueLua.SetQuestField(questName, "State", StateToString(StringToState(state)));
            DialogueManager.SendUpdateTracker();
            if (DialogueManager.HasInstance)
                DialogueManager.Instance.InformQuestStateChange(questName);
        }

        public static bool IsQuestActive(string questName) => GetQuestState(questName) == QuestState.Active;
        public static bool IsQuestSuccessful(string questName) => GetQuestState(questName) == QuestState.Success;

        public static QuestState GetQuestEntryState(string questName, int entryNumber) =>
            StringToState(DialogueLua.GetQuestField(questName, "Entry " + entryNumber + " State").AsString);

        public static void SetQuestEntryState(string questName, int entryNumber, QuestState state)
        {
            DialogueLua.SetQuestField(questName, "Entry " + entryNumber + " State", StateToString(state));
            DialogueManager.SendUpdateTracker();
        }

        public static string[] GetAllQuests(QuestState flags) => GetAllQuests(flags, true, null);

        // The names of the quests (rows of the Item table that are not items) in one of the flags' states, and in the group when given.
        public static string[] GetAllQuests(QuestState flags, bool sortByName, string group)
        {
            var quests = new List<string>();
            foreach (var pair in DialogueLua.Table("Item").KeyValuePairs)
            {
                if (!(pair.Value is LuaTable row) || row.GetValue("Is_Item").GetBooleanValue())
                    continue;
                var name = row.GetValue("Name") is LuaString s ? s.Text : pair.Key.ToString();
                var state = StringToState(row.GetValue("State") is LuaString st ? st.Text : "");
                if ((state & flags) == 0)
                    continue;
                if (group != null && (row.GetValue("Group") is LuaString g ? g.Text : "") != group)
                    continue;
                quests.Add(name);
            }
            if (sortByName)
                quests.Sort(StringComparer.Ordinal);
            return quests.ToArray();
        }

        // The Lua functions conversations call: CurrentQuestState(quest) and SetQuestState(quest, state).
        internal static void RegisterLuaFunctions()
        {
            // Only these two quest functions are registered in this stub; the Dialogue System also
            // registers entry functions such as CurrentQuestEntryState and SetQuestEntryState.
            Lua.Environment.Register("CurrentQuestState", args => new LuaString(StateToString(GetQuestState(Arg(args, 0)))));
            Lua.Environment.Register("SetQuestState", args =>
            {
                SetQuestState(Arg(args, 0), Arg(args, 1));
                return LuaNil.Nil;
            });
        }

        static string Arg(LuaValue[] args, int index) => index < args.Length ? args[index].ToString() : "";
    }
}
