using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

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
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
    }
}
