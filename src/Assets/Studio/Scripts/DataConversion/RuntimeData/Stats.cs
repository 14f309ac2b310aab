using BovineLabs.Event.Systems;
using static Ledger;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Properties;
using UnityEngine;

/// <summary>
/// Static helpers that sum stat modifiers from room contents, NPC buffers and the GlobalModifier
/// buffer on the GameState entity. Every sum starts at 0, so an empty buffer or no match gives 0.
/// </summary>
public class Stats
{
    // Static helper methods

    // This function will include stats from rooms you've already put down
    public static float GetModifier(DynamicBuffer<RoomContent.StatModifier> stats, StatType statType)
    {
        float result = 0f;

        foreach (var stat in stats)
        {
            if (stat.Stat == statType)
            {
                result += stat.Value;
            }
        }

        return result;
    }

    // This function should always be used to get the stats of rooms
    // This function will not include stats from rooms that are planned, under construction or removed
    public static float GetModifier(RecalculateRoomStats.LookupData data, in DynamicBuffer<RoomContentEntry> contents, StatType statType)
    {
        float result = 0f;
        // Holds the prefab ids already counted, so a non-stackable stat is added for the first
        // instance of a prefab only. It is a Temp allocation and is disposed before returning.
        var alreadyIncluded = new NativeHashSet<Guid>(32, Allocator.Temp);

        foreach (var contentEntity in contents.AsNativeArray())
        {
            var content = contentEntity.Value;

            // Some entities don't have stats, they are the children entities that represent positions you can place rooms, those entities do have the roomcontent but no stats
            if (data.statsFromEntity.HasComponent(content) && !data.plannedForConstructionFromEntity.HasComponent(content) && !data.underConstructionFromEntity.HasComponent(content) && !data.removedFromEntity.HasComponent(content))
            {
                var prefab = data.prefabFromEntity[content];
                var stats = data.statsFromEntity[content];

                foreach (var stat in stats)
                {
                    // Adjacent-only stats need a neighbour to test against, which this overload
                    // has none of, so they never count here.
                    if (stat.OnlyAdjacent)
                        continue;
                    if (stat.Stat == statType)
                    {
                        // Some stats are not stackable (such as many recipe bonuses)
                        // To check if a bonus is stackable, check for if this entity is already included
                        // that generally, though not always, works to check for if the bonus is stackable or not
                        if (stat.IsStackable || !alreadyIncluded.Contains(prefab.Id))
                        {
                            result += stat.Value;
                        }
                    }
                }
                // The id is added after the stat loop, so every matching entry on the first
                // instance of a prefab counts. Example: two identical rooms with a non-stackable
                // +5 give 5, and with a stackable +5 they give 10.
                alreadyIncluded.Add(prefab.Id);
            }
        }

        alreadyIncluded.Dispose();

        return result;
    }

    public static float GetModifierWithFilter(RecalculateRoomStats.LookupData data, in DynamicBuffer<RoomContentEntry> contents, StatType statType, Entity adjacentTo, bool checkPrefab, Guid prefabFilter)
    {
        float result = 0f;

        // Get bounds of what entity this stat is being queried about
        Bounds adjacentToBounds = default;
        // With Entity.Null, isAdjacent stays false, so OnlyAdjacent stats are excluded.
        if (adjacentTo != Entity.Null)
            adjacentToBounds = data.roomContentFromEntity[adjacentTo].WorldBounds;

        var alreadyIncluded = new NativeHashSet<Guid>(32, Allocator.Temp);

        foreach (var contentEntity in contents.AsNativeArray())
        {
            var content = contentEntity.Value;

            // Some entities don't have stats, they are the children entities that represent positions you can place rooms, those entities do have the roomcontent but no stats
            if (data.statsFromEntity.HasComponent(content) && !data.plannedForConstructionFromEntity.HasComponent(content) && !data.underConstructionFromEntity.HasComponent(content) && !data.removedFromEntity.HasComponent(content))
            {
                bool isAdjacent = false;

                if (adjacentTo != Entity.Null)
                {
                    var bounds = data.roomContentFromEntity[content].WorldBounds;
                    // Adjacency here means the x edges touch exactly, tested with float equality.
                    // The y extents are not compared.
                    if (bounds.max.x == adjacentToBounds.min.x || bounds.min.x == adjacentToBounds.max.x)
                    {
                        isAdjacent = true;
                    }
                }

                var stats = data.statsFromEntity[content];
                var prefab = data.prefabFromEntity[content];

                foreach (var stat in stats)
                {
                    if (stat.Stat == statType)
                    {
                        // Some stats are not stackable (such as many recipe bonuses)
                        // To check if a bonus is stackable, check for if this entity is already included
                        // that generally, though not always, works to check for if the bonus is stackable or not
                        if (stat.IsStackable || !alreadyIncluded.Contains(prefab.Id))
                        {
                            if (!stat.OnlyAdjacent || isAdjacent)
                            {
                                // When checkPrefab is false, PrefabFilter is ignored.
                                if (!checkPrefab || stat.PrefabFilter == prefabFilter)
                                {
                                    result += stat.Value;
                                }
                            }
                        }
                    }
                }

                alreadyIncluded.Add(prefab.Id);
            }
        }

        alreadyIncluded.Dispose();

        return result;
    }

