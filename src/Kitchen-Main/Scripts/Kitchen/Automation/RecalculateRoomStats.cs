/*
 * Rebuilds each room's rating, stamina modifier and crew capacity from scratch when the room is
 * flagged with RoomContentsChanged or RoomUpdated. OnUpdate makes one main-thread pass over those
 * rooms. It reads each content entity through the lookups from GetStatLookupData and sums the
 * modifiers of contents that are not removed, planned or under construction. Room fields are
 * written directly, while crew quarters and graph state changes are queued on the
 * end-of-simulation command buffer.
 */
using System;
using System.Linq;
using Unity.Entities;
using UnityEngine;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

[UpdateAfter(typeof(House.UpdateEntrances))]
[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateBefore(typeof(NPCSystemGroup))]
public class RecalculateRoomStats : SystemBase
{
    public EntityQuery roomStatModifierQuery;
    public EntityQuery globalContentStatModifierQuery;
    private EntityQuery _query;

    /// <summary>
    /// Read-only lookups bundled so the update lambda can check a content entity's build state and
    /// read its modifiers and prefab by entity.
    /// </summary>
    public struct LookupData
    {
        [ReadOnly]
        public BufferFromEntity<RoomContent.StatModifier> statsFromEntity;
        [ReadOnly]
        public ComponentDataFromEntity<PlannedForConstruction> plannedForConstructionFromEntity;
        [ReadOnly]
        public ComponentDataFromEntity<UnderConstruction> underConstructionFromEntity;
        [ReadOnly]
        public ComponentDataFromEntity<RoomContent.Removed> removedFromEntity;
        [ReadOnly]
        public ComponentDataFromEntity<EntityPrefab> prefabFromEntity;

        [ReadOnly]
        public ComponentDataFromEntity<RoomContent> roomContentFromEntity;
    }

    protected override void OnCreate()
    {
        // Both queries exclude removed, planned and under-construction contents, the same three
        // filters OnUpdate applies to each content entity.
        roomStatModifierQuery =
            GetEntityQuery(new EntityQueryDesc() {
                All = new ComponentType[] {
                    ComponentType.ReadOnly<RoomContent.StatModifier>()
                },
                None = new ComponentType[] {
                    ComponentType.ReadOnly<RoomContent.Removed>(),
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>()
                }
            });

        globalContentStatModifierQuery =
            GetEntityQuery(new EntityQueryDesc() {
                All = new ComponentType[] {
                    ComponentType.ReadOnly<RoomContent.GlobalStatModifier>()
                },
                None = new ComponentType[] {
                    ComponentType.ReadOnly<RoomContent.Removed>(),
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>()
                }
            });

        // _query holds the update lambda's query, stored by WithStoreEntityQueryInField, so the
        // system idles when no live room is flagged.
        RequireForUpdate(_query);
    }

    public LookupData GetStatLookupData()
    {
        return new LookupData() {
            statsFromEntity = GetBufferFromEntity<RoomContent.StatModifier>(true),
            plannedForConstructionFromEntity = GetComponentDataFromEntity<PlannedForConstruction>(true),
            underConstructionFromEntity = GetComponentDataFromEntity<UnderConstruction>(true),
            removedFromEntity = GetComponentDataFromEntity<RoomContent.Removed>(true),
            prefabFromEntity = GetComponentDataFromEntity<EntityPrefab>(true),

            roomContentFromEntity = GetComponentDataFromEntity<RoomContent>(true)
        };
    }

