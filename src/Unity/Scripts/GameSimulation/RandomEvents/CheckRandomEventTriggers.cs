/*
 * Evaluates the triggers of every active random event on each UI update and fires the element that
 * each trigger points at. A fired element can open a newspaper, queue a start conversation, post a
 * notification, queue a script function and make a quest grantable. The trigger is then marked as
 * fired and the event gets an UpdateTriggers tag. Structural changes go through a command buffer
 * that is played back after the ForEach, and script calls and the conversation start happen only
 * after that. The system also sets event music when an event becomes visible and reverts it on
 * cooldown or finish.
 */
using System;
using System.Collections.Generic;
using Language.Lua;
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

[UpdateInGroup(typeof(UIUpdateGroup))]
[UpdateAfter(typeof(UpdateEventTriggers))]
public partial class CheckRandomEventTriggers : SystemBase
{
  /// <summary>
  /// These fields persist across updates. A start conversation that could not begin stays pending
  /// here, and while it is set no other trigger with a start conversation can fire.
  /// </summary>
  private string _startConversationEvent;
  private string _startConversation;
  private List<DelayedScriptCall> _delayedScripts = new List<DelayedScriptCall>();

  protected override void OnUpdate()
  {
    EntityCommandBuffer ecb = new EntityCommandBuffer(Allocator.Temp);

    GameTime gameTime = GetSingleton<GameTime>();

    Entities.WithName("Check_Event_Triggers").ForEach((Entity eventEntity, ref DynamicBuffer<ActiveEventElementTrigger> triggers, ref ActiveRandomEvent randomEvent) =>
      {
        Database.RandomEvent eventData = Database.GetItem<Database.RandomEvent>(randomEvent.Id);

        // update music state based on cooldown
        if (HasComponent<ActiveRandomEvent.InCooldown>(eventEntity) || randomEvent.IsFinished)
        {
          // Removing OverrideAudioState marks the music as reverted, so SetCurrentTimeOfDay runs
          // once per event rather than on every update.
          if (HasComponent<ActiveRandomEvent.OverrideAudioState>(eventEntity))
          {
            ecb.RemoveComponent<ActiveRandomEvent.OverrideAudioState>(eventEntity);

            AudioManager.SetCurrentTimeOfDay(false);
          }
        }
        // An event becomes visible once game time passes StartTime plus HiddenTime; for example, a
        // start of 100 and a hidden time of 20 make it visible after 120. The tag stops the sub
        // music state from being set again, but an event with neither music field gets no tag and
        // is tested again on every update.
        if (!HasComponent<ActiveRandomEvent.InCooldown>(eventEntity) &&
            !randomEvent.IsFinished && gameTime.Time > (randomEvent.StartTime + randomEvent.HiddenTime) &&
            !HasComponent<ActiveRandomEvent.OverrideAudioState>(eventEntity))
        {
          if (!String.IsNullOrEmpty(eventData.SetMusicStateOnSpawn) || !String.IsNullOrEmpty(eventData.SetMusicStateOnLoad))
          {
            ecb.AddComponent(eventEntity, new ActiveRandomEvent.OverrideAudioState()
            {
              OnSpawnState = eventData.SetMusicStateOnSpawn,
              OnLoadState = eventData.SetMusicStateOnLoad
            });

            AudioManager.SetSubMusicState(eventData.SetMusicStateOnSpawn);
          }
        }

        // add lead reminder
        if (!randomEvent.HasReminder && gameTime.Time > (randomEvent.StartTime + randomEvent.HiddenTime) &&
            !string.IsNullOrEmpty(eventData.NewspaperLeadParagraphKey))
        {
          // HasReminder makes this a one-time step, and the reminder's newspaper keys are copied
          // onto the event component.
          EventReminder reminder = GameManager.QuestManager.AddEventReminder(eventEntity, randomEvent.StartTime);

          randomEvent.NewspaperLeadKey = reminder.newspaperIcon.content.LeadTextKey;
          randomEvent.NewspaperLeftColumnKey = reminder.newspaperIcon.content.LeftColumnKey;
          randomEvent.NewspaperRightColumnKey = reminder.newspaperIcon.content.RightColumnKey;
          randomEvent.HasReminder = true;
        }

        for (int i = 0; i < triggers.Length; i++)
        {
          ActiveEventElementTrigger triggerData = triggers[i];

          bool triggerEvent = false;

          // Only enabled, configured triggers that have not fired yet are considered.
          if (triggerData.Enabled && triggerData.IsConfigured && !triggerData.WasTriggered)
          {
            if (triggerData.TriggerType != RandomEventElement.TriggerType.None)
            {
              if (triggerData.TriggerType == RandomEventElement.TriggerType.Condition)
              {
                // A condition trigger with TriggerTime 0 is tested at once; otherwise its
                // condition is checked only after game time passes TriggerTime.
                if ((triggerData.TriggerTime == 0 || gameTime.Time > triggerData.TriggerTime) &&
                    RandomEventScriptTriggers.CheckTrigger(triggerData.ConditionType, eventData, i))
                {
                  RandomEventElement element = eventData.Elements[triggerData.ElementIndex];

                  // When the element has a delay, a passing condition turns the trigger into a
                  // Timer that falls due a random number of hours later. Hours times 3600 gives
                  // world seconds, which WorldSecondsToTime converts to game time; for example, a
                  // drawn delay of 2 hours is 7200 world seconds. The timer branch then fires the
                  // trigger without checking the condition again.
                  if (element.MaxDelayHours > 0)
                  {
                    triggerData.TriggerTime = gameTime.Time + GameTime.WorldSecondsToTime(Random.Range(element.MinDelayHours, element.MaxDelayHours) * 3600);
                    triggerData.WasTriggered = false;
                    triggerData.TriggerType = RandomEventElement.TriggerType.Timer;
                    triggers[i] = triggerData;
                  }
                  else triggerEvent = true;
                }
              }
              else if (triggerData.TriggerType == RandomEventElement.TriggerType.RandomChance)
              {
                // A TriggerTime of -1 keeps a random-chance trigger from firing; any other value
                // fires once game time passes it.
                if (triggerData.TriggerTime != -1 && gameTime.Time > (triggerData.TriggerTime))
                {
                  triggerEvent = true;
                }
              }
              else if (gameTime.Time > (triggerData.TriggerTime))
              {
                // Timer triggers, and any other type, fire once game time passes TriggerTime.
                triggerEvent = true;
              }

              if (triggerEvent)
              {
                RandomEventElement triggerElement = eventData.Elements[triggerData.ElementIndex];

                // can only run one start conversation at a time
                if (!string.IsNullOrEmpty(triggerElement.StartConversation))
                {
                  // The trigger is delayed while a conversation runs, another start conversation
                  // is pending or the game is paused. The continue skips marking it as fired, so
                  // it is retried as a Timer.
                  if (DialogueManager.IsConversationActive || _startConversation != null || gameTime.IsPaused)
                  {
                    // run this trigger again in 2 seconds
                    triggerData.TriggerType = RandomEventElement.TriggerType.Timer;
                    triggerData.TriggerTime = gameTime.Time + 2;
                    triggers[i] = triggerData;

                    continue;
                  }
                }

                Debug.Log($"Event trigger: {eventData.EventName} / {triggerData.ElementIndex} {triggerData.WasDelayed}");

                if (triggerElement.ShowNewspaper)
                {
                  // An element without a lead key reuses the newspaper content stored on the
                  // event's reminder, which exists only if the event has NewspaperLeadParagraphKey
                  // set.
                  if (string.IsNullOrEmpty(triggerElement.NewspaperLeadParagraphKey))
                  {
                    // find reminder and add newspaper
                    EventReminder reminder = GameManager.QuestManager.GetEventReminder(randomEvent.Id);
                    if (reminder != null)
                    {
                      GameManager.QuestManager.AddNewspaperIcon(reminder.newspaperIcon.content, triggerElement.ForceNewspaperOpen);
                    }
                    else
                    {
                      Debug.LogError($"Event trigger {eventData.EventName} / {triggerData.ElementIndex} needs event reminder for newspaper but doesn't have one");
                    }
                  }
                  else
                  {
                    // trigger overrides element
                    string leadKey = triggerData.NewspaperLeadKey.IsEmpty ? triggerElement.NewspaperLeadParagraphKey : triggerData.NewspaperLeadKey.ToString();
                    string leftColumn = triggerData.NewspaperLeftColumnKey.IsEmpty ? triggerElement.NewspaperLeftColumnKey : triggerData.NewspaperLeftColumnKey.ToString();
                    string rightColumn = triggerData.NewspaperRightColumnKey.IsEmpty ? triggerElement.NewspaperRightColumnKey : triggerData.NewspaperRightColumnKey.ToString();
                    // Each column key on the trigger wins when it is not empty; otherwise the
                    // element's key is used. The content is stamped with the trigger time and
                    // tagged with the event id and element index.
                    NewspaperContent content = new NewspaperContent(triggerData.TriggerTime, leadKey, leftColumn, rightColumn);
                    triggerElement.NewspaperLeadParagraphKey = content.LeadTextKey;
                    triggerElement.NewspaperLeftColumnKey = content.LeftColumnKey;
                    triggerElement.NewspaperRightColumnKey = content.RightColumnKey;
                    content.EventId = randomEvent.Id;
                    content.ElementIndex = triggerData.ElementIndex;
                    GameManager.QuestManager.AddNewspaperIcon(content, triggerElement.ForceNewspaperOpen);
                  }
                }

                if (!string.IsNullOrEmpty(triggerElement.StartConversation))
                {
                  // The conversation is only recorded here and starts after the ForEach.
                  _startConversationEvent = eventData.EventName;
                  _startConversation = triggerElement.StartConversation;

                  // tell GM to display a pending exclamation on WM
                  GameManager.QuestManager.DelayedEvent = new DelayedEventConversation()
                  {
                    Event = eventEntity,
                    EventName = eventData.EventName,
                    TriggerIndex = i,
                    ConversationName = triggerElement.StartConversation
                  };

                  // if finished delay not null we may have queued this previously - clear it
                  if (triggerData.WasDelayed)
                  {
                    GameManager.QuestManager.RemoveQuestReminder(eventData.EventName);
                  }
                }

                if (!string.IsNullOrEmpty(triggerElement.ShowNotificationKey))
                {
                  // The notification is created through the command buffer, so it exists only
                  // after playback.
                  GameEvent.Create(ecb, new NotificationEvent()
                  {
                    TextKey = triggerElement.ShowNotificationKey,
                    CurrentEvent = eventData.EventName
                  }, true);
                }

                if (!string.IsNullOrEmpty(triggerElement.RunScriptFunction))
                {
                  _delayedScripts.Add(new DelayedScriptCall()
                  {
                    eventName = eventData.EventName,
                    functionName = triggerElement.RunScriptFunction
                  });
                }

                if (!string.IsNullOrEmpty(triggerElement.StartQuest))
                {
                  // The event id and name are written onto the quest before it becomes grantable.
                  DialogueLua.SetQuestField(triggerElement.StartQuest, "EventId", eventData.Id.ToString());
                  DialogueLua.SetQuestField(triggerElement.StartQuest, "EventName", eventData.EventName);
                  QuestLog.SetQuestState(triggerElement.StartQuest, QuestState.Grantable);
                }

                // TriggerTime now records when the trigger fired. The copy must be written back
                // because buffer elements are structs.
                triggerData.WasTriggered = true;
                triggerData.TriggerTime = gameTime.Time;
                triggers[i] = triggerData;

                ecb.AddComponent<ActiveRandomEvent.UpdateTriggers>(eventEntity);
              }
            }
          }
        }
      })
      .WithoutBurst()
      .Run();

    // Playback applies the tags and events recorded during iteration, and the Temp buffer is then
    // disposed.
    ecb.Playback(EntityManager);
    ecb.Dispose();

    // The triggered elements' script functions and start conversation run once the events are updated
    foreach (var call in _delayedScripts)
    {
      GameManager.QuestManager.CallEventScript(call.eventName, call.functionName);
    }
    _delayedScripts.Clear();

    // If a conversation is still active, the pending one waits for a later update. CurrentQuest is
    // cleared and CurrentEvent is set before the start so that the conversation runs in the
    // event's context.
    if (_startConversation != null && !DialogueManager.IsConversationActive)
    {
      GameManager.QuestManager.CurrentQuest = null;
      GameManager.QuestManager.CurrentEvent = _startConversationEvent;
      DialogueManager.StartConversation(_startConversation);
      _startConversation = null;
    }
  }

  struct DelayedScriptCall
  {
    public string eventName;
    public string functionName;
  }
}
