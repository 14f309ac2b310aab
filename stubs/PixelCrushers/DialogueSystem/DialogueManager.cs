// Stand-in for the Pixel Crushers Dialogue System's DialogueManager, DatabaseManager, DatabaseResetOptions and DialogueDebug: the static door to the one Dialogue Manager.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public enum DatabaseResetOptions
    {
        RevertToDefault,
        KeepAllLoaded
    }

    public static class DialogueDebug
    {
        public static bool logInfo { get; set; }
        public static bool logWarnings { get; set; } = true;
    }

    // The loaded databases: the default (initial) one, the others added, and the master that merges them.
    public class DatabaseManager
    {
        readonly List<DialogueDatabase> _loaded = new List<DialogueDatabase>();

        public DatabaseManager(DialogueDatabase defaultDatabase)
        {
            DefaultDatabase = defaultDatabase;
            MasterDatabase = ScriptableObject.CreateInstance<DialogueDatabase>();
            MasterDatabase.name = "Master";
        }

        public DialogueDatabase DefaultDatabase { get; }
        public DialogueDatabase MasterDatabase { get; }

        // Adds a database to the master and its records to the Lua tables.
        public void Add(DialogueDatabase database)
        {
            if (database == null || _loaded.Contains(database))
                return;
            _loaded.Add(database);
            MasterDatabase.Add(database);
            DialogueLua.AddDatabase(database);
        }

        // Refills the master and the Lua tables from the default database (RevertToDefault) or from all loaded ones.
        public void Reset(DatabaseResetOptions options)
        {
            var databases = options == DatabaseResetOptions.RevertToDefault ? new List<DialogueDatabase> { DefaultDatabase } : _loaded.ToList();
            if (!databases.Contains(DefaultDatabase))
                databases.Insert(0, DefaultDatabase);
            _loaded.Clear();
            MasterDatabase.Clear();
            DialogueLua.ClearTables();
            foreach (var database in databases)
                Add(database);
        }
    }

    public static class DialogueManager
    {
        internal static DialogueSystemController instance;

        // The Dialogue Manager in the scene; one is made when there is none.
        public static DialogueSystemController Instance
        {
            get
            {
                if (instance == null)
                    instance = Object.FindObjectOfType<DialogueSystemController>();
                if (instance == null)
                {
                    instance = new GameObject("Dialogue Manager").AddComponent<DialogueSystemController>();
                    instance.madeOnDemand = true;
                }
                return instance;
            }
        }

        public static bool HasInstance => instance != null || (instance = Object.FindObjectOfType<DialogueSystemController>()) != null;

        public static DatabaseManager DatabaseManager => Instance.DatabaseManager;
        public static DialogueDatabase MasterDatabase => Instance.masterDatabase;

        public static IDialogueUI DialogueUI
        {
            get => Instance.DialogueUI;
            set => Instance.DialogueUI = value;
        }

        public static bool IsConversationActive => HasInstance && instance.isConversationActive;
        public static int LastConversationID => HasInstance ? instance.lastConversationID : -1;
        public static string LastConversationStarted => HasInstance ? instance.lastConversationStarted : "";
        public static ConversationState CurrentConversationState => HasInstance ? instance.currentConversationState : null;
        public static ConversationModel conversationModel => HasInstance ? instance.conversationModel : null;

        public static void StartConversation(string title) => Instance.StartConversation(title);

        public static void StopConversation()
        {
            if (HasInstance)
                instance.StopConversation();
        }

        public static void UpdateResponses()
        {
            if (HasInstance)
                instance.UpdateResponses();
        }

        public static void ResetDatabase(DatabaseResetOptions databaseResetOptions) => Instance.ResetDatabase(databaseResetOptions);

        public static void AddDatabase(DialogueDatabase database) => Instance.AddDatabase(database);

        public static void SendUpdateTracker()
        {
            if (HasInstance)
                instance.SendUpdateTracker();
        }
    }
}
