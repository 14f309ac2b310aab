// Stand-in for the Pixel Crushers Dialogue System's DialogueSystemController (the Dialogue Manager object): loads the database into Lua and runs conversations with no window.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public class DialogueSystemController : MonoBehaviour
    {
        const int MaxStepsWithoutChoice = 10000;

        // The database to start with; when not set, Data/Dialogue/<initialDatabaseName>.json is read.
        public DialogueDatabase initialDatabase;
        public string initialDatabaseName = "DialogueDatabase";
        public float responseTimeout;

        DatabaseManager _databaseManager;
        IDialogueUI _dialogueUI;
        IDialogueUI _activeUI;
        ConversationModel _model;
        List<GameObject> _receivers;
        Transform _actor;
        int _steps;
        internal bool madeOnDemand;

        public DatabaseManager DatabaseManager
        {
            get
            {
                if (_databaseManager == null)
                    Initialize();
                return _databaseManager;
            }
        }

        public DialogueDatabase masterDatabase => DatabaseManager.MasterDatabase;

        // The UI that shows lines and response menus; null runs conversations on their own, taking the first valid response.
        public IDialogueUI DialogueUI
        {
            get
            {
                if (_dialogueUI == null && this != null && gameObject != null)
                    _dialogueUI = GetComponentInChildren<AbstractDialogueUI>(true);
                return _dialogueUI;
            }
            set => _dialogueUI = value;
        }

        public string language { get; private set; } = "";
        public bool isConversationActive { get; private set; }
        public int lastConversationID { get; private set; } = -1;
        public string lastConversationStarted { get; private set; } = "";
        public ConversationState currentConversationState { get; private set; }
        public ConversationModel conversationModel => _model;

        protected virtual void Awake()
        {
            if (DialogueManager.instance != null && DialogueManager.instance != this)
            {
                // A manager made on demand gives way to the scene's; otherwise the first one stays.
                if (!DialogueManager.instance.madeOnDemand)
                {
                    Destroy(gameObject);
                    return;
                }
                Destroy(DialogueManager.instance.gameObject);
            }
            DialogueManager.instance = this;
            if (_databaseManager == null)
                Initialize();
        }

        protected virtual void OnDestroy()
        {
            if (DialogueManager.instance == this)
                DialogueManager.instance = null;
        }

        void Initialize()
        {
            var database = initialDatabase;
            if (database == null && !string.IsNullOrEmpty(initialDatabaseName) && DialogueDatabaseLoader.Exists(initialDatabaseName))
                database = DialogueDatabaseLoader.Load(initialDatabaseName);
            if (database == null)
            {
                if (DialogueDebug.logWarnings)
                    Debug.LogWarning("Dialogue System: no dialogue database Data/Dialogue/" + initialDatabaseName + ".json; starting with an empty one.");
                database = ScriptableObject.CreateInstance<DialogueDatabase>();
                database.name = initialDatabaseName;
            }
            initialDatabase = database;
            _databaseManager = new DatabaseManager(database);
            _databaseManager.Reset(DatabaseResetOptions.RevertToDefault);
        }

        public void SetLanguage(string language) => this.language = language ?? "";

        public void AddDatabase(DialogueDatabase database) => DatabaseManager.Add(database);

        public void ResetDatabase(DatabaseResetOptions databaseResetOptions) => DatabaseManager.Reset(databaseResetOptions);

        public void StartConversation(string title) => StartConversation(title, null, null, -1);

        // Starts a conversation by title: OnConversationStart goes to the participants, then the lines follow their links.
        public void StartConversation(string title, Transform actor, Transform conversant, int initialDialogueEntryID)
        {
            if (isConversationActive)
            {
                if (DialogueDebug.logWarnings)
                    Debug.LogWarning("Dialogue System: Another conversation is already active. Not starting '" + title + "'.");
                return;
            }
            var database = masterDatabase;
            var conversation = database.GetConversation(title);
            if (conversation == null)
            {
                if (DialogueDebug.logWarnings)
                    Debug.LogWarning("Dialogue System: Conversation '" + title + "' not found in database.");
                return;
            }
            _actor = actor;
            _receivers = new[] { actor, conversant != null ? conversant : transform }
                .Where(t => t != null).Select(t => t.gameObject)
                .Concat(DialogueUI is Component ui && ui ? new[] { ui.gameObject } : Array.Empty<GameObject>())
                .Distinct().ToList();
            _model = new ConversationModel(database, title, actor, conversant, _receivers);
            var first = initialDialogueEntryID >= 0 ? conversation.GetDialogueEntry(initialDialogueEntryID) : conversation.GetFirstDialogueEntry();
            if (first == null)
            {
                if (DialogueDebug.logWarnings)
                    Debug.LogWarning("Dialogue System: Conversation '" + title + "' has no entries.");
                _model = null;
                return;
            }
            isConversationActive = true;
            lastConversationID = conversation.id;
            lastConversationStarted = title;
            DialogueLua.SetVariable("Actor", _model.actorInfo.Name);
            DialogueLua.SetVariable("Conversant", _model.conversantInfo.Name);
            var dialogueUI = _activeUI = DialogueUI;
            if (dialogueUI != null)
            {
                dialogueUI.SelectedResponseHandler += OnSelectedResponse;
                dialogueUI.Open();
            }
            Send(_receivers, "OnConversationStart", actor != null ? actor : transform);
            _steps = 0;
            var model = _model;
            if (isConversationActive && model != null)
                Run(model, model.GetState(first));
        }

        // Goes from line to line: a player's choice waits on the UI (or takes the first valid response with no UI).
        void Run(ConversationModel model, ConversationState state)
        {
            while (isConversationActive && _model == model)
            {
                if (state == null || ++_steps > MaxStepsWithoutChoice)
                {
                    if (state != null)
                        Debug.LogError("Dialogue System: Conversation '" + lastConversationStarted + "' loops without a choice; stopping it.");
                    StopConversation();
                    return;
                }
                currentConversationState = state;
                Send(_receivers, "OnConversationLine", state.subtitle);
                var dialogueUI = _activeUI;
                var shown = dialogueUI != null && !string.IsNullOrEmpty(state.subtitle.formattedText.text);
                if (shown)
                    dialogueUI.ShowSubtitle(state.subtitle);
                if (state.HasPCResponses)
                {
                    if (dialogueUI != null)
                    {
                        dialogueUI.ShowResponses(state.subtitle, state.pcResponses, responseTimeout);
                        return;
                    }
                    var choice = state.pcResponses.FirstOrDefault(r => r.enabled);
                    state = choice == null ? null : model.GetState(choice.destinationEntry);
                    continue;
                }
                if (shown)
                    dialogueUI.HideSubtitle(state.subtitle);
                // The next line follows at once within this loop, with no wait between lines. The
                // Dialogue System instead holds each subtitle until its sequence ends before it
                // moves on.
                state = state.HasNPCResponse ? model.GetState(state.firstNPCResponse.destinationEntry) : null;
            }
        }

        void OnSelectedResponse(object sender, SelectedResponseEventArgs e)
        {
            if (!isConversationActive || e?.response == null || !e.response.enabled)
                return;
            var dialogueUI = _activeUI;
            dialogueUI?.HideResponses();
            if (currentConversationState != null)
                dialogueUI?.HideSubtitle(currentConversationState.subtitle);
            _steps = 0;
            var model = _model;
            Run(model, model.GetState(e.response.destinationEntry));
        }

        // Weighs the current line's links again and shows the new response menu.
        public void UpdateResponses()
        {
            if (!isConversationActive || currentConversationState == null)
                return;
            _model.UpdateResponses(currentConversationState);
            if (currentConversationState.HasPCResponses && _activeUI != null)
                _activeUI.ShowResponses(currentConversationState.subtitle, currentConversationState.pcResponses, responseTimeout);
        }

        // Ends the conversation: the UI closes, then OnConversationEnd goes to the participants (who may start another).
        public void StopConversation()
        {
            if (!isConversationActive)
                return;
            isConversationActive = false;
            var dialogueUI = _activeUI;
            var receivers = _receivers;
            var actor = _actor != null ? _actor : transform;
            currentConversationState = null;
            _model = null;
            _activeUI = null;
            if (dialogueUI != null)
            {
                dialogueUI.SelectedResponseHandler -= OnSelectedResponse;
                dialogueUI.HideResponses();
                dialogueUI.Close();
            }
            Send(receivers, "OnConversationEnd", actor);
        }

        // Tells the quest's listeners: OnQuestStateChange to this object and the DialogueSystemEvents' questEvents.
        internal void InformQuestStateChange(string questName)
        {
            Send(new[] { gameObject }, "OnQuestStateChange", questName);
            foreach (var events in GetComponents<DialogueSystemEvents>())
                events.questEvents.onQuestStateChange.Invoke(questName);
        }

        internal void SendUpdateTracker() => Send(new[] { gameObject }, "UpdateTracker", null);

        // Sends a message to each object's components; an exception in one is logged and the others still get it.
        internal static void Send(IEnumerable<GameObject> receivers, string message, object argument)
        {
            if (receivers == null)
                return;
            foreach (var receiver in receivers.ToList())
            {
                if (receiver == null)
                    continue;
                try
                {
                    receiver.SendMessage(message, argument, SendMessageOptions.DontRequireReceiver);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }
    }

    public class SelectedResponseEventArgs : EventArgs
    {
        public SelectedResponseEventArgs(Response response) => this.response = response;

        public Response response { get; }
    }
}
