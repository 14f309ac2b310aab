/*
 * Assigns trigger times to the elements of active random events that carry the UpdateTriggers tag.
 * OnUpdate collects those entities and calls the job's Execute directly on the main thread for
 * each one. Execute removes the tag through a shared command buffer that is played back after the
 * loop. An element is configured only when it is enabled and either stands alone or its required
 * element has already fired. Elements still waiting on another element are left for a later pass,
 * after the tag is added again.
 */
using System;
using System.Linq;
using Unity.Entities;
using Unity.Collections;
using UnityEngine;
using Unity.Burst;
using Unity.Mathematics;
using Unity.Profiling;

[UpdateInGroup(typeof(UIUpdateGroup))]
public partial class UpdateEventTriggers : SystemBase
{
    public EntityQuery activeEventsQuery;
    public EntityQuery activeNotCooldownEventsQuery;


    protected override void OnCreate()
    {
        activeEventsQuery = GetEntityQuery(typeof(ActiveRandomEvent));
        activeNotCooldownEventsQuery = GetEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<ActiveRandomEvent>(),
            },
            None = new ComponentType[]
            {
                ComponentType.ReadOnly<ActiveRandomEvent.InCooldown>()
            }
        });
    }

    protected override void OnUpdate()
    {
        var updateQuery = GetEntityQuery(
            ComponentType.ReadOnly<ActiveRandomEvent.UpdateTriggers>(),
            ComponentType.ReadWrite<ActiveEventElementTrigger>(),
            ComponentType.ReadWrite<ActiveRandomEvent>());
        // When nothing is tagged, no command buffer or array is allocated.
        if (updateQuery.IsEmpty)
            return;

        // Structural changes are deferred into this buffer so that the trigger buffers edited
        // inside the loop stay valid until Playback.
        var ecb = new EntityCommandBuffer(Allocator.Temp);
        var job = new UpdateTimeTriggersJob
        {
            ecb = ecb,
            system = this,
            gameTime = GetSingleton<GameTime>()
        };

        // Configure the triggers of events that were spawned or changed since the last update
        var events = updateQuery.ToEntityArray(Allocator.Temp);
        foreach (var eventEntity in events)
        {
            var triggers = GetBuffer<ActiveEventElementTrigger>(eventEntity);
            var randomEvent = GetComponent<ActiveRandomEvent>(eventEntity);
            // Execute is called as a plain method rather than scheduled, and it writes the trigger
            // buffer in place. The component copy is written back afterwards.
            job.Execute(eventEntity, ref triggers, ref randomEvent);
            SetComponent(eventEntity, randomEvent);
        }
        events.Dispose();

        ecb.Playback(EntityManager);
        ecb.Dispose();
    }

    /// <summary>
    /// Returns an absolute time. A stand-alone element gets the event's StartTime plus a random
    /// delay between MinDelayHours and MaxDelayHours, converted as hours times 3600 world seconds
    /// (2 hours gives 7200 before WorldSecondsToTime). A dependent element adds that delay to the
    /// TriggerTime of the first trigger whose ElementIndex matches RequiredElement. If no trigger
    /// matches, the result is the current gameTime with no delay.
    /// </summary>
    private float InitializeTriggerTime(RandomEventElement element, ActiveRandomEvent randomEvent, DynamicBuffer<ActiveEventElementTrigger> triggers, float gameTime)
    {
        float time = 0f;
        if (!element.RequiresOtherElement)
        {
            time = randomEvent.StartTime + GameTime.WorldSecondsToTime(UnityEngine.Random.Range(element.MinDelayHours, element.MaxDelayHours) * 3600f);
        }
        else
        {
            time = gameTime;
            for (int j = 0; j < triggers.Length; j++)
            {
                if (triggers[j].ElementIndex == element.RequiredElement)
                {
                    time = triggers[j].TriggerTime + GameTime.WorldSecondsToTime(UnityEngine.Random.Range(element.MinDelayHours, element.MaxDelayHours) * 3600f);
                    break;
                }
            }
        }
        return time;
    }
}




partial class UpdateEventTriggers
{
    [WithAll(typeof(ActiveRandomEvent.UpdateTriggers))]
    partial struct UpdateTimeTriggersJob : IJobEntity
    {
        public EntityCommandBuffer ecb;
        public UpdateEventTriggers system;
        public GameTime gameTime;

        public void Execute(Entity eventEntity, ref DynamicBuffer<ActiveEventElementTrigger> triggers, ref ActiveRandomEvent randomEvent)
        {
            var db = Database.GetItem<Database.RandomEvent>(randomEvent.Id);
            Debug.Log($"Update event triggers: {eventEntity} {db.EventName}");
            // The removal is queued rather than immediate, and the event is skipped until
            // something adds the tag again.
            ecb.RemoveComponent<ActiveRandomEvent.UpdateTriggers>(eventEntity);

            // See which elements reached their terminal state
            var terminalElementIds = new NativeList<int>(16, Allocator.Temp);
            for (int i = 0; i < triggers.Length; i++)
            {
                if (triggers[i].WasTriggered)
                {
                    terminalElementIds.Add(i);
                }
            }

            // When as many triggers have fired as the event has elements, there is nothing left to
            // schedule.
            if (terminalElementIds.Length == db.Elements.Length)
            {
                terminalElementIds.Dispose();
                return;
            }

            for (int i = 0; i < triggers.Length; i++)
            {
                var trigger = triggers[i];
                if (trigger.Enabled && !trigger.IsConfigured && !terminalElementIds.Contains(trigger.ElementIndex))
                {
                    var element = db.Elements[trigger.ElementIndex];

                    // A dependent element is held back until its required element has fired. It
                    // stays unconfigured and is revisited on a later pass.
                    if (!element.RequiresOtherElement || terminalElementIds.Contains(element.RequiredElement))
                    {
                        switch (trigger.TriggerType)
                        {
                            case RandomEventElement.TriggerType.AfterHiddenTime:
                                // The trigger time counts from the end of the hidden time, plus
                                // the element's random delay.
                                trigger.TriggerTime = randomEvent.StartTime + randomEvent.HiddenTime + GameTime.WorldSecondsToTime(UnityEngine.Random.Range(element.MinDelayHours, element.MaxDelayHours) * 3600f);
                                break;
                            case RandomEventElement.TriggerType.Timer:
                                trigger.TriggerTime = system.InitializeTriggerTime(element, randomEvent, triggers, gameTime.Time);
                                break;
                            case RandomEventElement.TriggerType.Condition:
                                // A value of -1 marks that no clock time is scheduled, both here
                                // and for RandomChance.
                                trigger.TriggerTime = -1f;
                                break;
                            case RandomEventElement.TriggerType.RandomChance:
                                trigger.TriggerTime = -1f;
                                break;
                            case RandomEventElement.TriggerType.EndOfDuration:
                                // There is no random delay here, so the trigger time falls exactly
                                // where the event's duration runs out.
                                trigger.TriggerTime = randomEvent.StartTime + randomEvent.Duration;
                                break;
                        }
                        trigger.IsConfigured = true;
                        // The buffer element is a struct copy, so it must be stored back. A
                        // trigger type outside these cases keeps its old time but is still marked
                        // configured.
                        triggers[i] = trigger;
                    }
                }
            }
            terminalElementIds.Dispose();
        }
    }
}
