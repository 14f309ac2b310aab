using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;

/// <summary>
///  Removes the room contents changed from entities. This needs to run after all systems that alter room contents.
/// </summary>
[UpdateBefore(typeof(NPCSystemGroup))]
[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(RecalculateRoomStats))]
public class RemoveRoomContentsChanged : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        _query = GetEntityQuery(new ComponentType[] {
            ComponentType.ReadOnly<RoomContentsChanged>()
        });
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {

        // Removal goes through the end-of-simulation command buffer, so systems later in this
        // frame still see the tag and can react to changed rooms.
        base.World.GetExistingSystem<EndGameSimulationCommandBufferSystem>().CreateCommandBuffer().RemoveComponent<RoomContentsChanged>(_query);
    }
}
