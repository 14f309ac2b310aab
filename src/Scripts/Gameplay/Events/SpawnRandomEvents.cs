/*
 * Creates random-event entities from Database definitions. On every hour tick, it first spawns
 * condition-driven events whose requirements hold. Then, at hour 0 (or every hour under a debug
 * flag), it rolls a configured number of chance checks, each of which may pick one weighted random
 * event. CollectSpawnData builds a snapshot of active ids, per-tag counts and summed weight
 * modifiers; both spawn paths filter candidates against this snapshot and update it as they spawn,
 * so later checks in the same update respect new tag limits and never repeat an event.
 * AddActiveEvent turns a chosen definition into an entity with randomized timings, and the spawn
 * chance carries over between days in the GameState singleton.
 */
using System;
using System.Collections.Generic;
using BovineLabs.Event.Systems;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using static Database;
using Random = UnityEngine.Random;

[UpdateInGroup(typeof(GameSimulationGroup))]
public class SpawnRandomEvents : SystemBase
{
    /// <summary>
    /// Per-update snapshot passed between the spawn methods. The native containers are
    /// TempJob-allocated and released by Dispose; the managed dictionary and list are left alone.
    /// </summary>
    public struct SpawnData : IDisposable
    {
        /// <summary>
        /// Ids of every existing ActiveRandomEvent entity, cooldown ones included, plus ids spawned
        /// during this update; an id in this set is not spawned again.
        /// </summary>
        public NativeHashSet<Guid> activeEventIds;
        /// <summary>
        /// Summed RandomEventModifier weight per event id.
        /// </summary>
        public NativeHashMap<Guid, int> weightModifiers;
        /// <summary>
        /// Per-tag counts of events that count toward group limits: events not in cooldown, plus
        /// cooldown events whose Cooldown is negative.
        /// </summary>
        public Dictionary<string, int> activeEventsPerTag;
        /// <summary>
        /// Scratch list that TrySpawnEvent clears and refills on each call.
        /// </summary>
        public List<RandomEvent> availableEvents;
        
        public void Dispose()
        {
            activeEventIds.Dispose();
            weightModifiers.Dispose();
        }
    }

    private EntityQuery _eventQuery;
    private EntityQuery _query;
    
    protected override void OnCreate()
    {
        _eventQuery = GetEntityQuery(new EntityQueryDesc
        {
            All = new []
            {
                ComponentType.ReadOnly<ActiveRandomEvent>(),
            }
        });
        
        _query = GetEntityQuery(ComponentType.ReadOnly<HourTickEvent>());

        // Updates wait until the database is initialized and an HourTickEvent entity exists.
        RequireSingletonForUpdate<Database.Initialized>();
        
        RequireForUpdate(_query);
    }
    
    protected override void OnUpdate()
    {
        var hourTickEvent = _SingletonEntityQuery_HourTickEvent_121.GetSingleton<HourTickEvent>();
        var gameTime = _SingletonEntityQuery_GameTime_122.GetSingleton<GameTime>();
        var totalFame = GetTotalFame();

        // The snapshot holds TempJob containers and must be disposed on both exit paths, the early
        // return and the end of the method.
        SpawnData data = default;
        CollectSpawnData(ref data);

        // Condition spawns are checked on every hour tick, before the daily gate below.
        CheckConditionSpawns(ref data, gameTime.Time, totalFame);
        
        // Random rolls happen only when the tick's hour is 0, once per game day, unless the debug
        // flag allows them every hour.
        if (!GameManager.Config.quests.debugSpawnEventsHourly && hourTickEvent.Time.Hour != 0)
        {
            data.Dispose();
            return;
        }

        var gameState = _SingletonEntityQuery_GameState_123.GetSingleton<GameState>();
        
        Debug.Log("Check random events");
        
        // Percent chance persisted in GameState. Example with chance 20, increase 10 and three
        // checks: a miss raises it to 30, a spawn halves it to 15, and a miss raises it to 25;
        // because one spawn happened, it is then reset to the base value.
        var chance = gameState.RandomEventSpawnChance;
        var numSpawned = 0;
        for (var i = 0; i < GameManager.Config.quests.numRandomEventChecks; i++)
        {
            Debug.Log($" check {i}: chance {chance}");
            var spawnedCurrentEvent = false;
            
            if (Random.Range(0f, 100f) < chance)
            {
                var spawnedEvent = TrySpawnEvent(data, gameTime.Time, totalFame);
                
                // Guid.Empty means no definition passed the filters; this counts as a miss and
                // raises the chance.
                if (spawnedEvent != Guid.Empty)
                {
                    spawnedCurrentEvent = true;
                    numSpawned++;
                    chance *= 0.5f;
                    
                    Debug.Log($"  -> spawned, chance {chance} {gameTime.Time}");
                    
                    var eventData = Database.GetItem<RandomEvent>(spawnedEvent);
                    // Spawned with startImmediately false, so the start is delayed by up to a day
                    // unless the debug flag is set.
                    AddActiveEvent(eventData, false);
                }
            }

            if (!spawnedCurrentEvent)
            {
                chance += GameManager.Config.quests.randomEventSpawnChanceIncrease;
                
                if (chance > 100f)
                    chance = 100f;
                
                Debug.Log($"  -> no spawn, chance {chance}");
            }
        }

        // Any spawn this round resets the chance to the base value; otherwise the raised chance
        // carries over to the next day.
        if (numSpawned > 0)
        {
            chance = GameManager.Config.quests.baseRandomEventSpawnChance;
        }

        gameState.RandomEventSpawnChance = chance;
        // Written back through the read-write GameState query; the read-only one is used only for
        // reads.
        _SingletonEntityQuery_GameState_124.SetSingleton(gameState);
        data.Dispose();
    }