    /// <summary>
    /// Sums every entry regardless of EndTime or decay. Removal and decay happen in
    /// ExpireNPCModifiers.
    /// </summary>
    public static float GetNPCModifier(in DynamicBuffer<NPCStatModifier> modifierBuf, StatType type)
    {
        var result = 0f;

        foreach (var stat in modifierBuf)
        {
            if (stat.Type == type)
            {
                result += stat.Value;
            }
        }
        return result;
    }

    public static float GetGlobalContentModifier(StatType type, Guid baseRecipeId, PotionCategory category)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var data = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RecalculateRoomStats>();

        // Temp array, valid only within this call.
        var entities = data.globalContentStatModifierQuery.ToEntityArray(Allocator.Temp);

        float result = 0f;

        foreach (var entity in entities)
        {
            var modifiers = entityManager.GetBuffer<RoomContent.GlobalStatModifier>(entity);

            foreach (var mod in modifiers)
            {
                if (mod.Stat != type)
                    continue;

                // An empty BaseRecipeId and PotionCategory.None act as wildcards that match any
                // recipe or category.
                if (mod.BaseRecipeId != Guid.Empty && mod.BaseRecipeId != baseRecipeId)
                    continue;

                if (mod.Category != PotionCategory.None && mod.Category != category)
                    continue;

                result += mod.Value;
            }
        }

