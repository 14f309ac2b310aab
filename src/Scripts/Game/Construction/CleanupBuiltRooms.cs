using Unity.Entities;

/// <summary>
/// Removes the RoomBuilt and Room.Added components from all entities that have them after all the
/// systems that need them have run that frame.
/// </summary>
[UpdateBefore(typeof(WorkOrderPlanner.CreateWorkOrders))]
[UpdateInGroup(typeof(PlanningSystemGroup))]
[UpdateAfter(typeof(InitializeBuiltMachines))]
public partial class CleanupBuiltRooms : SystemBase
{
    private EntityQuery _builtQuery;
    private EntityQuery _addedQuery;

    protected override void OnCreate()
    {
        _builtQuery = GetEntityQuery(ComponentType.ReadOnly<RoomBuilt>());
        _addedQuery = GetEntityQuery(ComponentType.ReadOnly<Room.Added>());
    }

    protected override void OnUpdate()
    {
        // Returns early so no command buffer is created in frames where neither component exists.
        if (_builtQuery.IsEmpty && _addedQuery.IsEmpty)
            return;
        
        // Removal goes through the planning command buffer, so later systems still see the
        // components until that buffer plays back.
        var buffer = World.GetExistingSystem<PlanningCommandBufferSystem>().CreateCommandBuffer();
        // Removing by query strips the component from every matching entity in one command.
        buffer.RemoveComponent<RoomBuilt>(_builtQuery);
        buffer.RemoveComponent<Room.Added>(_addedQuery);
    }
}