    /// <summary>
    /// Spawns every condition-driven definition that is not already active and passes all filters,
    /// starting each immediately. The snapshot is updated before the next definition is checked, so
    /// later ones see the new tag counts and ids.
    /// </summary>
    public void CheckConditionSpawns(ref SpawnData data, float gameTime, float totalFame)
    {
        var gameState = _SingletonEntityQuery_GameState_123.GetSingleton<GameState>();

        var allowedEvents = GameManager.Config.scenario.allowedEvents;
        
        var eventDefs = Database.GetItems<RandomEvent>();
        
        foreach (var randomEvent in eventDefs)
        {
            if (!randomEvent.SpawnsOnConditions || data.activeEventIds.Contains(randomEvent.Id))
                continue;

            // Under scenarios other than All and NoDisasters, only definitions flagged
            // IgnoreScenarioLimits pass; under NoDisasters that flag does not exempt a
            // disaster-tagged definition.
            if (allowedEvents != ScenarioConfig.AllowedEvents.All &&
                allowedEvents != ScenarioConfig.AllowedEvents.NoDisasters && !randomEvent.IgnoreScenarioLimits)
                continue;

            if (allowedEvents == ScenarioConfig.AllowedEvents.NoDisasters &&
                Array.IndexOf(randomEvent.Tags, "disaster") != -1)
                continue;
            
            if (gameTime < randomEvent.RequiredGameTime)
                continue;
            
            if (!CheckMaxAndRequiredTags(data, randomEvent))
                continue;

            if (totalFame < randomEvent.RequiredGlobalFame)
                continue;

            if (!gameState.HasEnoughCredits(randomEvent.RequiredMoney))
                continue;

            var conditionState = true;
            
            // A definition with no condition type passes this step unchecked.
            if (randomEvent.ConditionType != EventTriggerType.None)
            {
                conditionState =
                    RandomEventScriptTriggers.CheckTrigger(randomEvent.ConditionType, randomEvent, -1);
            }
            
            if (!conditionState)
                continue;
            
            Debug.Log("spawned trigger event: " + randomEvent.EventName);
            
            data.activeEventIds.Add(randomEvent.Id);

            foreach (var tag in randomEvent.Tags)
            {
                data.activeEventsPerTag.TryGetValue(tag, out var num);
                data.activeEventsPerTag[tag] = num + 1;

                Debug.Log($"    update tag: {tag} {num + 1}");
            }
            
            AddActiveEvent(randomEvent, true);
        }
    }