        return result;
    }

    public static float GetGlobalModifier(GlobalModifierType type)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var gameStateEntity = GameManager.Instance.GetGameStateEntity();
        var modifiers = entityManager.GetBuffer<GlobalModifier>(gameStateEntity);
        float result = 0f;

        foreach (var mod in modifiers)
        {
            if (mod.Type != type)
                continue;
            result += mod.Value;
        }

        return result;
    }

    public static float GetGlobalModifier(GlobalModifierType type, Guid targetId)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var gameStateEntity = GameManager.Instance.GetGameStateEntity();
        var modifiers = entityManager.GetBuffer<GlobalModifier>(gameStateEntity);
        float result = 0f;

        foreach (var mod in modifiers)
        {
            if (mod.Type != type)
                continue;
            // An empty TargetId applies the modifier to every target.
            if (mod.TargetId != Guid.Empty && mod.TargetId != targetId)
                continue;
            result += mod.Value;
        }

        return result;
    }

    /// <summary>
    /// Gets a global modifier pertaining to a specific potion, or generally to manufacturing potions.
    /// Modifiers targeting specific recipes, categories, price ranges, etc.
    /// are only included if the recipe matches the given parameters (recipe, category, price range)
    /// </summary>
    public static float GetGlobalModifier(GlobalModifierType type, Guid baseRecipeId, PotionCategory category, PriceSegment priceRange)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var gameStateEntity = GameManager.Instance.GetGameStateEntity();
        var modifiers = entityManager.GetBuffer<GlobalModifier>(gameStateEntity);
        float result = 0f;

        foreach (var mod in modifiers)
        {
            if (mod.Type != type)
                continue;

            if (mod.BaseRecipeId != Guid.Empty && mod.BaseRecipeId != baseRecipeId)
                continue;

            if (mod.Category != PotionCategory.None && mod.Category != category)
                continue;

            // Each filter is a wildcard when unset. A modifier counts only if every filter that is
            // set matches.
            if (mod.PriceRange != PriceSegment.None && mod.PriceRange != priceRange)
                continue;

            result += mod.Value;
        }

        return result;
    }

    public static void RemoveGlobalModifiers(GlobalModifierType type)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var gameStateEntity = GameManager.Instance.GetGameStateEntity();
        var modifiers = entityManager.GetBuffer<GlobalModifier>(gameStateEntity);

        // Iterating backwards keeps RemoveAt from shifting elements that have not been visited
        // yet.
        for (int i = modifiers.Length - 1; i >= 0; i--)
        {
            if (modifiers[i].Type == type)
            {
                modifiers.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Same rules as the overloads above, for callers that already hold the buffer.
    /// </summary>
    public static float GetGlobalModifier(in DynamicBuffer<GlobalModifier> modifierBuf, GlobalModifierType type)
    {
        var result = 0f;

        foreach (var stat in modifierBuf)
        {
            if (stat.Type == type)
            {
                result += stat.Value;
            }
        }
        return result;
    }

    public static float GetGlobalModifier(in DynamicBuffer<GlobalModifier> modifierBuf, GlobalModifierType type, Guid targetId)
    {
        var result = 0f;

        foreach (var stat in modifierBuf)
        {
            if (stat.Type != type)
                continue;
            if (stat.TargetId != Guid.Empty && stat.TargetId != targetId)
                continue;
            result += stat.Value;
        }
        return result;
    }

    /// <summary>
    /// GlobalModifier is a struct, so the list holds copies and editing them leaves the buffer
    /// unchanged.
    /// </summary>
    public static List<GlobalModifier> GetGlobalModifiers(GlobalModifierType type)
    {
        var results = new List<GlobalModifier>();

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var gameStateEntity = GameManager.Instance.GetGameStateEntity();
        var modifiers = entityManager.GetBuffer<GlobalModifier>(gameStateEntity);

        foreach (var mod in modifiers)
        {
            if (mod.Type == type)
                results.Add(mod);
        }

        return results;
    }

    // Other helpful functions:

    public static List<Guid> GetPotionsInSalesOrder()
    {
        var reader = new LedgerReader();

        // Covers the last 365 days of the ledger.
        reader.ReadDays(365);

        var rankings = new Dictionary<Guid, int>();

        foreach (var summary in reader.GetDetails(TransactionType.Sales))
        {
            // TryGetValue leaves val at 0 for an id not seen before.
            rankings.TryGetValue(summary.DatabaseId, out var val);
            val += summary.Amount;
            rankings[summary.DatabaseId] = val;
        }

        // Ascending by summed Amount, so the smallest total comes first. OrderBy is stable, so
        // ties keep dictionary enumeration order.
        return rankings.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();
    }

    public struct GlobalModifier : IBufferElementData
    {
        // An id, used to end or modify this modifier
        public Int32 Id;

        // The type of stat this modifier is gonna modify
        public GlobalModifierType Type;

        public float Value;

        // This exists to avoid having to render all variants of an event globally
        [DontCreateProperty]
        public FixedString128 EventName;
        [DontCreateProperty]
        public FixedString128 SourceName;

        public WorkerTrait SourceTrait;

        // The following are optional and are generally only used to tweak numbers about recipes
        // For example, a price multiplier for a certain potion category or something
        public Guid TargetId;
        public Guid BaseRecipeId;
        public PotionCategory Category;
        public PriceSegment PriceRange;

        /// <summary>
        /// Type-specific text is used only when Value is nonzero. Zero values and other types fall
        /// through to the trait, then the source name, and give null if neither is set.
        /// </summary>
        public string GetDescription()
        {
            if (Type == GlobalModifierType.RecipePotency)
            {
                if (Value > 0)
                {
                    return Localize.GetText("EventSummary/StrongerRecipes", Value);
                }
                else if (Value < 0)
                {
                    return Localize.GetText("EventSummary/WeakerRecipes", Value);
                }
            }
            else if (Type == GlobalModifierType.WorkerHireAvailability)
            {
                if (Value > 0)
                {
                    return Localize.GetText("EventSummary/MoreWorkers");
                }
                else if (Value < 0)
                {
                    return Localize.GetText("EventSummary/LessWorkers");
                }
            }
            else if (Type == GlobalModifierType.WorkerMood)
            {
                if (Value > 0)
                {
                    return Localize.GetText("EventSummary/HighMorale", Value);
                }
                else if (Value < 0)
                {
                    return Localize.GetText("EventSummary/LowMorale", Value);
                }
            }

            if (SourceTrait != WorkerTrait.None)
            {
                // Key format is "Trait/<trait name>/Name".
                return Localize.GetText("Trait/" + SourceTrait.ToString() + "/Name");
            }

            if (!SourceName.IsEmpty)
            {
                var key = SourceName.ToString();
                // A source name with no localization entry is returned as is.
                if (Localize.ContainsKey(key))
                {
                    return Localize.GetText(key);
                }
                else
                {
                    return key;
                }
            }

            return null;
        }

        /// <summary>
        /// Priority is EventName, then the trait key, then SourceName, and null if none is set.
        /// </summary>
        public string GetSourceKey()
        {
            if (!EventName.IsEmpty)
            {
                return EventName.ToString();
            }

            if (SourceTrait != WorkerTrait.None)
            {
                return "Trait/" + SourceTrait.ToString() + "/Name";
            }

            if (!SourceName.IsEmpty)
            {
                return SourceName.ToString();
            }

            return null;
        }
    }

    public struct NPCStatModifier : IBufferElementData
    {
        public StatType Type;
        public float Value;

        // If > 0 this stat automatically expires after this game time
        public float EndTime;

        // If > 0 this stat decays towards zero as a function of time passed
        public float DecayPerHour;

        public FixedString128 SourceName;

        public string GetDescription()
        {
            if (!SourceName.IsEmpty)
            {
                var key = SourceName.ToString();
                if (Localize.ContainsKey(key))
                {
                    return Localize.GetText(key);
                }
                else
                {
                    return key;
                }
            }

            return null;
        }
    }


    [UpdateInGroup(typeof(GameSimulationGroup))]
    [UpdateAfter(typeof(NPCSystemGroup))]
    public class ExpireNPCModifiers : SystemBase
    {
        protected override void OnUpdate()
        {
            var time = GetSingleton<GameTime>().Time;
            var delta = GetSingleton<GameTime>().DeltaTime;
            var secondsPerHour = GameManager.Config.time.secondsPerGameHour;

            // Schedule runs this as a single-threaded job, and time, delta and secondsPerHour are
            // captured by value.
            Entities.WithAll<NPC.State>().ForEach((ref DynamicBuffer<NPCStatModifier> modifierBuf) =>
            {
                // Backwards so RemoveAt does not skip the next element.
                for (int i = modifierBuf.Length - 1; i >= 0; i--)
                {
                    var modifier = modifierBuf[i];
                    // An EndTime of 0 or less means no expiry. Otherwise the modifier is removed
                    // once game time passes EndTime.
                    if (modifier.EndTime > 0 && modifier.EndTime < time)
                    {
                        modifierBuf.RemoveAt(i);
                    }
                    else if (modifier.DecayPerHour > 0f)
                    {
                        // Example: DecayPerHour 2, 60 seconds per game hour and a delta of 0.5
                        // give 2 / 60 * 0.5 ≈ 0.0167 per update.
                        var decayPerSecond = modifier.DecayPerHour / secondsPerHour * delta;
                        var sign = math.sign(modifier.Value);
                        modifier.Value -= sign * decayPerSecond;
                        // Removed once it reaches or crosses zero, so a modifier never flips sign.
                        // A Value of exactly 0 has sign 0, so it is neither decayed nor removed.
                        if (math.sign(modifier.Value) != sign)
                        {
                            modifierBuf.RemoveAt(i);
                        }
                        else
                        {
                            modifierBuf[i] = modifier;
                        }
                    }
                }
            }).Schedule();
        }
    }
}
