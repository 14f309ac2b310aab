/*
 * Looks up worker trait values and turns global traits into game-wide modifiers. Static helpers
 * fetch a trait's record from DatabaseSystem's workerTraitLookup by its int key. They then sum the
 * record's values over matching entries in one worker's trait buffer or across many workers, so a
 * trait listed twice counts twice. The nested system runs when a worker is promoted, hired or
 * dismissed. It removes every modifier sourced from the five global traits from the GameState
 * entity's GlobalModifier buffer, rebuilds them from all workers' entries, advances the serial
 * number and flags all rooms as changed.
 */
using static Database;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using static WorkManager;

public class WorkerTraits
{
    /// <summary>
    /// Maps each skill to the trait category of the same name; any skill not listed falls back to
    /// Common.
    /// </summary>
    public static WorkerTraitCategory SkillToTraitCategory(Worker.SkillType skill)
    {
        switch (skill)
        {
            case Worker.SkillType.Alchemy:
                return WorkerTraitCategory.Alchemy;
            case Worker.SkillType.Machinery:
                return WorkerTraitCategory.Machinery;
            case Worker.SkillType.Sales:
                return WorkerTraitCategory.Sales;
            case Worker.SkillType.Gardening:
                return WorkerTraitCategory.Gardening;
            case Worker.SkillType.Greasing:
                return WorkerTraitCategory.Greasing;
            case Worker.SkillType.Administration:
                return WorkerTraitCategory.Administration;
            default:
                return WorkerTraitCategory.Common;
        }
    }

    /// <summary>
    /// Convenience overload: it fetches the trait lookup from the default world's DatabaseSystem
    /// and passes it to the NativeHashMap overload below.
    /// </summary>
    public static bool GetValues(in DynamicBuffer<WorkerTraitEntry> entries, WorkerTrait trait, out float value1, out float value2)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        var traitData = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().workerTraitLookup;
        
