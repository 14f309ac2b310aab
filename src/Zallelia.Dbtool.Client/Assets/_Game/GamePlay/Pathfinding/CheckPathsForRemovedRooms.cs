/*
 * Cancels NPC move tasks whose stored path passes through a room that is marked for removal or has
 * moved. Each frame it takes a snapshot of every entity with a move action and a path buffer, then
 * a scheduled job walks each such room against each path. Cancellations and flag updates go
 * through the NPC command buffer, so they take effect only when that buffer plays back. A room
 * marked for removal is handled once, because of its MoveTasksCleared flag. A moved room without
 * that marker is rechecked on every frame it keeps Room.Moved.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Profiling;

[UpdateInGroup(typeof(NPCSystemGroup))]
public class CheckPathsForRemovedRooms : SystemBase
{
    /// <summary>
    /// Matches task entities that carry both a move action and a PathNode buffer to scan.
    /// </summary>
    private EntityQuery _taskQuery;

    protected override void OnCreate()
    {
        _taskQuery = GetEntityQuery(
            ComponentType.ReadOnly<NPCActionMove>(),
            ComponentType.ReadOnly<PathNode>()
            );
    }

    protected override void OnUpdate()
    {
        // Structural changes and component writes are recorded here instead of applied inside the
        // job. They land when the command buffer system plays back.
        var ecb = World.GetOrCreateSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
        // Snapshot of task entities taken before scheduling. The job disposes it when it
        // completes, so nothing else may hold it after this frame.
        var tasks = _taskQuery.ToEntityArray(Allocator.TempJob);

        Entities
            .WithName("Clear_Removed_Rooms")
            .WithReadOnly(tasks)
            .WithAll<Room>()
            .WithNone<PlannedForConstruction, Room.Removed>() 
            .WithAny<MarkedForRemoval, Room.Moved>()
            .ForEach((
                Entity roomEntity,
                in Room room          
            ) =>
            {
                // For removal-marked rooms, the flag is set through the command buffer. Next frame
                // the early return skips the room even if its marker stays.
                if (HasComponent<MarkedForRemoval>(roomEntity))
                {
                    var marked = GetComponent<MarkedForRemoval>(roomEntity);

                    if (marked.MoveTasksCleared)
                    {
                        return;
                    }

                    marked.MoveTasksCleared = true;
                    ecb.SetComponent(roomEntity, marked);
                }
                
                // Linear scan of every node of every task path. Example: a path through rooms A,
                // B, C with B removed matches at the second node and stops there.
                foreach (var task in tasks)
                {
                    var path = GetBuffer<PathNode>(task);

                    var found = false;
                    foreach (var node in path)
                    {
                        if (node.Room != roomEntity)
                        {
                            continue;    
                        }

                        found = true;
                        break;
                    }

                    if (!found)
                    {
                        continue;
                    }

                    var npcTask = GetComponent<NPCTask>(task);

                    // Tasks already cancelled or finished are left alone, so the cancel is not
                    // issued twice.
                    if (!HasComponent<NPCTask.Cancel>(task) &&
                        !HasComponent<NPCTask.Finished>(task))
                    {
                        NPCTask.CancelTask(ecb,
                            task,
                            npcTask,
                            npcTask.Owner,
                            true,
                            true
                        );    
                    }
                }

            })
            .WithDisposeOnCompletion(tasks)
            .Schedule();

        // Makes the command buffer system wait for this job before playback, since the job writes
        // into the buffer.
        World.GetOrCreateSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
        
        
    }
}
