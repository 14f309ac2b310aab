/*
 * At the start of each frame, removes the RoomUpdated tag from every entity carrying it, so the
 * tag only marks changes made since then. The system runs only while some entity has it.
 */
using Unity.Entities;

[UpdateInGroup(typeof(InitializationSystemGroup))]
public partial class ResetRoomUpdates : SystemBase
{
    private EntityQuery _entityQuery;

    protected override void OnCreate()
    {
        var entityQueryDesc = new EntityQueryDesc()
        {
            Any = new ComponentType[]
            {
                ComponentType.ReadOnly<RoomUpdated>()
            }
        };
        _entityQuery = GetEntityQuery(entityQueryDesc);
        RequireForUpdate(_entityQuery);
    }

    protected override void OnUpdate()
    {
        EntityManager.RemoveComponent(_entityQuery, typeof(RoomUpdated));
    }
}
