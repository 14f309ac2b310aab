/*
 * Adds quest and random-event commands to the Lua environment; RegisterQuestCommands is called
 * from Start. Quests go through the dialogue system's quest log and GameManager.QuestManager, and
 * delayed quest starts are kept as TimedQuestTrigger entities. A live random event is an
 * ActiveRandomEvent entity with an ActiveEventElementTrigger buffer, found through FindEventEntity
 * after the event name has been resolved in the Database, where Guid.Empty means unknown. Modifier
 * commands take ids from GameState.SerialNumber and return them for the matching Remove command.
 * Variable access uses global dialogue variables while an event is current, and fields of the
 * current quest otherwise.
 */
#nullable enable
using System;
using System.Reflection;
using System.Text;
using Unity.Entities;
using Unity.Collections;
using UnityEngine;
using PixelCrushers.DialogueSystem;
using Language.Lua;
using BovineLabs.Event.Systems;

public partial class LuaCommands : MonoBehaviour
{
	private void RegisterQuestCommands()
	{
		Lua.RegisterFunction("CancelStartQuest", this, GetType().GetMethod("CancelStartQuest", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("CreateQuest", this, GetType().GetMethod("CreateQuest", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetEventState", this, GetType().GetMethod("GetEventState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		// The Lua name GetVar is bound to GetQuestVariable, and SetVar (registered below) is bound
		// to SetQuestVariable.
		Lua.RegisterFunction("GetVar", this, GetType().GetMethod("GetQuestVariable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ShowQuestDialogue", this, GetType().GetMethod("ShowQuestDialogue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ShowNotificationDialogue", this, GetType().GetMethod("ShowNotificationDialogue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("AcceptQuest", this, GetType().GetMethod("AcceptQuest", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("ModifyEventDuration", this, GetType().GetMethod("ModifyEventDuration", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ModifyEventHiddenTime", this, GetType().GetMethod("ModifyEventHiddenTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("TriggerTimedElement", this, GetType().GetMethod("TriggerTimedElement", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetEventData", this, GetType().GetMethod("GetEventData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("EnableEventTrigger", this, GetType().GetMethod("EnableEventTrigger", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("CheckEventConditions", this, GetType().GetMethod("CheckEventConditions", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("EventFinished", this, GetType().GetMethod("EventFinished", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("DelayEventConversation", this, GetType().GetMethod("DelayEventConversation", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("EndEvent", this, GetType().GetMethod("EndEvent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ShutdownEvent", this, GetType().GetMethod("ShutdownEvent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("SetNewspaper", this, GetType().GetMethod("SetNewspaper", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ShowEvents", this, GetType().GetMethod("ShowEvents", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("AddEventModifier", this, GetType().GetMethod("AddEventModifier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("RemoveEventModifier", this, GetType().GetMethod("RemoveEventModifier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("AddCustomerMoodModifier", this, GetType().GetMethod("AddCustomerMoodModifier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("RemoveCustomerModifier", this, GetType().GetMethod("RemoveCustomerModifier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("SetReputation", this, GetType().GetMethod("SetReputation", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ShowModifiers", this, GetType().GetMethod("ShowModifiers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("ListQuests", this, GetType().GetMethod("ListQuests", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.Environment.Register("AddCustomerModifier", new LuaFunc(this.AddCustomerModifier));
		Lua.Environment.Register("StartQuest", new LuaFunc(this.StartQuest));
		Lua.Environment.Register("StartEvent", new LuaFunc(this.StartEvent));
		Lua.Environment.Register("SetVar", new LuaFunc(this.SetQuestVariable));

		Lua.Environment.Register("GetActiveEvents", new LuaFunc(this.GetActiveEvents));
		
		Lua.Environment.Register("EnableRewardTooltip", new LuaFunc(this.EnableRewardTooltip));
	}

	/// <summary>
	/// Finds the live entity for an event id. With no match, entity is Entity.Null, eventData is a
	/// default struct and triggers is a default buffer that must not be used, so callers check the
	/// return value first. eventData is a copy that callers write back with SetComponentData.
	/// triggers is the entity's own buffer, so edits made through it apply directly.
	/// </summary>
	private bool FindEventEntity(Guid eventId, out Entity entity, out ActiveRandomEvent eventData, out DynamicBuffer<ActiveEventElementTrigger> triggers)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var query = entityManager.CreateEntityQuery(typeof(ActiveRandomEvent));
		var entities = query.ToEntityArray(Allocator.TempJob);
		var events = query.ToComponentDataArray<ActiveRandomEvent>(Allocator.TempJob);
		entity = Entity.Null;
		eventData = new ActiveRandomEvent();
		triggers = new DynamicBuffer<ActiveEventElementTrigger>();
		for (int i = 0; i < events.Length; i++)
		{
			if (events[i].Id == eventId)
			{
				entity = entities[i];
				eventData = events[i];
				triggers = entityManager.GetBuffer<ActiveEventElementTrigger>(entity);
				break;
			}
		}
		entities.Dispose();
		events.Dispose();
		query.Dispose();
		return entity != Entity.Null;
	}

	/// <summary>
	/// With no delay, or a delay of 0 or less, the quest starts immediately. Otherwise a
	/// TimedQuestTrigger is set for now + delay hours × secondsPerGameHour, so 3 hours at 30
	/// seconds per hour starts 90 seconds later. If a trigger for the same quest already exists, it
	/// is rescheduled instead of a second one being created.
	/// </summary>
	private LuaValue StartQuest(LuaValue[] args)
	{
		if (args.Length < 1)
		{
			Debug.LogError("StartQuest: missing arguments");
			return LuaNil.Nil;
		}
		string questName = ((LuaString)args[0]).Text;
		float delayHours = 0f;
		if (args.Length > 1)
		{
			delayHours = (float)((LuaNumber)args[1]).Number;
		}

		if (delayHours <= 0)
		{
			GameManager.QuestManager.InitializeQuest(questName);
			return LuaNil.Nil;
		}
		var gameTime = GameManager.Singletons.Get<GameTime>();
		float endTime = gameTime.Time + delayHours * GameManager.Config.time.secondsPerGameHour;

		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var query = entityManager.CreateEntityQuery(typeof(TimedQuestTrigger));
		var entities = query.ToEntityArray(Allocator.TempJob);
		var triggers = query.ToComponentDataArray<TimedQuestTrigger>(Allocator.TempJob);
		for (int i = 0; i < triggers.Length; i++)
		{
			var trigger = triggers[i];
			if (trigger.QuestName.ToString() == questName)
			{
				var newTrigger = triggers[i];
				newTrigger.StartTime = endTime;
				entityManager.SetComponentData(entities[i], newTrigger);
				// The native arrays and the query are disposed on this early return as well as on
				// the normal path.
				entities.Dispose();
				triggers.Dispose();
				query.Dispose();
				return LuaNil.Nil;
			}
		}
		entities.Dispose();
		triggers.Dispose();
		query.Dispose();
		var triggerEntity = entityManager.CreateEntity();
		entityManager.AddComponentData(triggerEntity, new DebugName() { Value = "Delayed Quest: " + questName });
		entityManager.AddComponentData(triggerEntity, new TimedQuestTrigger() { StartTime = endTime, QuestName = questName });
		return LuaNil.Nil;
	}
	
	/// <summary>
	/// Destroys the first pending trigger with this quest name. No match is ignored, and a quest
	/// that has already started is unaffected.
	/// </summary>
	private void CancelStartQuest(string questName)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var query = entityManager.CreateEntityQuery(typeof(TimedQuestTrigger));
		var entities = query.ToEntityArray(Allocator.TempJob);
		var triggers = query.ToComponentDataArray<TimedQuestTrigger>(Allocator.TempJob);
		for (int i = 0; i < triggers.Length; i++)
		{
			var trigger = triggers[i];
			if (trigger.QuestName.ToString() == questName)
			{
				entityManager.DestroyEntity(entities[i]);
				break;
			}
		}
		entities.Dispose();
		triggers.Dispose();
		query.Dispose();
	}
		
	/// <summary>
	/// Sets the current quest to Active in the dialogue system's quest log. If there is no current
	/// quest, it logs an error instead.
	/// </summary>
	private LuaValue AcceptQuest()
	{
		if (String.IsNullOrEmpty(GameManager.QuestManager.CurrentQuest))
		{
			Debug.LogError("AcceptQuest: CurrentQuest not set?");
			return LuaNil.Nil;
		}
		PixelCrushers.DialogueSystem.QuestLog.SetQuestState(GameManager.QuestManager.CurrentQuest, PixelCrushers.DialogueSystem.QuestState.Active);
		return LuaNil.Nil;
	}

	/// <summary>
	/// Converts the template name to the dialogue system's table-index form before instantiating
	/// it. Returns the new quest's name, or nil when the template is not found.
	/// </summary>
	private LuaValue CreateQuest(String templateName)
	{
		string templateId = DialogueLua.StringToTableIndex(templateName);
		string questName = GameManager.QuestManager.InstantiateTemplateQuest(templateId);
		if (questName == null)
		{
			Debug.LogError("CreateQuest: Template " + templateName + " not found");
			return LuaNil.Nil;
		}
		return new LuaString(questName);
	}

	/// <summary>
	/// The arguments are: event name, a startNow flag, and an optional startImmediately flag. An
	/// event that is already active is left alone. Unless startImmediately is true, the event is
	/// added only when every spawn condition holds: required game time, tag limits, required global
	/// fame and required money. startNow is passed on to AddActiveEvent.
	/// </summary>
	private LuaValue StartEvent(LuaValue[] args)
	{
		string name = ((LuaString)args[0]).Text;
		bool startNow = args[1].GetBooleanValue();
		bool startImmediately = false;
		if (args.Length > 2)
		{
			startImmediately = args[2].GetBooleanValue();
		}

		var db = Database.GetItem<Database.RandomEvent>(name);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("StartEvent: Invalid event name " + name);
			return LuaNil.Nil;
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var spawnSystem = entityManager.World.GetExistingSystem<SpawnRandomEvents>();
		SpawnRandomEvents.SpawnData spawnData = new SpawnRandomEvents.SpawnData();
		spawnSystem.CollectSpawnData(ref spawnData);

		if (spawnData.activeEventIds.Contains(db.Id))
		{
			Debug.Log("StartEvent: Event " + name + " already active");
			spawnData.activeEventIds.Dispose();
			return LuaNil.Nil;

		}

		var gameState = GameManager.Singletons.Get<GameState>();
		var gameTime = GameManager.Singletons.Get<GameTime>();
		float globalFame = spawnSystem.GetTotalFame();
		// && binds tighter than ||, so startImmediately alone is enough, and otherwise all four
		// conditions must hold.
		if (startImmediately || gameTime.Time >= db.RequiredGameTime && spawnSystem.CheckMaxAndRequiredTags(spawnData, db) && globalFame >= db.RequiredGlobalFame && gameState.HasEnoughCredits(db.RequiredMoney))
		{
			spawnSystem.AddActiveEvent(db, startNow);
		}
		// activeEventIds is a native container filled by CollectSpawnData. It is disposed on both
		// exit paths.
		spawnData.activeEventIds.Dispose();
		return LuaNil.Nil;
	}

	/// <summary>
	/// Logs every quest in any state with its current state. A non-empty faction limits the list to
	/// quests whose Faction field equals it.
	/// </summary>
	private void ListQuests(string faction)
	{
		foreach (var questName in PixelCrushers.DialogueSystem.QuestLog.GetAllQuests(PixelCrushers.DialogueSystem.QuestState.Unassigned | PixelCrushers.DialogueSystem.QuestState.Active | PixelCrushers.DialogueSystem.QuestState.Success | PixelCrushers.DialogueSystem.QuestState.Failure | PixelCrushers.DialogueSystem.QuestState.Abandoned | PixelCrushers.DialogueSystem.QuestState.Grantable | PixelCrushers.DialogueSystem.QuestState.ReturnToNPC))
		{
			if (!String.IsNullOrEmpty(faction))
			{
				if (DialogueLua.GetQuestField(questName, "Faction").AsString != faction)
				{
					continue;
				}
			}
			Debug.Log(questName + ": " + PixelCrushers.DialogueSystem.QuestLog.GetQuestState(questName));
		}
	}

	/// <summary>
	/// While an event is current, the value goes to a global dialogue variable. Otherwise it goes
	/// to a field of the current quest. The name must be a string, and the value is passed on as
	/// the LuaValue it arrived as.
	/// </summary>
	private LuaValue SetQuestVariable(LuaValue[] args)
	{
		if (args.Length < 2)
		{
			Debug.LogError("Usage: SetVar [name] [value]");
			return LuaNil.Nil;
		}
		if (!(args[0] is LuaString name))
		{
			Debug.LogError("SetQuestVariable: first argument must be a variable name");
			return LuaNil.Nil;
		}

		if (GameManager.QuestManager.CurrentEvent != null)
        {
			Debug.Log(string.Format("set event var: {0} {1}", name.Text, args[1]));
			DialogueLua.SetVariable(name.Text, args[1]);

		} else
        {
			DialogueLua.SetQuestField(GameManager.QuestManager.CurrentQuest, name.Text, args[1]);
		}
		return LuaNil.Nil;
	}

	/// <summary>
	/// Uses the same choice as SetVar between event and quest, so a value set while an event is
	/// current must also be read while an event is current.
	/// </summary>
	private LuaValue GetQuestVariable(String name)
	{
		if (GameManager.QuestManager.CurrentEvent != null)
        {
			return DialogueLua.GetVariable(name).luaValue;
        }
		return DialogueLua.GetQuestField(GameManager.QuestManager.CurrentQuest, name).luaValue;
	}

	/// <summary>
	/// With one argument the conversation name is the current quest's Name field, a slash, and the
	/// argument. With two arguments, the second argument is used as the full conversation name.
	/// </summary>
	private LuaValue ShowQuestDialogue(LuaValue[] args)
	{
		string conversationName = null;
		if (args.Length == 0)
		{
			Debug.LogError("ShowQuestDialogue: invalid arguments");
			return LuaNil.Nil;
		}
		if (args.Length > 1)
		{
			_ = ((LuaString)args[0]).Text;
			conversationName = ((LuaString)args[1]).Text;
		}
		else
		{
			conversationName = DialogueLua.GetQuestField(GameManager.QuestManager.CurrentQuest, "Name").AsString + "/" + ((LuaString)args[0]).Text;
		}

		// If a conversation is already running, the new one is passed to QuestManager's
		// ShowDelayedQuestDialogue coroutine instead of being started now.
		if (!DialogueManager.IsConversationActive)
		{
			DialogueManager.StartConversation(conversationName);
		} else
		{
			StartCoroutine(GameManager.QuestManager.ShowDelayedQuestDialogue(conversationName));
		}
		return LuaNil.Nil;
	}

	/// <summary>
	/// Does nothing while a conversation is active. The portrait comes from the named actor in the
	/// dialogue database, unless portraits are disabled or no actor name is given.
	/// </summary>
	private void ShowNotificationDialogue(
		string npcName,
		string npcTitle,
		string text,
		bool disablePortrait,
		string actorName)
	{
		if (DialogueManager.IsConversationActive)
		{
			return;
		}
		Sprite sprite = null;
		if (!disablePortrait && !String.IsNullOrEmpty(actorName))
		{
			sprite = DialogueManager.MasterDatabase.GetActor(actorName).GetPortraitSprite();
		}
		GameManager.UIManager.notificationDialogue.ShowDialogue(sprite, npcName, npcTitle, text, Localize.GetText("UI/Ok"), disablePortrait, actorName);
	}

	/// <summary>
	/// Converts a length in days to game time: days × gameHoursPerDay × 3600 world seconds, passed
	/// through WorldSecondsToTime. With 24 hours per day, 1.5 days is 129600 world seconds. When
	/// absolute is true the duration is replaced; otherwise the value is added, and a negative
	/// value shortens it. FinishTime is recomputed from StartTime.
	/// </summary>
	private LuaValue ModifyEventDuration(string eventName, double durationDays, bool absolute)
	{
		var db = Database.GetItem<Database.RandomEvent>(eventName);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("ModifyEventDuration: Invalid event name " + eventName);
			return LuaNil.Nil;
		}
		float duration = GameTime.WorldSecondsToTime(
			(float)durationDays * 
			GameManager.Config.time.gameHoursPerDay *
			60f * 60f);
		if (FindEventEntity(db.Id, out Entity entity, out var eventData, out var triggers))
		{
			var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
			float newEventDuration = eventData.Duration;
			if (absolute)
			{
				newEventDuration = duration;
			} else
            {
				newEventDuration += duration;
            }
			eventData.Duration = newEventDuration;
			eventData.FinishTime = eventData.StartTime + newEventDuration;
			entityManager.SetComponentData(entity, eventData);
			// Triggers that have not fired yet are marked as not configured, and UpdateTriggers is
			// added to the entity so they are set up again for the new timing. Triggers that
			// already fired keep their time.
			for (int i = 0; i < triggers.Length; i++)
			{
				var trigger = triggers[i];
				if (!trigger.WasTriggered)
				{
					trigger.IsConfigured = false;
					triggers[i] = trigger;
				}
			}
			entityManager.AddComponent<ActiveRandomEvent.UpdateTriggers>(entity);
		}
		else
        {
			Debug.LogError("ModifyEventDuration: event " + eventName + " not active");
		}
		return LuaNil.Nil;
	}

	/// <summary>
	/// Uses the same conversion and trigger reset as ModifyEventDuration, applied to HiddenTime;
	/// FinishTime is not changed.
	/// </summary>
	private LuaValue ModifyEventHiddenTime(string eventName, double timeInDays, bool absolute)
	{
		var db = Database.GetItem<Database.RandomEvent>(eventName);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("ModifyEventHiddenTime: Invalid event name " + eventName);
			return LuaNil.Nil;
		}
		float time =
			GameTime.WorldSecondsToTime((float)timeInDays * GameManager.Config.time.gameHoursPerDay * 60f * 60f);
		if (FindEventEntity(db.Id, out Entity entity, out var eventData, out var triggers))
		{
			var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
			float newHiddenTime = eventData.HiddenTime;
			if (absolute)
			{
				newHiddenTime = time;
			}
			else
			{
				newHiddenTime += time;
			}
			eventData.HiddenTime = newHiddenTime;
			entityManager.SetComponentData(entity, eventData);
			for (int i = 0; i < triggers.Length; i++)
			{
				var trigger = triggers[i];
				if (!trigger.WasTriggered)
				{
					trigger.IsConfigured = false;
					triggers[i] = trigger;
				}
			}
			entityManager.AddComponent<ActiveRandomEvent.UpdateTriggers>(entity);
		}
		else
		{
			Debug.LogError("ModifyEventHiddenTime: event " + eventName + " not active");
		}
		return LuaNil.Nil;
	}

	/// <summary>
	/// Sets a not-yet-fired element to fire on the next check by moving its TriggerTime 0.1 past
	/// now. An index past the end of the buffer, or an element that already fired, is ignored. The
	/// buffer is the entity's own, so no write-back is needed.
	/// </summary>
	private void TriggerTimedElement(string eventName, double index)
	{
		var db = Database.GetItem<Database.RandomEvent>(eventName);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("TriggerTimedElement: Invalid event name " + eventName);
			return;
		}
		if (FindEventEntity(db.Id, out _, out _, out var triggers) && triggers.Length > 0)
		{
			if ((int)index < triggers.Length)
			{
				var trigger = triggers[(int)index];
				if (!trigger.WasTriggered)
				{
					var gameTime = GameManager.Singletons.Get<GameTime>();
					trigger.TriggerTime = gameTime.Time + 0.1f;
					triggers[(int)index] = trigger;
				}
			}
		}
	}

	/// <summary>
	/// Adds a spawn-weight change for an event, with the currently running event, if any, recorded
	/// as its source. Returns the id for RemoveEventModifier. The counter is read through
	/// Singletons, incremented, and written with SetComponentData.
	/// </summary>
	private LuaValue AddEventModifier(string eventName, double weightModifier)
	{
		var db = Database.GetItem<Database.RandomEvent>(eventName);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("AddEventModifier: Invalid event name: " + eventName);
			return LuaNil.Nil;
		}

		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

		var gameStateEntity = GameManager.Singletons.GetEntity<GameState>();
		var gameState = GameManager.Singletons.Get<GameState>();
		var eventModifiers = entityManager.GetBuffer<RandomEventModifier>(gameStateEntity);

		Guid sourceEventId = Guid.Empty;
		if (GameManager.QuestManager.CurrentEvent != null)
		{
			var sourceEvent = Database.GetItem<Database.RandomEvent>(GameManager.QuestManager.CurrentEvent);
			sourceEventId = sourceEvent.Id;
		}

		int serialNumber = gameState.SerialNumber++;
		eventModifiers.Add(new RandomEventModifier()
		{
			Id = serialNumber,
			SourceEventId = sourceEventId,
			EventId = db.Id,
			Weight = (int)weightModifier
		});
		entityManager.SetComponentData(gameStateEntity, gameState);
		return new LuaNumber(serialNumber);
	}

	/// <summary>
	/// Removes the first RandomEventModifier on the game-state entity whose Id equals the truncated
	/// argument; an unknown id does nothing.
	/// </summary>
	private LuaValue RemoveEventModifier(double modifierId)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var eventEntity = GameManager.Singletons.GetEntity<GameState>();
		var eventModifiers = entityManager.GetBuffer<RandomEventModifier>(eventEntity);
		for (int i = 0; i < eventModifiers.Length; i++)
		{
			if (eventModifiers[i].Id == (int)modifierId)
			{
				eventModifiers.RemoveAt(i);
				break;
			}
		}
		return LuaNil.Nil;
	}
	
	/// <summary>
	/// The arguments are: group name (empty applies to every group as Guid.Empty), chance
	/// multiplier, and an optional source name. The multiplier is stored unchanged as
	/// BaselineMultiplier, unlike AddCustomerMoodModifier, which divides its percentage by 100.
	/// Raises ClientGroupsUpdated and returns the id for RemoveCustomerModifier.
	/// </summary>
	private LuaValue AddCustomerModifier(LuaValue[] args)
	{
		if (args.Length < 2)
		{
			Debug.LogError("AddCustomerModifier: Not enough arguments");
			return LuaNil.Nil;
		}
		Guid groupId = Guid.Empty;
		string groupName = ((LuaString)args[0]).Text;
		double chancePercent = ((LuaNumber)args[1]).Number;
		string sourceName = null;
		if (args.Length > 2)
		{
			sourceName = ((LuaString)args[2]).Text;
		}
		
		if (!String.IsNullOrEmpty(groupName))
		{
			var group = Database.GetItem<Database.CustomerGroup>(groupName);
			if (group.Id == Guid.Empty)
			{
				Debug.LogError("AddCustomerModifier: Invalid group name: " + groupName);
				return LuaNil.Nil;
			}
			groupId = group.Id;
		}

		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

		var gameStateEntity = GameManager.Singletons.GetEntity<GameState>();
		var gameState = GameManager.Singletons.Get<GameState>();
		var customerModifiers = entityManager.GetBuffer<ClientGroupModifier>(gameStateEntity);

		Guid sourceEventId = Guid.Empty;
		if (GameManager.QuestManager.CurrentEvent != null)
		{
			var sourceEvent = Database.GetItem<Database.RandomEvent>(GameManager.QuestManager.CurrentEvent);
			sourceEventId = sourceEvent.Id;
		}
		
		int serialNumber = gameState.SerialNumber++;
		// SourceName is set only when a source name was given; otherwise the field keeps its
		// default.
		if (!String.IsNullOrEmpty(sourceName))
		{
			customerModifiers.Add(new ClientGroupModifier()
			{
				Id = serialNumber,
				EventId = sourceEventId,
				GroupId = groupId,
				BaselineMultiplier = (float)chancePercent,
				SourceName = sourceName
			});
		}
		else
		{
			customerModifiers.Add(new ClientGroupModifier()
			{
				Id = serialNumber,
				EventId = sourceEventId,
				GroupId = groupId,
				BaselineMultiplier = (float)chancePercent
			});
		}
		entityManager.SetComponentData(gameStateEntity, gameState);
		
		GameEvent.Create<ClientGroupsUpdated>(new ClientGroupsUpdated());

		return new LuaNumber(serialNumber);
	}

	/// <summary>
	/// chancePct is a percentage, so 25 is stored as a CustomerMoodChance of 0.25. The mood name
	/// parses case-insensitively, and an invalid group or mood logs an error and adds nothing.
	/// </summary>
	private LuaValue AddCustomerMoodModifier(string customerGroupName, double chancePct, string mood)
    {
		Guid groupId = Guid.Empty;
		if (!String.IsNullOrEmpty(customerGroupName))
		{
			var group = Database.GetItem<Database.CustomerGroup>(customerGroupName);
			if (group.Id == Guid.Empty)
			{
				Debug.LogError("AddCustomerMoodModifier: Invalid group name: " + customerGroupName);
				return LuaNil.Nil;
			}
			groupId = group.Id;
		}

		Customer.Mood moodType;
		if (!Enum.TryParse(mood, true, out moodType))
		{
			Debug.LogError("AddCustomerMoodModifier: Invalid mood: " + mood);
			return LuaNil.Nil;
		}

		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

		var gameStateEntity = GameManager.Singletons.GetEntity<GameState>();
		var gameState = GameManager.Singletons.Get<GameState>();
		var customerModifiers = entityManager.GetBuffer<ClientGroupModifier>(gameStateEntity);

		Guid sourceEventId = Guid.Empty;
		if (GameManager.QuestManager.CurrentEvent != null)
		{
			var sourceEvent = Database.GetItem<Database.RandomEvent>(GameManager.QuestManager.CurrentEvent);
			sourceEventId = sourceEvent.Id;
		}

		int serialNumber = gameState.SerialNumber++;
		customerModifiers.Add(new ClientGroupModifier()
		{
			Id = serialNumber,
			EventId = sourceEventId,
			GroupId = groupId,
			CustomerMoodChance = (float)chancePct/100f,
			MoodModifier = moodType
		});
		entityManager.SetComponentData(gameStateEntity, gameState);

		GameEvent.Create<ClientGroupsUpdated>(new ClientGroupsUpdated());

		return new LuaNumber(serialNumber);
	}
	
	/// <summary>
	/// Both customer modifier commands write to this ClientGroupModifier buffer. This removes the
	/// first entry with the given id and raises ClientGroupsUpdated even when nothing matched.
	/// </summary>
	private LuaValue RemoveCustomerModifier(double modifierId)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var gameStateEntity = GameManager.Singletons.GetEntity<GameState>();
		var customerModifiers = entityManager.GetBuffer<ClientGroupModifier>(gameStateEntity);
		for (int i = 0; i < customerModifiers.Length; i++)
		{
			if (customerModifiers[i].Id == (int)modifierId)
			{
				customerModifiers.RemoveAt(i);
				break;
			}
		}
		GameEvent.Create<ClientGroupsUpdated>(new ClientGroupsUpdated());
		return LuaNil.Nil;
	}

	/// <summary>
	/// The value is truncated to an int. It is written to the dialogue variable
	/// "&lt;faction&gt;_Reputation", and to UpdateFame's factionReputation map, keyed by the
	/// customer group with the faction's name. A value of 4 or more also unlocks an achievement.
	/// </summary>
	private void SetReputation(string faction, double rep)
	{
		int newRep = (int)rep;
        if (newRep >= 4)
        {
			GameManager.Instance.Achievements.UnlockAchievement("ACH_CULT_FOLLOWING");
        }
		DialogueLua.SetVariable(faction + "_Reputation", newRep);
		var updateSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateFame>();
		var groupId = Database.GetItem<Database.CustomerGroup>(faction).Id;
		updateSystem.factionReputation[groupId] = newRep;
	}


	/// <summary>
	/// Returns the event's data table, from GetRandomEventData, when the event is live, and nil
	/// when it is not.
	/// </summary>
	private LuaValue GetEventData(string eventName)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var query = entityManager.CreateEntityQuery(
			typeof(ActiveRandomEvent));
		var entities = query.ToEntityArray(Allocator.TempJob);
		var randomEvents = query.ToComponentDataArray<ActiveRandomEvent>(Allocator.TempJob);

		var db = Database.GetItem<Database.RandomEvent>(eventName);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("GetEventData: Event " + eventName + " not found");
			entities.Dispose();
			randomEvents.Dispose();
			return LuaNil.Nil;
		}
		LuaValue result = LuaNil.Nil;
		for (int i = 0; i < randomEvents.Length; i++)
		{
			if (randomEvents[i].Id == db.Id)
			{
				result = GetRandomEventData(entities[i], randomEvents[i]);
				break;
			}
		}
		entities.Dispose();
		randomEvents.Dispose();
		query.Dispose();
		return result;
	}
	
	/// <summary>
	/// The element index is checked against the trigger buffer, and the Enabled flag is changed
	/// directly in that buffer.
	/// </summary>
	private LuaValue EnableEventTrigger(string eventName, double elementIndex, bool enabled)
	{
		var db = Database.GetItem<Database.RandomEvent>(eventName);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("EnableEventTrigger: Invalid event name " + eventName);
			return LuaNil.Nil;
		}
		if (FindEventEntity(db.Id, out _, out _, out var triggers))
		{
			int index = (int)elementIndex;
			if (index < 0 || index >= triggers.Length)
			{
				Debug.LogError($"EnableEventTrigger: Index {index} out of range for event {eventName}, length = {triggers.Length}");
				return LuaNil.Nil;
			}
			var trigger = triggers[index];
			trigger.Enabled = enabled;
			triggers[index] = trigger;
		}
		return LuaNil.Nil;
	}

	/// <summary>
	/// An event without a condition type always passes. Otherwise RandomEventScriptTriggers checks
	/// the condition, with -1 as the third argument.
	/// </summary>
	private LuaValue CheckEventConditions(string eventName)
	{
		var db = Database.GetItem<Database.RandomEvent>(eventName);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("CheckEventConditions: Invalid event name " + eventName);
			return LuaNil.Nil;
		}
		if (db.ConditionType == EventTriggerType.None)
        {
			return LuaBoolean.True;
        }
		return LuaBoolean.From(RandomEventScriptTriggers.CheckTrigger(db.ConditionType, db, -1));
	}
	
	/// <summary>
	/// An empty name means the current event. Sets FinishedByPlayer on the live event, and
	/// ShutdownEvent later checks this flag before recording a completion for rivals.
	/// </summary>
	private void EventFinished(string eventName)
	{
		if (String.IsNullOrEmpty(eventName))
		{
			eventName = GameManager.QuestManager.CurrentEvent;
		}
		var db = Database.GetItem<Database.RandomEvent>(eventName);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("EventFinished: Invalid event name " + eventName);
			return;
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		if (FindEventEntity(db.Id, out Entity entity, out var eventData, out _))
		{
			eventData.FinishedByPlayer = true;
			entityManager.SetComponentData(entity, eventData);
		}
	}
	
	/// <summary>
	/// The delay comes from the dialogue variable TraderConversationDelay when it is positive, and
	/// otherwise from the configured askMeAgainDelayHours.
	/// </summary>
	private void DelayEventConversation()
	{
		float delayHours = DialogueLua.GetVariable("TraderConversationDelay").AsFloat;
		if (delayHours > 0)
		{
			GameManager.QuestManager.DelayEventConversation(delayHours);
		}
		else
		{
			GameManager.QuestManager.DelayEventConversation(GameManager.Config.quests.askMeAgainDelayHours);
		}
	}

	/// <summary>
	/// The optional first argument names the function the reward tooltip uses. The dialogue UI must
	/// be an EventDialogueUI.
	/// </summary>
	private LuaValue EnableRewardTooltip(LuaValue[] args)
	{
		string showFunctionName = null;
        if (args.Length != 0)
        {
			showFunctionName = (args[0] as LuaString).Text;
		}
		var box = (EventDialogueUI)PixelCrushers.DialogueSystem.DialogueManager.DialogueUI;
		box.RewardTooltipFunc = showFunctionName;
		box.EnableRewardTooltip = true;
		return LuaNil.Nil;
	}

	/// <summary>
	/// Ends the event now by setting FinishTime to the current time. The entity stays, so
	/// GetRandomEventState reports Finished once time moves past that value.
	/// </summary>
	private LuaValue EndEvent(string eventName)
	{
		var db = Database.GetItem<Database.RandomEvent>(eventName);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("EndEvent: Invalid event name " + eventName);
			return LuaNil.Nil;
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		if (FindEventEntity(db.Id, out Entity entity, out var eventData, out _))
		{
			var gameTime = GameManager.Singletons.Get<GameTime>();
			eventData.FinishTime = gameTime.Time;
			entityManager.SetComponentData(entity, eventData);
		}
		return LuaNil.Nil;
	}
	
	/// <summary>
	/// Removes an event completely. It drops the event's reminder and ends its quests, then
	/// destroys the entity through the end-of-frame command buffer, so the entity still exists
	/// until that buffer plays back. If the player finished the event, a RandomEventCompleted AI
	/// event for player 0 is recorded.
	/// </summary>
	private LuaValue ShutdownEvent(string eventName)
    {
		var db = Database.GetItem<Database.RandomEvent>(eventName);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("ShutdownEvent: Invalid event name " + eventName);
			return LuaNil.Nil;
		}
		if (FindEventEntity(db.Id, out Entity entity, out var eventData, out _))
		{
			GameManager.QuestManager.RemoveEventReminder(db.Id);
			GameManager.QuestManager.EndEventQuests(db.Id);

			var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
			World.DefaultGameObjectInjectionWorld.GetExistingSystem<EndFrameCommandBufferSystem>().CreateCommandBuffer().DestroyEntity(entity);

			if (eventData.FinishedByPlayer)
			{
				var gameTime = GameManager.Singletons.Get<GameTime>();
				GameManager.Rivals.AddEvent(new AIEvent()
				{
					Time = gameTime.Time,
					PlayerId = 0,
					Type = AIEventType.RandomEventCompleted,
					Name = eventName,
				});
			}
		}
		return LuaNil.Nil;
	}
	
	/// <summary>
	/// A negative elementIndex sets the newspaper keys on the event itself. Otherwise they are set
	/// on that element's trigger, and an index past the end of the buffer logs an error.
	/// </summary>
	private LuaValue SetNewspaper(string eventName, double elementIndex, string lead, string left, string right)
	{
		Debug.Log("SetNewspaper: " + lead + "," + left + "," + right);
		var db = Database.GetItem<Database.RandomEvent>(eventName);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("SetNewspaper: Invalid event name " + eventName);
			return LuaNil.Nil;
		}
		if (FindEventEntity(db.Id, out Entity entity, out var eventData, out var triggers))
		{
			var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
			if (elementIndex < 0)
			{
				eventData.NewspaperLeadKey = lead;
				eventData.NewspaperLeftColumnKey = left;
				eventData.NewspaperRightColumnKey = right;
				entityManager.SetComponentData(entity, eventData);
			}
			else
			{
				int index = (int)elementIndex;
				if (index >= triggers.Length)
                {
					Debug.LogError($"SetNewspaper: Invalid element index {index} for event {eventName}");
					return LuaNil.Nil;
				}
				var trigger = triggers[index];
				trigger.NewspaperLeadKey = lead;
				trigger.NewspaperLeftColumnKey = left;
				trigger.NewspaperRightColumnKey = right;
				triggers[index] = trigger;
			}

		}
		return LuaNil.Nil;
	}
	
	/// <summary>
	/// Debug text for each live event, checking states in the same order as GetRandomEventState:
	/// cooldown, hidden, finished, active. Events in cooldown with a negative Cooldown are left
	/// out. Each event is followed by one line per element trigger, marked disabled, triggered or
	/// waiting.
	/// </summary>
	private LuaValue ShowEvents()
    {
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var query = entityManager.CreateEntityQuery(
			typeof(ActiveRandomEvent));
		var entities = query.ToEntityArray(Allocator.TempJob);
		var randomEvents = query.ToComponentDataArray<ActiveRandomEvent>(Allocator.TempJob);

		var gameTime = GameManager.Singletons.Get<GameTime>();
		StringBuilder sb = new StringBuilder();
		for (int i = 0; i < randomEvents.Length; i++)
        {
			var db = Database.GetItem<Database.RandomEvent>(randomEvents[i].Id);
			if (entityManager.HasComponent<ActiveRandomEvent.InCooldown>(entities[i])
				&& randomEvents[i].Cooldown < 0)
            {
				continue;
            }
			sb.Append(db.EventName);
			sb.Append(": ");
			if (entityManager.HasComponent<ActiveRandomEvent.InCooldown>(entities[i]))
            {
				sb.Append("Cooldown until ");
				// The cooldown ends at FinishTime + EndHiddenTime + Cooldown.
				sb.Append(Utils.TimeToDateString(randomEvents[i].FinishTime + randomEvents[i].EndHiddenTime + randomEvents[i].Cooldown));
			}
			else if (gameTime.Time < randomEvents[i].StartTime + randomEvents[i].HiddenTime)
            {
				sb.Append("Start ");
				sb.Append(Utils.TimeToDateString(randomEvents[i].StartTime));
				sb.Append(", hidden until ");
				sb.Append(Utils.TimeToDateString(randomEvents[i].StartTime + randomEvents[i].HiddenTime));
			}
			else if (randomEvents[i].FinishTime < gameTime.Time)
            {
				sb.Append("Finished ");
				sb.Append(Utils.TimeToDateString(randomEvents[i].FinishTime));
				sb.Append(", hidden until ");
				sb.Append(Utils.TimeToDateString(randomEvents[i].FinishTime + randomEvents[i].EndHiddenTime));
			}
			else
            {
				sb.Append("Start ");
				sb.Append(Utils.TimeToDateString(randomEvents[i].StartTime));
				sb.Append(", ends ");
				sb.Append(Utils.TimeToDateString(randomEvents[i].FinishTime));
				var remainingTime = GameTime.GetWorldTime(randomEvents[i].FinishTime - gameTime.Time);
				// Remaining time is shown as total hours and minutes: 1 day, 3 hours and 20
				// minutes prints as 27h20m.
				sb.Append(String.Format(" ({0}h{1}m remaining)", (int)(remainingTime.Day * 24 + remainingTime.Hour), (int)remainingTime.Minute));
			}
			sb.Append("\n");
			var triggers = entityManager.GetBuffer<ActiveEventElementTrigger>(entities[i]);
			foreach (var trigger in triggers)
            {
				sb.Append($"  {trigger.ElementIndex}: ");
				if (!trigger.Enabled)
                {
					sb.Append("disabled");
				}
				else if (trigger.WasTriggered)
				{
					sb.Append("triggered ");
					sb.Append(Utils.TimeToDateString(trigger.TriggerTime));
				}
				else
                {
					sb.Append("waiting");
					if (trigger.TriggerTime > 0)
					{
						sb.Append(" ");
						sb.Append(Utils.TimeToDateString(trigger.TriggerTime));
					}
					if (trigger.TriggerType == RandomEventElement.TriggerType.Condition)
					{
						sb.Append(" (condition: " + trigger.ConditionType.ToString() + ")");
					}
				}
				sb.Append("\n");
			}
			sb.Append("\n");
        }

		randomEvents.Dispose();
		entities.Dispose();
		query.Dispose();

		return new LuaString(sb.ToString());
	}
	
	/// <summary>
	/// Debug text of the three modifier buffers: ingredient supply, product trend and global stat
	/// modifiers. Each line begins with the modifier's id, which is the value the matching Remove
	/// command expects.
	/// </summary>
	private LuaValue ShowModifiers()
    {
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var productModifierEntity = GameManager.Singletons.GetEntity<ProductModifiers>();
		StringBuilder sb = new StringBuilder();

		var supplyModifiers = entityManager.GetBuffer<IngredientSupplyModifier>(productModifierEntity);
		foreach (var modifier in supplyModifiers)
		{
			string title = $"Ingredient {modifier.Type.ToString()} ({modifier.EventName})";
			string filter = "None";
			if (modifier.GroupFilter != Guid.Empty)
            {
				filter = Database.GetItem<Database.IngredientGroup>(modifier.GroupFilter).GroupName;
			}
			string effectFilter = modifier.EffectFilter.ToString();
			sb.Append(String.Format("{0}: {1}, group: {2}, effect: {3}, value: {4}\n", modifier.Id, title, filter, effectFilter, modifier.Value));
		}

		var productModifiers = entityManager.GetBuffer<ProductAttributeModifier>(productModifierEntity);
		foreach (var modifier in productModifiers)
		{
			sb.Append($"{modifier.Id}: Potion Tag ({modifier.EventName.ToString()}), ");
			if (modifier.ProductId != Guid.Empty)
			{
				var product = Inventory.Database.GetUnit(modifier.ProductId).name;
				sb.Append($" product: {product}, ");
			}
			if (modifier.BaseRecipeId != Guid.Empty)
			{
				var recipe = Database.GetItem<Database.PotionRecipe>(modifier.BaseRecipeId).Name;
				sb.Append(" recipe: " + recipe + ", ");
			}
			if (modifier.Category != PotionCategory.None)
			{
				sb.Append(String.Format(" category: {0}, ", modifier.Category));
			}
			if (!modifier.BottleBodyName.IsEmpty)
            {
				sb.Append($" bottle: " + modifier.BottleBodyName.ToString());
			}
			// A negative weight prints as "-" after the tag; zero and positive weights print as
			// "+".
			string sign = (modifier.Attribute.Weight < 0) ? "-" : "+";
			sb.Append(" tag: " + modifier.Attribute.Tag.ToString() + sign + "\n");
		}

		var gameStateEntity = GameManager.Instance.GetGameStateEntity();
		var globalModifiers = entityManager.GetBuffer<Stats.GlobalModifier>(gameStateEntity);
		foreach (var modifier in globalModifiers)
		{
			sb.Append(String.Format("{0}: {1} ({2}), value: {3}\n", modifier.Id, modifier.Type.ToString(), modifier.EventName, modifier.Value));
		}

		return new LuaString(sb.ToString());
	}
	
	/// <summary>
	/// The name is checked against the Database here. QuestManager then reports the state by name,
	/// and it is returned as the enum's name.
	/// </summary>
	private LuaValue GetEventState(string eventName)
	{
		var db = Database.GetItem<Database.RandomEvent>(eventName);
		if (db.Id == Guid.Empty)
		{
			Debug.LogError("GetEventState: Invalid event name " + eventName);
			return LuaNil.Nil;
		}
		return new LuaString(GameManager.QuestManager.GetRandomEventState(eventName).ToString());
	}

	/// <summary>
	/// Takes an optional tag filter: events whose Database Tags array does not contain the tag are
	/// skipped. Only events whose state is Active are returned, as data tables.
	/// </summary>
	private LuaValue GetActiveEvents(LuaValue[] args)
    {
		string filterTag = null;
		if (args.Length != 0)
        {
			filterTag = ((LuaString)args[0]).Text;
        }
		LuaTable results = new LuaTable();
		var gameTime = GameManager.Singletons.Get<GameTime>();
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var query = entityManager.CreateEntityQuery(
			typeof(ActiveRandomEvent));
		var entities = query.ToEntityArray(Allocator.TempJob);
		var randomEvents = query.ToComponentDataArray<ActiveRandomEvent>(Allocator.TempJob);

		for (int i = 0; i < randomEvents.Length; i++)
		{
            var eventData = Database.GetItem<Database.RandomEvent>(randomEvents[i].Id);
			if (filterTag == null || (eventData.Tags != null && Array.IndexOf(eventData.Tags, filterTag) != -1))
            {
				var state = GetRandomEventState(entities[i], randomEvents[i]);
				if (state == RandomEventState.Active)
				{
					results.AddValue(GetRandomEventData(entities[i], randomEvents[i]));
				}
			}
		}
		entities.Dispose();
		randomEvents.Dispose();
		query.Dispose();
		return results;
	}
	
	/// <summary>
	/// The order of the checks matters. The cooldown tag wins over every time check, then hidden
	/// (before StartTime + HiddenTime), then finished (after FinishTime), and otherwise active.
	/// With StartTime 100, HiddenTime 20 and FinishTime 300, the state is Hidden at 110, Active at
	/// 200 and at exactly 300, and Finished at 301. A negative Cooldown marks the event as
	/// permanently finished.
	/// </summary>
	private RandomEventState GetRandomEventState(Entity eventEntity, ActiveRandomEvent e)
	{
		var state = RandomEventState.None;
		float worldTime = GameManager.Singletons.Get<GameTime>().Time;
		float endHiddenTime = e.FinishTime + e.EndHiddenTime;
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		if (entityManager.HasComponent<ActiveRandomEvent.InCooldown>(eventEntity))
		{
			if (e.Cooldown < 0)
            {
				state = RandomEventState.PermanentlyFinished;
            }
			else
            {
				state = RandomEventState.Cooldown;
			}
		} else if (worldTime < e.StartTime + e.HiddenTime)
        {
			state = RandomEventState.Hidden;
		} else if (e.FinishTime < worldTime)
        {
			state = RandomEventState.Finished;
		} else
        {
			state = RandomEventState.Active;
		}
		return state;
	}

	/// <summary>
	/// Builds the Lua view of a live event. Its times are converted from game time with
	/// GameTimeToWorldSeconds, and its element triggers are listed in buffer order under
	/// "Elements".
	/// </summary>
	public static LuaTable GetRandomEventData(Entity eventEntity, ActiveRandomEvent e)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var db = Database.GetItem<Database.RandomEvent>(e.Id);
		LuaTable table = new LuaTable();
		table.SetNameValue("Name", new LuaString(db.Name));
		table.SetNameValue("Level", new LuaNumber(db.Level));
		table.SetNameValue("StartTime", new LuaNumber(GameTime.GameTimeToWorldSeconds(e.StartTime)));
		table.SetNameValue("Duration", new LuaNumber(GameTime.GameTimeToWorldSeconds(e.Duration)));
		table.SetNameValue("HiddenTime", new LuaNumber(GameTime.GameTimeToWorldSeconds(e.HiddenTime)));
		table.SetNameValue("EndHiddenTime", new LuaNumber(GameTime.GameTimeToWorldSeconds(e.EndHiddenTime)));
		table.SetNameValue("FinishTime", new LuaNumber(GameTime.GameTimeToWorldSeconds(e.FinishTime)));
		table.SetNameValue("Cooldown", new LuaNumber(GameTime.GameTimeToWorldSeconds(e.Cooldown)));
		table.SetNameValue("IsFinished", LuaBoolean.From(e.IsFinished));
		table.SetNameValue("NewspaperLeadKey", new LuaString(e.NewspaperLeadKey.ToString()));
		table.SetNameValue("NewspaperLeftColumnKey", new LuaString(e.NewspaperLeftColumnKey.ToString()));
		table.SetNameValue("NewspaperRightColumnKey", new LuaString(e.NewspaperRightColumnKey.ToString()));
		LuaTable allTriggers = new LuaTable();
		var triggers = entityManager.GetBuffer<ActiveEventElementTrigger>(eventEntity);
		foreach (var trigger in triggers)
		{
			LuaTable triggerTable = new LuaTable();
			triggerTable.SetNameValue("Enabled", LuaBoolean.From(trigger.Enabled));
			triggerTable.SetNameValue("WasTriggered", LuaBoolean.From(trigger.WasTriggered));
			triggerTable.SetNameValue("IsNewspaperRead", LuaBoolean.From(trigger.IsNewspaperRead));
			triggerTable.SetNameValue("TriggerTime", new LuaNumber(GameTime.GameTimeToWorldSeconds(trigger.TriggerTime)));
			triggerTable.SetNameValue("NewspaperLeadKey", new LuaString(trigger.NewspaperLeadKey.ToString()));
			triggerTable.SetNameValue("NewspaperLeftColumnKey", new LuaString(trigger.NewspaperLeftColumnKey.ToString()));
			triggerTable.SetNameValue("NewspaperRightColumnKey", new LuaString(trigger.NewspaperRightColumnKey.ToString()));
			allTriggers.AddValue(triggerTable);
		}
		table.SetNameValue("Elements", allTriggers);
		return table;
	}
}
