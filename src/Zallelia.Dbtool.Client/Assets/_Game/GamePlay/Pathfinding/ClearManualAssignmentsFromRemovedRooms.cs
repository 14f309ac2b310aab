/*
 * Drops room-type manual assignments from workers when the target room is marked for removal.
 * Workers that are dismissed are excluded. Workers and their assignments are copied out in
 * parallel arrays. A scheduled job then compares every removal-marked room against every
 * assignment and queues a component removal for each match on the NPC command buffer.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(CheckPathsForRemovedRooms))]
[UpdateBefore(typeof(ClearRoomsMarkedForRemoval))]
public class ClearManualAssignmentsFromRemovedRooms : SystemBase
{
    private EntityQuery _query;
    private EntityQuery _workerQuery;

    protected override void OnCreate()
    {
        _workerQuery = GetEntityQuery(new EntityQueryDesc
        {
            All = new []
            {
                ComponentType.ReadOnly<Worker.State>(),
                ComponentType.ReadOnly<Worker.ManualAssignment>()
            },
            None = new []
            {
                ComponentType.ReadOnly<Worker.Dismissed>()
            }
        });
        
        // _query is the room query the ForEach stores through WithStoreEntityQueryInField. The
        // system runs only when some room marked for removal matches it.
        RequireForUpdate(_query);
    }
    
    
    
    protected override void OnUpdate()
    {
        var ecb = World.GetOrCreateSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
        var workerEntities = _workerQuery.ToEntityArray(Allocator.TempJob);
        // Both arrays come from the same query, so index i refers to the same worker in each.
        var assignments = _workerQuery.ToComponentDataArray<Worker.ManualAssignment>(Allocator.TempJob);
        
        Entities
            .WithName("ClearRemovedRoomAssignments")
            .WithStoreEntityQueryInField(ref _query)
            .WithAll<Room>()
            .WithReadOnly(workerEntities)
            .WithNone<PlannedForConstruction, Room.Removed>() 
            .WithAll<MarkedForRemoval>()
            .ForEach((
                    Entity roomEntity,
                in Room room          
            ) =>
            {
                // A worker whose assignment is not a room, or targets a different room, is
                // skipped. Any match is removed through the command buffer, so the component stays
                // until playback.
                for (var i = 0; i < workerEntities.Length; i++)
                {
                    
                    // Room target?
                    if (assignments[i].Type != Worker.ManualAssignmentType.Room)
                    {
                        continue;
                    }
    
                    // Target = this room?
                    if (assignments[i].Target != roomEntity)
                    {
                        continue;
                    }
                    
                    // Remove
                    ecb.RemoveComponent<Worker.ManualAssignment>(workerEntities[i]);
                }
            })
            .WithDisposeOnCompletion(workerEntities)
            .WithDisposeOnCompletion(assignments)
            .Schedule();
        // Playback must wait for this job, because the job records into the command buffer.
        World.GetOrCreateSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
    }
}
