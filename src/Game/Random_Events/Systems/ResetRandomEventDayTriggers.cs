using System;
using Unity.Entities;
using Unity.Collections;
using UnityEngine;
using Unity.Burst;
using Unity.Mathematics;
using Unity.Profiling;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(SpawnRandomEvents))]
public partial class ResetRandomEventDayTriggers : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        // GetSingleton in OnUpdate needs exactly one HourTickEvent, so the system runs only on
        // frames that have a tick and after the database is initialized.
        _query = GetEntityQuery(ComponentType.ReadOnly<HourTickEvent>());
        RequireSingletonForUpdate<Database.Initialized>();
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        // Random chance triggers roll again once a day, at midnight
        if (GetSingleton<HourTickEvent>().Time.Hour != 0)
            return;

        // Events in cooldown are left out, so their chance triggers do not reroll.
        var eventQuery = GetEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[]
            {
                ComponentType.ReadWrite<ActiveEventElementTrigger>(),
                ComponentType.ReadOnly<ActiveRandomEvent>()
            },
            None = new ComponentType[]
            {
                ComponentType.ReadOnly<ActiveRandomEvent.InCooldown>()
            }
        });

        var job = new ResetTriggerTimesJob
        {
            gameTime = GetSingleton<GameTime>()
        };

        var events = eventQuery.ToEntityArray(Allocator.Temp);
        foreach (var eventEntity in events)
        {
            var triggers = GetBuffer<ActiveEventElementTrigger>(eventEntity);
            var randomEvent = GetComponent<ActiveRandomEvent>(eventEntity);
            // Execute is called directly on the main thread rather than scheduled, which keeps the
            // UnityEngine.Random calls inside it valid.
            job.Execute(eventEntity, ref triggers, in randomEvent);
        }
        events.Dispose();
    }
}

partial class ResetRandomEventDayTriggers
{
    [WithAll(typeof(ActiveEventElementTrigger))]
    [WithAll(typeof(ActiveRandomEvent))]
    [WithNone(typeof(ActiveRandomEvent.InCooldown))]
    partial struct ResetTriggerTimesJob : IJobEntity
    {
        public GameTime gameTime;

        public void Execute(Entity eventEntity,
            ref DynamicBuffer<ActiveEventElementTrigger> triggers,
            in ActiveRandomEvent randomEvent)
        {
            for (int i = 0; i < triggers.Length; i++)
            {
                var trigger = triggers[i];
                // Only untriggered RandomChance triggers roll. TriggerChance is a percentage, so
                // 25 passes about one midnight in four. A failed roll leaves TriggerTime as it
                // was.
                if (!trigger.WasTriggered &&
                    trigger.TriggerType == RandomEventElement.TriggerType.RandomChance &&
                    UnityEngine.Random.Range(0, 100f) < trigger.TriggerChance)
                {
                    // A non-negative TriggerTimeOfDay is minutes after midnight, so 90 gives 5400
                    // world seconds, which is 01:30. A negative value picks a random moment in the
                    // day.
                    if (trigger.TriggerTimeOfDay >= 0f)
                    {
                        trigger.TriggerTime = gameTime.GetStartOfDay() + GameTime.WorldSecondsToTime(trigger.TriggerTimeOfDay * 60f);
                    }
                    else
                    {
                        float time = gameTime.GetStartOfDay();
                        time += GameTime.WorldSecondsToTime(UnityEngine.Random.Range(0f, 24f * 60f * 60f));
                        trigger.TriggerTime = time;
                    }


                    // The buffer element is a struct copy and must be written back.
                    triggers[i] = trigger;
                }
            }
        }
    }
}
