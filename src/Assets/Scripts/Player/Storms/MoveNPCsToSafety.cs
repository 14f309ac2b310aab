/*
 * Moves each NPC tagged MoveNPCToSafePlace into a room that is not removed, marked for removal or
 * moved. The system sets that room as the NPC's current room and drops the tag through the NPC
 * command buffer. It first tries ClearRoomsMarkedForRemoval's graph search from the NPC's current
 * room. If that fails, it takes the surviving room whose bounds centre is nearest.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Random = Unity.Mathematics.Random;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(ClearRoomsMarkedForRemoval))]
[UpdateBefore(typeof(NPCTaskNextAction))]
public class MoveNPCsToSafety : SystemBase
{
    private EntityCommandBufferSystem _npcEcbSystem;
    private EntityQuery _query;
    private EntityQuery _roomQuery;

    protected override void OnCreate()
    {
        _npcEcbSystem = World.GetExistingSystem<NPCCommandBufferSystem>();

        _roomQuery = GetEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<Room>(),
            },
            None = new ComponentType[]
            {
                ComponentType.ReadOnly<Room.Removed>(),
                ComponentType.ReadOnly<MarkedForRemoval>(),
                ComponentType.ReadOnly<Room.Moved>(),
            },
        });

        RequireSingletonForUpdate<GameInitialized>();
        // Together these run the system only after the game is initialized and while some NPC
        // carries the tag.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var ecb = _npcEcbSystem.CreateCommandBuffer();
        var edges = World.GetExistingSystem<RoomGraph>().Edges;
        // A TempJob snapshot of surviving rooms, disposed after Run.
        var safeRooms = _roomQuery.ToEntityArray(Allocator.TempJob);
        // The range starts at 1 because Unity.Mathematics.Random rejects a zero seed.
        var random = new Random((uint)UnityEngine.Random.Range(1, int.MaxValue));

        Entities
            .WithName("Move_NPCs_To_Safety")
            .WithStoreEntityQueryInField(ref _query)
            .WithAll<MoveNPCToSafePlace>()
            .WithoutBurst()
            .ForEach((Entity npc, ref Translation translation, ref NPC.State state) =>
            {
                // Out through the room graph to the first room that stays; failing that, the nearest room that stays
                var search = new ClearRoomsMarkedForRemoval.SafeRoomSearch
                {
                    edges = edges,
                    usedEdges = new NativeHashSet<RoomGraphEdge>(16, Allocator.Temp),
                    random = random
                };
                // The graph result counts only if it is also in safeRooms; a found room that is
                // Moved fails here and falls back to distance.
                if (!ClearRoomsMarkedForRemoval.FindSafePosition(ref search, state.CurrentRoom) || !safeRooms.Contains(search.safeRoom))
                {
                    // With no surviving rooms, safeRoom stays Null and the NPC keeps its tag, so
                    // the next update retries it.
                    search.safeRoom = Entity.Null;
                    float nearest = float.MaxValue;
                    foreach (var roomEntity in safeRooms)
                    {
                        float distance = math.distance(translation.Value, GetComponent<Room>(roomEntity).Bounds.center);
                        if (distance < nearest)
                        {
                            nearest = distance;
                            search.safeRoom = roomEntity;
                        }
                    }
                }
                // Called before the early return so the search's temporary allocations are
                // released on both paths.
                search.Dispose();
                if (search.safeRoom == Entity.Null)
                    return;

                // Set down on the safe room's floor, off its walls (a wall's column is also the neighbouring room's, maybe the one removed)
                var bounds = GetComponent<Room>(search.safeRoom).Bounds;
                // For bounds xMin 10 and xMax 20, x lands in [11.5, 18.5) and y one unit above the
                // floor.
                translation.Value = new float3(search.random.NextFloat(bounds.xMin + 1.5f, bounds.xMax - 1.5f), bounds.yMin + 1, 0);
                // Random is a struct copied into the search, so writing it back advances the
                // shared generator and the next NPC gets a different x.
                random = search.random;
                state.CurrentRoom = search.safeRoom;
                // Deferred through the command buffer, so the tag goes away when
                // NPCCommandBufferSystem plays it back.
                ecb.RemoveComponent<MoveNPCToSafePlace>(npc);
            }).Run();
        safeRooms.Dispose();
    }
}