    /// <summary>
    /// Builds the snapshot from live entities; everything allocated here with TempJob is freed
    /// either locally or by SpawnData.Dispose.
    /// </summary>
    public void CollectSpawnData(ref SpawnData data)
    {
        data.activeEventIds = new NativeHashSet<Guid>(16, Allocator.TempJob);
        
        var entities = _eventQuery.ToEntityArray(Allocator.TempJob);
        var eventData = _eventQuery.ToComponentDataArray<ActiveRandomEvent>(Allocator.TempJob);

        data.activeEventsPerTag = new Dictionary<string, int>();

        data.availableEvents = new List<RandomEvent>();
        
        for (var i = 0; i < eventData.Length; i++)
        {
            var entry = eventData[i];
            
            // Every existing event id is recorded, cooldown ones included, so an event cannot
            // spawn again until FinishRandomEvents destroys its entity.
            data.activeEventIds.Add(entry.Id);

            // Events in cooldown with a non-negative Cooldown no longer count toward tag limits;
            // negative-cooldown events, which are never destroyed, still do.
            if (HasComponent<ActiveRandomEvent.InCooldown>(entities[i]) && entry.Cooldown >= 0)
                continue;

            var itemData = Database.GetItem<RandomEvent>(entry.Id);
            
            foreach (var tag in itemData.Tags)
            {
                data.activeEventsPerTag.TryGetValue(tag, out var num);
                num++;
                data.activeEventsPerTag[tag] = num;
                
            }

            // Logs the running tag totals after each entity.
            foreach (var item in data.activeEventsPerTag)
            {
                Debug.Log(" " + item.Key + ": " + item.Value);
            }
        }

        entities.Dispose();
        eventData.Dispose();

        data.weightModifiers = new NativeHashMap<Guid, int>(16, Allocator.TempJob);

        var weightModifierEntity =
            _SingletonEntityQuery_GameState_123.GetSingletonEntity();

        // Modifiers live in a buffer on the GameState entity, and several entries for one id add
        // up. Example: entries of +5 and -2 for one event give 3.
        var modifiers = GetBuffer<RandomEventModifier>(weightModifierEntity);
        
        foreach (var mod in modifiers)
        {
            data.weightModifiers.TryGetValue(mod.EventId, out var numMod);
            numMod += mod.Weight;
            data.weightModifiers[mod.EventId] = numMod;
        }
    }
    
    /// <summary>
    /// Creates the runtime entity for a definition. Each timing value is drawn uniformly between
    /// the definition's min and max in world seconds, then converted with
    /// GameTime.WorldSecondsToTime.
    /// </summary>
    public void AddActiveEvent(RandomEvent eventData, bool startImmediately)
    {
        var eventEntity = EntityManager.CreateEntity();

        var randomEvent = new ActiveRandomEvent
        {
            Id = eventData.Id,
            LastHandledElementOrder = -1,
            NewspaperLeadKey = eventData.NewspaperLeadParagraphKey,
            NewspaperLeftColumnKey = eventData.NewspaperLeftColumnKey,
            NewspaperRightColumnKey = eventData.NewspaperRightColumnKey
        };
        
        var gameTime = _SingletonEntityQuery_GameTime_122.GetSingleton<GameTime>();
        
        randomEvent.StartTime = gameTime.Time;

        // Delayed spawns start at a random moment within the next 24 world hours; immediate and
        // debug spawns start now.
        if (!(GameManager.Config.quests.debugStartEventWhenSpawned || startImmediately))
            randomEvent.StartTime += GameTime.WorldSecondsToTime(Random.Range(0f, 24f * 3600f));
        
        randomEvent.Duration = GameTime.WorldSecondsToTime(Random.Range(
            eventData.MinDuration, eventData.MaxDuration));
        
        randomEvent.HiddenTime = GameTime.WorldSecondsToTime(Random.Range(
            eventData.MinHiddenTime, eventData.MaxHiddenTime));
        
        randomEvent.EndHiddenTime = GameTime.WorldSecondsToTime(Random.Range(
            eventData.MinEndHiddenTime, eventData.MaxEndHiddenTime));
        
        randomEvent.Cooldown = GameTime.WorldSecondsToTime(Random.Range(
            eventData.MinCooldown, eventData.MaxCooldown));
        
        // FinishRandomEvents compares against FinishTime; cooldown and expiry are measured from
        // FinishTime plus EndHiddenTime.
        randomEvent.FinishTime = randomEvent.StartTime + randomEvent.Duration;

        EntityManager.AddComponentData(eventEntity, new DebugName
        {
            Value = "Random Event: " + eventData.EventName
        });
        
        EntityManager.AddComponentData<ActiveRandomEvent>(eventEntity, randomEvent);

        // One trigger per definition element, indexed by position in Elements, enabled but not yet
        // configured.
        var activeElementTriggers = EntityManager.AddBuffer<ActiveEventElementTrigger>(eventEntity);

        for (var i = 0; i < eventData.Elements.Length; i++)
        {
            var elem = eventData.Elements[i];
            
            activeElementTriggers.Add(new ActiveEventElementTrigger
            {
                ElementIndex = i,
                Enabled = true,
                IsConfigured = false,
                TriggerType = elem.Trigger,
                TriggerChance = elem.TriggerChance,
                TriggerTimeOfDay = elem.TriggerTimeOfDay,
                ConditionType = elem.ConditionType
            });
        }
        
        EntityManager.AddComponent<ActiveRandomEvent.UpdateTriggers>(eventEntity);
    }