        return GetValues(in traitData, in entries, trait, out value1, out value2);
    }

    /// <summary>
    /// Reads a trait's raw values from the database without reference to any worker. Success means
    /// the returned record's Type matches the requested trait, because GetData returns a default
    /// record when the key is absent. Both outputs stay 0 on failure.
    /// </summary>
    public static bool GetTraitValues(WorkerTrait trait, out float value1, out float value2)
    {
        value1 = 0;
        value2 = 0;
        
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        var traitData = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().workerTraitLookup;
        
        var data = GetData(trait, in traitData);
        
        if (data.Type == trait)
        {
            value1 = data.Value1;
            value2 = data.Value2;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Adds the trait's Value1 and Value2 once per matching entry. For a record with Value1 = 0.5,
    /// a buffer listing the trait twice gives value1 = 1.0. Returns false, with both outputs 0,
    /// when no entry matches or the buffer is empty.
    /// </summary>
    public static bool GetValues(in NativeHashMap<int, WorkerTraitData> traitData, in DynamicBuffer<WorkerTraitEntry> entries, WorkerTrait trait, out float value1, out float value2)
    {
        value1 = 0.0f;
        value2 = 0.0f;
        
        bool result = false;
        
        var data = GetData(trait, in traitData);
        
        foreach (var entry in entries)
        {
            if (entry.Type == trait)
            {
                result = true;
                value1 += data.Value1;
                value2 += data.Value2;
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Sums over every worker in the array the same way GetValues does. Each listed worker needs a
    /// WorkerTraitEntry buffer for the indexer to succeed. An empty array leaves both totals at 0.
    /// </summary>
    public static void GetTotalValues(in NativeHashMap<int, WorkerTraitData> traitData, in BufferFromEntity<WorkerTraitEntry> traitBuffers, in NativeArray<Entity> workers, WorkerTrait trait, out float value1, out float value2)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        value1 = 0.0f;
        value2 = 0.0f;
        
        var data = GetData(trait, in traitData);

        foreach (Entity worker in workers)
        {
            DynamicBuffer<WorkerTraitEntry> traitEntries = traitBuffers[worker];

            foreach (var entry in traitEntries)
            {
                if (entry.Type == trait)
                {
                    value1 += data.Value1;
                    value2 += data.Value2;
                }
            }
        }
    }

    /// <summary>
    /// Main-thread variant: it gathers workers from AssignOrders' workerTraitQuery into a temporary
    /// array, which the using declaration disposes. It then reads their buffers through the
    /// EntityManager.
    /// </summary>
    public static void GetTotalValues(WorkerTrait trait, out float value1, out float value2) 
    {
        value1 = 0.0f;
        value2 = 0.0f;

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        var traitData = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().workerTraitLookup;
        
        var assignSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<AssignOrders>();

        var data = GetData(trait, in traitData);

        using var workers = assignSystem.workerTraitQuery.ToEntityArray(Allocator.Temp);
        
        foreach (Entity worker in workers)
        {
            DynamicBuffer<WorkerTraitEntry> traitEntries;
            traitEntries = em.GetBuffer<WorkerTraitEntry>(worker);

            foreach (var entry in traitEntries)
            {
                if (entry.Type == trait)
                {
                    value1 += data.Value1;
                    value2 += data.Value2;
                }
            }
        }
    }
    
    /// <summary>
    /// Trait enum values serve as the map's int keys. A missing key yields a default
    /// WorkerTraitData instead of an error.
    /// </summary>
    public static WorkerTraitData GetData(WorkerTrait trait, in NativeHashMap<int, WorkerTraitData> data)
    {
        if (data.TryGetValue((int)trait, out var value))
            return value;

        return default;
    }

    /// <summary>
    /// Rebuilds the global modifiers from scratch instead of patching them, so hires, dismissals
    /// and promotions cannot leave stale or double-counted values.
    /// </summary>
    [UpdateInGroup(typeof(GameSimulationGroup))]
    public class UpdateGlobalTraitModifiers : SystemBase
    {
        EntityQuery _query;
        NativeList<int> _globalTraits;
        
        protected override void OnCreate()
        {
            // Matches any entity that carries one of the three event components. Combined with
            // RequireForUpdate, the system runs only in frames where such an event exists.
            _query = GetEntityQuery(new EntityQueryDesc
            {
                Any = new[]
                {
                    ComponentType.ReadOnly<Worker.Promoted>(), 
                    ComponentType.ReadOnly<WorkerHired>(), 
                    ComponentType.ReadOnly<WorkerDismissed>()
                },
            });
            RequireForUpdate(_query);
            
            // Persistent list of the traits whose effect is game-wide; it is freed in OnDestroy.
            _globalTraits = new NativeList<int>(Allocator.Persistent);
            _globalTraits.Add((int)WorkerTrait.Organizer);
            _globalTraits.Add((int)WorkerTrait.Contractor);
            _globalTraits.Add((int)WorkerTrait.Tyrant);
            _globalTraits.Add((int)WorkerTrait.Motivator);
            _globalTraits.Add((int)WorkerTrait.Charismatic);
        }

        protected override void OnDestroy()
        {
            _globalTraits.Dispose();
        }
        
        protected override void OnUpdate()
        {
            var modifierBuf = GetBuffer<Stats.GlobalModifier>(GetSingletonEntity<GameState>());

            // Walks backwards so that RemoveAt cannot shift an unvisited element into the current
            // index, where it would be skipped.
            for (int i = modifierBuf.Length - 1; i >= 0; i--)
            {
                if (_globalTraits.Contains((int)modifierBuf[i].SourceTrait))
                {
                    modifierBuf.RemoveAt(i);
                }
            }

            var traitBufLookup = GetBufferFromEntity<WorkerTraitData>(true);
            var traitData = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().workerTraitLookup;
            
            var gameState = GetSingleton<GameState>();
            // Local copy of the serial counter; UpdateModifier increments it for every new
            // modifier it appends.
            int serial = gameState.SerialNumber;
            
            var assignSystem = World.GetExistingSystem<AssignOrders>();
            var workerQuery = assignSystem.workerQuery;
            using var workers = workerQuery.ToEntityArray(Allocator.Temp);
            foreach (var worker in workers)
            {
                var entries = GetBuffer<WorkerTraitEntry>(worker);
                
                foreach(var trait in entries)
                {
                    if (_globalTraits.Contains((int)trait.Type))
                    {
                        var data = WorkerTraits.GetData(trait.Type, in traitData);
                        if (trait.Type == WorkerTrait.Organizer)
                        {
                            UpdateModifier(ref modifierBuf, trait.Type, GlobalModifierType.WorkerDeliveryMoveSpeed, data.Value1, ref serial);
                        }
                        else if(trait.Type == WorkerTrait.Motivator)
                        {
                            // Motivator and Tyrant both target WorkerStamina but remain separate
                            // entries, because UpdateModifier matches on the source trait as well
                            // as the type.
                            UpdateModifier(ref modifierBuf, trait.Type, GlobalModifierType.WorkerStamina, data.Value1, ref serial);
                        }
                        else if(trait.Type == WorkerTrait.Charismatic)
                        {
                            UpdateModifier(ref modifierBuf, trait.Type, GlobalModifierType.RoomRating, data.Value1, ref serial);
                        }
                        else if (trait.Type == WorkerTrait.Contractor)
                        {
                            UpdateModifier(ref modifierBuf, trait.Type, GlobalModifierType.ConstructionDiscount, data.Value1, ref serial);
                        }
                        else if (trait.Type == WorkerTrait.Tyrant)
                        {
                            UpdateModifier(ref modifierBuf, trait.Type, GlobalModifierType.WorkerStamina, data.Value1, ref serial);
                            UpdateModifier(ref modifierBuf, trait.Type, GlobalModifierType.WorkerMood, data.Value2, ref serial);
                        }
                    }
                }
            }

            // Writes the singleton back only when at least one new modifier used up an id.
            if (serial > gameState.SerialNumber)
            {
                gameState.SerialNumber = serial;
                
                SetSingleton(gameState);
            }

            // Adding a component to the room query is a structural change that would invalidate
            // modifierBuf, so it must come after every buffer write above.
            var roomQuery = World.GetExistingSystem<RoomGraph>().roomQuery;
            EntityManager.AddComponent<RoomContentsChanged>(roomQuery);
        }
        
        /// <summary>
        /// Finds the modifier with this source trait and type and adds to its value, or appends a
        /// new one with the next serial id. Example: two Contractor workers whose record has Value1
        /// = 0.1 yield one ConstructionDiscount entry. The first call appends it with Id = serial
        /// (say 7, so serial becomes 8). The second call finds it and raises Value to 0.2.
        /// </summary>
        static void UpdateModifier(ref DynamicBuffer<Stats.GlobalModifier> modifierBuf, WorkerTrait trait, GlobalModifierType modifierType, float value, ref int serial)
        {
            int index = -1;
            for(int i = 0; i < modifierBuf.Length; i++) 
            {
                if(modifierBuf[i].SourceTrait == trait && modifierBuf[i].Type == modifierType)
                {
                    index = i;
                    break;
                }
            }
            
            if(index == -1)
            {
                modifierBuf.Add(new Stats.GlobalModifier()
                {
                    Id = serial++,
                    Type = modifierType,
                    Value = value,
                    SourceTrait = trait
                });
            }
            else
            {
                var mod = modifierBuf[index];
                mod.Value += value;
                modifierBuf[index] = mod;
            }
        }
    }
}
