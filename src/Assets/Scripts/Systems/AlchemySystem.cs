/*
 * Recomputes arcane power whenever rooms, room contents, the room graph or the workforce change,
 * and writes it into the GameState singleton. The total starts at the configured base, adds
 * ArcanePower stat modifiers from room contents found through RecalculateRoomStats' query, then
 * the flat Arcane_Insight worker trait value and the global ArcanePower modifier. It runs after
 * RoomGraph and before RecalculateRoomStats and House.UpdateEntrances.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

[UpdateBefore(typeof(House.UpdateEntrances))]
[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(RoomGraph))]
[UpdateBefore(typeof(RecalculateRoomStats))]
public partial class RecalculateArcanePower : SystemBase
{
    EntityQuery _query, _modifierQuery;
    
    protected override void OnCreate()
    {
        _query = GetEntityQuery(new EntityQueryDesc()
        {
            Any = new [] { 
                ComponentType.ReadOnly<House.RoomsUpdated>(),
                ComponentType.ReadOnly<RoomGraphUpdated>(), ComponentType.ReadOnly<RoomContentsChanged>(),
                ComponentType.ReadOnly<WorkerHired>(), ComponentType.ReadOnly<WorkerDismissed>(), ComponentType.ReadOnly<Worker.Promoted>()
            },
        });

        RequireSingletonForUpdate<GameInitialized>();
        // The query uses Any, so the system updates only while at least one listed change marker
        // exists.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        int arcanePower = GameManager.Config.alchemy.baseArcanePower;
        var uniqueRoomContents = new NativeHashSet<System.Guid>(64, Allocator.Temp);
        var roomStatsSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RecalculateRoomStats>();
        var roomStatModifierQuery = roomStatsSystem.roomStatModifierQuery;

        var roomContentsWithStatModifiers = roomStatModifierQuery.ToEntityArray(Allocator.Temp);
        
        foreach (var roomContent in roomContentsWithStatModifiers)
        {
            var prefabId = GetComponent<EntityPrefab>(roomContent).Id;
            var statModifiers = GetBuffer<RoomContent.StatModifier>(roomContent);
            
            foreach (var modifier in statModifiers)
            {
                // Uniqueness is per prefab, so only the first ArcanePower modifier seen for a
                // prefab counts; two placed copies worth 5 each add 5, not 10.
                if (modifier.Stat == StatType.ArcanePower && !uniqueRoomContents.Contains(prefabId))
                {
                    // The cast truncates, so a modifier of 2.7 adds 2.
                    arcanePower += (int)modifier.Value;
                    uniqueRoomContents.Add(prefabId);
                }
            }
        }
        
        uniqueRoomContents.Dispose();

        WorkerTraits.GetTotalValues(WorkerTrait.Arcane_Insight, out var valueFlatAdd, out var valuePercentAdd);
        arcanePower += (int)valueFlatAdd;

        arcanePower += (int)Stats.GetGlobalModifier(GlobalModifierType.ArcanePower);
        
        var gameState = GetSingleton<GameState>();
        gameState.ArcanePower = arcanePower;
        SetSingleton(gameState);
        
        Debug.Log($"Update arcane power: {arcanePower}");
    }
}