    protected override void OnUpdate()
    {
        JobHandle inputDep = this.Dependency;

        // Holds the prefab ids already counted in the current room; it is cleared for each room,
        // so a non-stackable modifier counts once per room.
        var usedContent = new NativeHashSet<Guid>(10, Allocator.TempJob);
        var data = GetStatLookupData();
        // Fetched once per update and added to every room's summed rating just before the 100 cap.
        var roomRatingBonus = Stats.GetGlobalModifier(GlobalModifierType.RoomRating);

        var ecbSystem = World.GetExistingSystem<EndGameSimulationCommandBufferSystem>();
        var ecb = ecbSystem.CreateCommandBuffer();

        Entities
             .WithStoreEntityQueryInField(ref _query)
             .WithoutBurst()
             .WithNativeDisableParallelForRestriction(usedContent)
             .WithReadOnly(data)
             .WithAll<RoomContentEntry>()
             .WithNone<Room.Removed, MarkedForRemoval>()
             .WithAny<RoomContentsChanged, RoomUpdated>()
             .ForEach((Entity roomEntity, ref Room room, in DynamicBuffer<RoomContentEntry> contents) => {

                 // Totals are rebuilt rather than adjusted, so a removed item's contribution
                 // disappears simply by not being summed again.
                 room.Rating = 0f;
                 room.StaminaModifier = 0f;

                 var crewQuarters = new CrewQuarters();
                 // The working copy starts at zero capacity either way; an existing component only
                 // supplies its other fields.
                 if (HasComponent<CrewQuarters>(roomEntity)) {
                     crewQuarters = GetComponent<CrewQuarters>(roomEntity);
                     crewQuarters.Capacity = 0;
                 }

                 // Only the bounds' x extent feeds the size bonus.
                 room.Rating += Room.GetRoomSizeBonus(room.Bounds.size.x);

                 usedContent.Clear();

                 foreach (var content in contents) {

                     if (!data.statsFromEntity.HasComponent(content.Value))
                     {
                         continue;
                     }

                     // Exclude invalid stuff
                     if (data.removedFromEntity.HasComponent(content.Value) ||
                         data.plannedForConstructionFromEntity.HasComponent(content.Value) ||
                         data.underConstructionFromEntity.HasComponent(content.Value))
                     {
                         continue;
                     }

                     // This lookup has no HasComponent check, so every content with a stat buffer
                     // is expected to carry EntityPrefab.
                     var prefab = data.prefabFromEntity[content.Value];

                     // if valid process
                     var buffer = data.statsFromEntity[content.Value];

                     foreach (var stat in buffer) {

                         // The id is added only after all of an item's stats, so one item's own
                         // modifiers all apply and only later items of the same prefab lose
                         // non-stackable ones. Two identical items giving a non-stackable rating
                         // of 5 add 5, or 10 if stackable.
                         if (!stat.IsStackable && usedContent.Contains(prefab.Id)) {
                             continue;
                         }


                         if (stat.Stat == StatType.RoomRating) {
                             room.Rating += stat.Value;
                         }

                         if (stat.Stat == StatType.Stamina) {
                             room.StaminaModifier += stat.Value;
                         }

                         if (stat.Stat == StatType.CrewCapacity) {
                             // The cast truncates toward zero, so a value of 2.7 adds 2.
                             crewQuarters.Capacity += (int)stat.Value;
                         }
                     }

                     usedContent.Add(prefab.Id);
                 }

                 // Contents summing to 95 with a bonus of 10 give min(105, 100) = 100.
                 room.Rating = math.min(room.Rating + roomRatingBonus, 100);
                 
                 if (room.Rating >= GameManager.Config.achievements.highRoomRating) {
                     GameManager.Instance.Achievements.UnlockAchievement("ACH_HIGH_ROOM_RATING");
                 }

                 if (crewQuarters.Capacity > 0) {
                     if (HasComponent<CrewQuarters>(roomEntity)) {
                         ecb.SetComponent(roomEntity, crewQuarters);
                     }
                     else {
                         ecb.AddComponent(roomEntity, crewQuarters);
                     }
                 }
                 else {
                     // A room whose contents yield no positive capacity loses its quarters at
                     // playback.
                     ecb.RemoveComponent<CrewQuarters>(roomEntity);
                 }

                 ecb.RemoveComponent<RoomGraph.State>(roomEntity);

             }).Run();

        // Makes the command buffer system wait on this system's work before it plays back the
        // queued changes.
        ecbSystem.AddJobHandleForProducer(this.Dependency);


        this.Dependency = usedContent.Dispose(inputDep);
    }
}