    /// <summary>
    /// Filters the definitions that are not condition-driven into availableEvents, sums their
    /// effective weights and picks one with probability proportional to weight; returns Guid.Empty
    /// if none qualify.
    /// </summary>
    private Guid TrySpawnEvent(SpawnData data, float gameTime, float totalFame)
    {
        var events = Database.GetItems<RandomEvent>();
        
        Debug.Log("numEvents: " + events.Count);

        var gameState = _SingletonEntityQuery_GameState_123.GetSingleton<GameState>();
        var weightModifierData = GetBuffer<RandomEventModifier>(
            _SingletonEntityQuery_GameState_123.GetSingletonEntity());
        
        var allowedEvents = GameManager.Config.scenario.allowedEvents;

        var totalWeight = 0;
        data.availableEvents.Clear();
        
        foreach (var randomEvent in events)
        {
            // A zero base weight excludes a definition even if modifiers would raise it;
            // condition-driven definitions are left to CheckConditionSpawns.
            if (randomEvent.Weight == 0 || randomEvent.SpawnsOnConditions)
                continue;

            if (allowedEvents != ScenarioConfig.AllowedEvents.All &&
                allowedEvents != ScenarioConfig.AllowedEvents.NoDisasters && !randomEvent.IgnoreScenarioLimits)
                continue;

            if (allowedEvents == ScenarioConfig.AllowedEvents.NoDisasters &&
                Array.IndexOf(randomEvent.Tags, "disaster") != -1)
                continue;
            
            if (data.activeEventIds.Contains(randomEvent.Id))
                continue;
            
            // Unlike condition spawns, the trigger is checked here only when RequiresConditions is
            // set.
            if (randomEvent.RequiresConditions)
            {
                if (!RandomEventScriptTriggers.CheckTrigger(randomEvent.ConditionType, randomEvent, -1))
                    continue;
            }

            if (gameTime < randomEvent.RequiredGameTime)
                continue;
            
            if (!CheckMaxAndRequiredTags(data, randomEvent))
                continue;

            if (totalFame < randomEvent.RequiredGlobalFame)
                continue;

            if (!gameState.HasEnoughCredits(randomEvent.RequiredMoney))
                continue;

            var numWeight = randomEvent.Weight;
            if (data.weightModifiers.ContainsKey(randomEvent.Id))
            {
                numWeight += data.weightModifiers[randomEvent.Id];
            }
            
            // Effective weight is the base plus any summed modifier; a definition whose effective
            // weight is zero or below is dropped.
            if (numWeight <= 0)
                continue;

            data.availableEvents.Add(randomEvent);
            totalWeight += numWeight;
        }

        if (data.availableEvents.Count == 0)
            return Guid.Empty;
        
        // Integer Random.Range excludes the upper bound, so r runs from 1 to totalWeight. Example:
        // A with weight 3 and B with weight 5 and modifier -1 (effective 4) give a total of 7; r =
        // 3 leaves 0 after A and picks A, while r = 5 leaves 2 after A and -2 after B and picks B.
        var r = Random.Range(0, totalWeight) + 1;

        var eventIndex = -1;
        do
        {
            eventIndex++;
            
            // Subtracts the same effective weight that went into the total, so the walk ends on
            // the entry whose range holds r.
            r -= data.availableEvents[eventIndex].Weight;
            
            if (data.weightModifiers.ContainsKey(data.availableEvents[eventIndex].Id))
            {
                r -= data.weightModifiers[data.availableEvents[eventIndex].Id];
            }
        } while (r > 0);

        if (eventIndex < 0 || eventIndex >= data.availableEvents.Count)
            return Guid.Empty;

        var spawnedEvent = data.availableEvents[eventIndex];
        
        Debug.Log($"  -> spawned: {spawnedEvent.Name} {spawnedEvent.Id}");
            
        // Recorded so that later checks in this update cannot pick the event again.
        data.activeEventIds.Add(spawnedEvent.Id);
        // Spawning consumes the event's modifiers, both in the snapshot and in the persistent
        // buffer on GameState.
        data.weightModifiers.Remove(spawnedEvent.Id);

        if (weightModifierData.Length > 0)
        {
            // Iterates backward so that RemoveAt does not shift entries that have not yet been
            // checked.
            for (var i = weightModifierData.Length - 1; i >= 0; i--)
            {
                if (weightModifierData[i].EventId == spawnedEvent.Id)
                    weightModifierData.RemoveAt(i);
            }
        }

        // Counts the new event's tags so later checks in this update see the raised totals.
        foreach (var tag in spawnedEvent.Tags)
        {
            data.activeEventsPerTag.TryGetValue(tag, out var num);
            data.activeEventsPerTag[tag] = num + 1;
            
            Debug.Log($"    update tag: {tag} {num + 1}");
        }
        
        return spawnedEvent.Id;
    }

