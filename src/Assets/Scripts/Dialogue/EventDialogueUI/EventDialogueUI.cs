/*
 * Drives the event and quest dialogue window on top of the Dialogue System's standard UI. At
 * conversation start it pauses game time, picks the background, faction icon and response-area
 * height, sets up any trade panel, and queues extra "ask me again" or "let me think" choices. When
 * the first spoken line is prepared, those queued choices are added to the conversation database
 * as new entries linked from that line. Each line then updates the speaker visuals and expands
 * quest or event variables, and ShowResponses trims or relabels choices and attaches a Lua-built
 * reward tooltip. At conversation end the added entry, loaded assets and tooltips are removed, and
 * time resumes only when nothing else keeps it paused.
 */
using static Database;
using Language.Lua;
using PixelCrushers.DialogueSystem;
using PixelCrushers.DialogueSystem.UnityGUI;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class EventDialogueUI : StandardDialogueUI
{
    /// <summary>
    /// When true, ShowResponses sets the user scripts of the subtitle entry and of every response
    /// destination to null, so picking a choice runs no script; OnConversationEnd resets it to
    /// false.
    /// </summary>
    public bool IsReminderDialogue;
    /// <summary>
    /// Cleared at conversation start; while it is true, OnConversationEnd leaves game time paused
    /// and time control blocked.
    /// </summary>
    public bool WasMinimized;
	/// <summary>
	/// Makes SetRewardTooltip look up a Lua tooltip even when the current quest is not in the
	/// ReturnToNPC state; reset to false at conversation end.
	/// </summary>
	public bool EnableRewardTooltip;
	/// <summary>
	/// Name of a global Lua function that returns the tooltip text; when empty, SetRewardTooltip
	/// builds the name from the current quest or event.
	/// </summary>
	public string RewardTooltipFunc { get; set; }

	public TMPro.TextMeshProUGUI portraitName;
	public TMPro.TextMeshProUGUI portraitTitle;
	/// <summary>
	/// Height and anchored Y applied to the notification dialogue's text area at every conversation
	/// start.
	/// </summary>
	public float normalVerticalPosition;
	public float normalVerticalSize;

	public RectTransform responseArea;
	/// <summary>
	/// Response-area heights; the trader height is used for one specific conversant name, the
	/// normal height for all others.
	/// </summary>
	public float normalResponseAreaSize;
	public float responseAreaSizeForTrader;

	public Transform contentLayout;
	public AssetReference ingredientTradeLayoutPrefab;
	public GameObject ingredientIconPrefab;
	public float ingredientIconSize;

	public Image backgroundImage;
	public Sprite defaultBackground;

	public Image factionIcon;

	public GameObject MinimizedDialogueReminder { get; set; }

	/// <summary>
	/// A choice queued in OnConversationStart and turned into a real dialogue entry by
	/// InjectResponse; a positive remainingTime adds an hours and minutes suffix, and script
	/// becomes the entry's Lua user script.
	/// </summary>
	private class InjectedResponse
    {
		public string text;
		public float remainingTime;
		public string script;
    }

	/// <summary>
	/// Id of the last entry InjectResponse added to the database, or -1 when there is none;
	/// OnConversationEnd uses it to delete that entry and the links that point to it.
	/// </summary>
	private int _injectedDialogueEntryId = -1;
	private List<InjectedResponse> _injectedResponses = new List<InjectedResponse>();

	/// <summary>
	/// Actor whose letter background is shown now, so OnConversationLine reloads the background
	/// only when the speaker changes.
	/// </summary>
	private int _bgActorId = -1;
	private GameObject _ingredientLayout;
	private GameObject _ingredientIcon;

	public void OnConversationStart(Transform actorTransform)
	{
		Debug.Log("*** START CONV, CurrentQuest: " + GameManager.QuestManager.CurrentQuest
			+ " CurrentEvent: " + GameManager.QuestManager.CurrentEvent);

		AudioManager.PlayAudio("ui_event_message_open", gameObject);

        var rt = GameManager.UIManager.notificationDialogue.textAreaRT;
        rt.sizeDelta = new Vector2(rt.sizeDelta.x, normalVerticalSize);
        rt.anchoredPosition = new Vector2(0, normalVerticalPosition);

		var time = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();

		// Pauses only if time is running, so a pause that is already in place is left as it is.
		if (!time.IsPaused)
		{
			time.PauseGame(true);
		}

		GameManager.UIManager.BlockTimeControl = true;
		var db = DialogueManager.DatabaseManager.DefaultDatabase;
		var conv = db.GetConversation(DialogueManager.LastConversationID);
		var actor = db.GetActor(conv.ConversantID);
		// Marks the conversant as seen through its Lua actor field.
		DialogueLua.SetActorField(actor.Name, "Seen", true);

		var factionIconRef = conv.LookupValue("FactionIcon");

		// The icon is loaded synchronously by its address, and the object is shown;
		// OnConversationEnd releases the sprite only while this object is active.
		if (!string.IsNullOrEmpty(factionIconRef))
		{
			var sprite	 = Addressables.LoadAssetAsync<Sprite>(factionIconRef).WaitForCompletion();
			factionIcon.sprite = sprite;
			factionIcon.gameObject.SetActive(true);
		}

		var background = GameManager.UIManager.IconRegistry.GetVIPLetterBackground(actor.id);
		backgroundImage.sprite = background != null ? background : defaultBackground;
		_bgActorId = actor.id;

		if (actor.Name == "Jolene")
		{
			responseArea.sizeDelta = new Vector2(responseArea.sizeDelta.x, responseAreaSizeForTrader);
		}
		else
		{
			responseArea.sizeDelta = new Vector2(responseArea.sizeDelta.x, normalResponseAreaSize);
		}

		// Per-conversation state is reset before the trader check and before new choices are
		// queued, so nothing carries over from the previous conversation.
		WasMinimized = false;
		_injectedResponses.Clear();
		_injectedDialogueEntryId = -1;

		ChecksForTraders();

		// Quest and event fields are read under one name: the current quest, or the current event
		// when there is no quest.
		var dialogueEntityName = GameManager.QuestManager.CurrentQuest;

		if (string.IsNullOrEmpty(dialogueEntityName))
		{
			dialogueEntityName = GameManager.QuestManager.CurrentEvent;
		}

		// Only conversations flagged QuestStarter get the extra delay or minimize choices.
		var isQuestStarerConv = DialogueLua.GetConversationField(DialogueManager.LastConversationID, "QuestStarter").AsBool;

		if (isQuestStarerConv)
        {
			if (GameManager.QuestManager.CurrentQuest != null)
			{
				float remainingTime = DialogueLua.GetQuestField(dialogueEntityName, "RemainingDelayTime").AsFloat;
				bool wasDelayed = DialogueLua.GetQuestField(dialogueEntityName, "WasDelayed").AsBool;

				// Three cases. Never delayed: the full configured delay is offered; for example,
				// askMeAgainDelayHours of 4 gives remainingTime equal to WorldTimeToSeconds of 4
				// hours. Delayed with time left: the stored remainder is offered. Delayed with
				// none left: the reminder is removed and only the minimize choice is added.
				if (!wasDelayed)
				{
					remainingTime = GameTime.WorldTimeToSeconds(new WorldTime { Hour = GameManager.Config.quests.askMeAgainDelayHours });
				}
				else if (remainingTime == 0.0f)
				{
					GameManager.QuestManager.RemoveQuestReminder(dialogueEntityName);
					_injectedResponses.Add(new InjectedResponse { text = "Request/LetMeThink", script = "MinimizeDialogue()" });
				}

				// Only quest can be delayed, not the event
				if (remainingTime > 0.0f)
				{
					_injectedResponses.Add(new InjectedResponse
					{
						text = "Request/AskMeAgain",
						remainingTime = remainingTime,
						script = "SetQuestState(\"" + dialogueEntityName + "\", \"returnToNPC\")"
					});
				}
			}
			else
			{
				// For an event, the remaining time is the trigger time of the delayed event's
				// trigger, read from its ECS buffer at TriggerIndex, minus the current game time.
				var dce = GameManager.QuestManager.DelayedEvent;
				var em = World.DefaultGameObjectInjectionWorld.EntityManager;
				var aeeb = em.GetBuffer<ActiveEventElementTrigger>(dce.Event);
				var aeet = aeeb[dce.TriggerIndex];
				var currentTime = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().CurrentTime;
				var remainingTime = aeet.TriggerTime - currentTime;

				var re = Database.GetItem<RandomEvent>(dce.EventName);
				// Events whose tags include mania or disaster are treated as immediate: they get
				// only the minimize choice and are never offered a delay.
				var isImmediateByTags = re.Tags != null
					&& (Array.IndexOf(re.Tags, "mania") != -1 || Array.IndexOf(re.Tags, "disaster") != -1);

				// Dismiss MANIA events
				// Or dismiss if event was already delayed
				if (isImmediateByTags || (aeet.WasDelayed && remainingTime == 0.0f))
                {
					GameManager.QuestManager.RemoveQuestReminder(dce.EventName);
					_injectedResponses.Add(new InjectedResponse { text = "Request/LetMeThink", script = "MinimizeDialogue()" });
				}
				else
                {
					// A first-time event gets the full configured delay instead of the gap to its
					// trigger time.
					if (!aeet.WasDelayed)
					{
						remainingTime = GameTime.WorldTimeToSeconds(new WorldTime { Hour = GameManager.Config.quests.askMeAgainDelayHours });
					}

					// Can't delay forced events
					if (!isImmediateByTags)
                    {
						_injectedResponses.Add(new InjectedResponse
						{
							text = "Request/AskMeAgain",
							remainingTime = remainingTime,
							script = "DelayEventConversation()"
						});
					}
				}
			}
        }
	}

	/// <summary>
	/// Adds the queued choices once, under the first entry that is not the root (id 0) and has
	/// text, then empties the queue so later lines are left alone; with an empty queue it returns
	/// at once.
	/// </summary>
	public void OnPrepareConversationLine(PixelCrushers.DialogueSystem.DialogueEntry entry)
	{
		if (_injectedResponses.Count == 0)
		{
			return;
		}

		// Skip root and empty dialogue lines
		if (entry.id != 0 && !string.IsNullOrEmpty(entry.DialogueText))
		{
			// Add response after the first line of the conversation,
			// or inside selected response
			foreach (var ir in _injectedResponses)
			{
				InjectResponse(entry.id, ir.text, ir.remainingTime, ir.script);
			}

			_injectedResponses.Clear();
		}
	}

	/// <summary>
	/// Reads trader data from Lua variables, where a value of the text "nil" counts as unset.
	/// Ingredient ids and their costs come as parallel comma-separated lists; for example, "a,b"
	/// with "10,20" gives two trade rows costing 10 and 20. Any ingredient or artifact offer sets
	/// includeInvalidEntries to true, so entries whose conditions are false stay in the
	/// conversation model; otherwise it is set back to false.
	/// </summary>
	private void ChecksForTraders()
	{
		var ingredientVariable = DialogueLua.GetVariable("IngredientTraderItem").AsString;
		var artifactVariable = DialogueLua.GetVariable("ArtifactTraderItem").AsString;

		var ingredientSplitVariable = DialogueLua.GetVariable("IngredientTraderItemVariantCost").AsString;

		if (!string.IsNullOrEmpty(ingredientVariable) && ingredientVariable != "nil")
		{
			DialogueManager.conversationModel.includeInvalidEntries = true;
			var splitVariable = ingredientVariable.Split(',', StringSplitOptions.RemoveEmptyEntries);

			if (splitVariable.Length > 0)
			{
				_ingredientLayout = Addressables.InstantiateAsync(ingredientTradeLayoutPrefab).WaitForCompletion();
				_ingredientLayout.transform.SetParent(contentLayout, false);
				var ingredientSplitVariableResult = ingredientSplitVariable.Split(',', StringSplitOptions.RemoveEmptyEntries);

				_ingredientLayout.GetComponent<IngredientTradeLayout>().Initialize(splitVariable, ingredientSplitVariableResult);
			}
		}

		else if (!string.IsNullOrEmpty(artifactVariable) && artifactVariable != "nil")
		{
			DialogueManager.conversationModel.includeInvalidEntries = true;
		}
		else
		{
			DialogueManager.conversationModel.includeInvalidEntries = false;
		}
	}

	/// <summary>
	/// The new entry's id is one above the conversation's highest id; for example, entries up to 57
	/// give 58. It takes the actor of the first entry the origin links to, so the origin needs at
	/// least one outgoing link. The key is wrapped in braces, and a link from the origin makes the
	/// entry appear among that line's choices.
	/// </summary>
	private void InjectResponse(int entryId, string text, float remainingTime, string userScript)
    {
		var conversation = DialogueManager.DatabaseManager.DefaultDatabase.GetConversation(DialogueManager.LastConversationID);
		_injectedDialogueEntryId = conversation.dialogueEntries.Max(entry => entry.id) + 1;

		var delayedEntry = Template.FromDefault().CreateDialogueEntry(_injectedDialogueEntryId, conversation.id, text);

		var originEntry = conversation.GetDialogueEntry(entryId);

		var nextEntry = conversation.GetDialogueEntry(originEntry.outgoingLinks[0].destinationDialogueID);

		delayedEntry.ActorID = nextEntry.ActorID;

		if (remainingTime > 0.0f)
		{
			// The delay in seconds is turned back into world time so the suffix can show hours and
			// minutes.
			var time = GameTime.GetWorldTime(remainingTime);
			var timeText = Localize.FormatText("Time/HoursMinutes", new object[] { time.Hour, time.Minute });
			delayedEntry.DialogueText = "{" + text + "}" + " (" + timeText + ")";
		}
		else
		{
			delayedEntry.DialogueText = "{" + text + "}";
		}

		delayedEntry.userScript = userScript;
		conversation.dialogueEntries.Add(delayedEntry);

		Link conversationLink = new Link(conversation.id, entryId, conversation.id, delayedEntry.id);
		conversation.GetDialogueEntry(entryId).outgoingLinks.Add(conversationLink);
	}

	public void OnConversationLine(Subtitle subtitle)
	{
		var speakerInfo = subtitle.speakerInfo;

		// Compared with _bgActorId, which OnConversationStart sets to the conversant, so the
		// background changes only when a different actor speaks.
		if (speakerInfo.id != _bgActorId)
		{
			// Change background if actor is different
			var background = GameManager.UIManager.IconRegistry.GetVIPLetterBackground(speakerInfo.id);
			backgroundImage.sprite = background != null ? background : defaultBackground;
			_bgActorId = speakerInfo.id;
		}

		var nameInDatabase = speakerInfo.nameInDatabase;
		portraitName.text = Localize.GetText("Actor/" + nameInDatabase + "/Name");
		portraitTitle.text = Localize.GetText("Actor/" + nameInDatabase + "/Title");

		// Apply variables in response text
		if (!string.IsNullOrEmpty(GameManager.QuestManager.CurrentQuest))
		{
			subtitle.formattedText.text = GameManager.QuestManager.ExpandDialogueVariables(subtitle.formattedText.text, GameManager.QuestManager.CurrentQuest);
		}
		else
		{
			subtitle.formattedText.text = GameManager.QuestManager.ExpandEventVariables(subtitle.formattedText.text);
		}
	}

	public override void ShowResponses(Subtitle subtitle, Response[] responses, float timeout)
	{
		// Prevent UI being stuck when leaving
		if (IsReminderDialogue)
        {
			subtitle.dialogueEntry = new DialogueEntry(subtitle.dialogueEntry) { userScript = null };

			// Disable responses
			foreach (var response in responses)
			{
				response.destinationEntry = new DialogueEntry(response.destinationEntry) { userScript = null };
			}
		}

		// Event
		if (string.IsNullOrEmpty(GameManager.QuestManager.CurrentQuest))
        {
			base.ShowResponses(subtitle, responses, timeout);

			// Text containing "##" carries its own tooltip, which EventResponseButton sets, so the
			// reward tooltip goes on the first button only when that marker is absent.
			if (!responses[0].formattedText.text.Contains("##"))
			{
				var firstButton = conversationUIElements.defaultMenuPanel.instantiatedButtons[0];
				SetRewardTooltip(firstButton, responses[0]);
			}

			return;
		}

		var questState = QuestLog.GetQuestState(GameManager.QuestManager.CurrentQuest);

		if (questState == QuestState.Success)
		{
			// handle loan repayment
			bool isLoanPayment = DialogueLua.GetQuestField(GameManager.QuestManager.CurrentQuest, "LoanPayment").AsBool;
			if (isLoanPayment)
			{
				// Disable deeper conversation responses
				var loanIndex = responses.Length - 1;

				var originalEntry = responses[loanIndex].destinationEntry;
				var disabledEntry = new DialogueEntry(originalEntry);
				disabledEntry.userScript = null;

				responses[loanIndex].destinationEntry = disabledEntry;

				base.ShowResponses(subtitle, responses, timeout);
            } 
			else // other types of repayment
            {
				// Create new UI with only next quest response
				var finalResponse = new Response[1];
				finalResponse[0] = responses[0];

				base.ShowResponses(subtitle, finalResponse, timeout);

				// Change "QUEST COMPLETE!" to the OK text
				var button = conversationUIElements.defaultMenuPanel.instantiatedButtons[0].GetComponent<Button>();
				button.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = Localize.GetText("UI/Ok");
				button.interactable = true;
			}
		}
		else
		{
			base.ShowResponses(subtitle, responses, timeout);

			if (!responses[0].formattedText.text.Contains("##"))
			{
				var firstButton = conversationUIElements.defaultMenuPanel.instantiatedButtons[0];
				SetRewardTooltip(firstButton, responses[0]);
			}
		}
	}

	/// <summary>
	/// The tooltip is always cleared first, so it stays empty when the conditions fail, the Lua
	/// function is missing, or the function returns something other than a string. The default
	/// function name is the quest name, or the event name if there is no quest, in Lua table-index
	/// form, with "_Tooltip" appended.
	/// </summary>
	private void SetRewardTooltip(GameObject firstButton, Response response)
    {
		firstButton.GetComponent<Tooltip>().SetText(null, null, TMPro.TextAlignmentOptions.Center);

		if ((GameManager.QuestManager.CurrentQuest != null && QuestLog.GetQuestState(GameManager.QuestManager.CurrentQuest) == QuestState.ReturnToNPC)
			|| EnableRewardTooltip)
        {
			var customFunc = RewardTooltipFunc;

			if (string.IsNullOrEmpty(customFunc))
			{
				var funcName = GameManager.QuestManager.CurrentQuest;

				if (string.IsNullOrEmpty(funcName))
				{
					funcName = GameManager.QuestManager.CurrentEvent;
				}

				funcName = DialogueLua.StringToTableIndex(funcName);

				customFunc = funcName + "_Tooltip";
			}

			var tooltipAction = Lua.Environment.GetValue(customFunc) as LuaFunction;

			if (tooltipAction != null)
            {
				var tooltipText = tooltipAction.Invoke() as LuaString;

				if (tooltipText != null)
                {
					firstButton.GetComponent<Tooltip>().SetText(tooltipText.Text, null, TMPro.TextAlignmentOptions.Left);
				}
			}
        }
	}

	public void OnConversationEnd(Transform actor)
	{
		IsReminderDialogue = false;

		EnableRewardTooltip = false;
		RewardTooltipFunc = null;

		// Clears and hides the tooltip on every instantiated button, because ShowResponses and
		// EventResponseButton may have filled them.
		foreach (var item in conversationUIElements.defaultMenuPanel.instantiatedButtons)
        {
			item.GetComponent<Tooltip>().SetText(null, null, TMPro.TextAlignmentOptions.Center);
			item.GetComponent<Tooltip>().Hide();
        }

		if (_ingredientIcon != null)
		{
			Destroy(_ingredientIcon);
			_ingredientIcon = null;
		}

		if (factionIcon.gameObject.activeSelf)
        {
			if (factionIcon.sprite != null)
            {
				Addressables.Release<Sprite>(factionIcon.sprite);
				factionIcon.sprite = null;
			}
			
			factionIcon.gameObject.SetActive(false);
		}

		// Releasing the layout instance also triggers its OnDestroy, which releases each trade
		// row.
		if (_ingredientLayout)
		{
			Addressables.ReleaseInstance(_ingredientLayout);
			_ingredientLayout = null;
		}

		// Deletes the links that point to the added entry, then the entry itself, so the database
		// does not gain an extra entry each time the conversation is shown.
		if (_injectedDialogueEntryId != -1)
        {
			var conversation = DialogueManager.DatabaseManager.DefaultDatabase.GetConversation(DialogueManager.LastConversationID);

			foreach (var entry in conversation.dialogueEntries)
			{
				foreach (var link in entry.outgoingLinks)
                {
					if (link.destinationDialogueID == _injectedDialogueEntryId)
                    {
						// cleanup break needed, causes collection changed error
						entry.outgoingLinks.Remove(link);
						break;
					}
				}
			}

			conversation.dialogueEntries.Remove(conversation.GetDialogueEntry(_injectedDialogueEntryId));
			_injectedDialogueEntryId = -1;
		}

		// Time resumes, and saving is allowed again, only when the dialogue was not minimized, no
		// minimized reminder exists, and the alchemy, research and construction views are all
		// closed; otherwise time stays paused.
		if (WasMinimized == false
			&& MinimizedDialogueReminder == null
			&& !GameManager.UIManager.alchemyView.IsVisible
			&& !GameManager.UIManager.researchTree.IsVisible
			&& !GameManager.ConstructionManager.IsActive)
        {
			World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();
			GameManager.UIManager.BlockTimeControl = false;
			GameManager.SaveManager.EnableSaveLoad = true;
        }

		// Resets the delayed-event record to its default, so the next event conversation does not
		// read a stale trigger.
		GameManager.QuestManager.DelayedEvent = new DelayedEventConversation();
	}
}