    /// <summary>
    /// Rejects a definition if any of its tags with a configured group maximum is already at that
    /// maximum (a maximum of 2 with 2 counted events rejects), or if any required tag has no
    /// counted event.
    /// </summary>
    public bool CheckMaxAndRequiredTags(SpawnData data, RandomEvent eventData)
    {
        foreach (var tag in eventData.Tags)
        {
            if (!GameManager.Config.randomEventGroups.ContainsKey(tag))
                continue;
            
            data.activeEventsPerTag.TryGetValue(tag, out var num);
            if (num >= GameManager.Config.randomEventGroups[tag])
                return false;
        }

        if (eventData.RequiredActiveTags.Length != 0)
        {
            foreach (var requiredTag in eventData.RequiredActiveTags)
            {
                // Only key presence is checked; keys are only ever stored with counts of 1 or
                // more, so a present key means at least one counted event.
                if (!data.activeEventsPerTag.ContainsKey(requiredTag))
                    return false;
            }
        }
        
        return true;
    }

    /// <summary>
    /// Averages fame over the buffer entries whose category is in TrackedPotionCategories and
    /// ignores the rest. Example: tracked fames of 40 and 60 give 50.
    /// </summary>
    public float GetTotalFame()
    {
        var gameStateEntity = _SingletonEntityQuery_GameState_123.GetSingletonEntity();
        var fameBuffer = GetBuffer<PotionCategoryFame>(gameStateEntity);

        var totalFame = 0f;
        var totalCategories = 0;
        foreach (var fameElement in fameBuffer)
        {
            if (Array.IndexOf(GameConfiguration.TrackedPotionCategories, fameElement.Category) == -1)
                continue;
            
            totalFame += fameElement.Fame;
            totalCategories++;
        }

        totalFame /= totalCategories;

        return totalFame;
    }

    [ReadOnly]
    private EntityQuery _SingletonEntityQuery_HourTickEvent_121;

    [ReadOnly]
    private EntityQuery _SingletonEntityQuery_GameTime_122;

    [ReadOnly]
    private EntityQuery _SingletonEntityQuery_GameState_123;

    /// <summary>
    /// Read-write GameState query, used only by SetSingleton at the end of OnUpdate.
    /// </summary>
    private EntityQuery _SingletonEntityQuery_GameState_124;

    /// <summary>
    /// Builds the singleton queries that OnUpdate and its helpers read from; the GameState ones
    /// also locate the entity that holds the modifier and fame buffers.
    /// </summary>
    protected override void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();
        _SingletonEntityQuery_HourTickEvent_121 = GetEntityQuery(new EntityQueryDesc {All = new ComponentType[]{ComponentType.ReadOnly<HourTickEvent>()}});
        _SingletonEntityQuery_GameTime_122 = GetEntityQuery(new EntityQueryDesc {All = new ComponentType[]{ComponentType.ReadOnly<GameTime>()}});
        _SingletonEntityQuery_GameState_123 = GetEntityQuery(new EntityQueryDesc {All = new ComponentType[]{ComponentType.ReadOnly<GameState>()}});
        _SingletonEntityQuery_GameState_124 = GetEntityQuery(new EntityQueryDesc {All = new ComponentType[]{ComponentType.ReadWrite<GameState>()}});
    }
}
