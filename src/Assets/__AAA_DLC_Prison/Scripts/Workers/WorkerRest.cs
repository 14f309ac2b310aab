/*
 * Ends a worker's rest task in one of two ways: the rest action reports it has finished, or the
 * task is cancelled. Both jobs write their changes into one NPCCommandBufferSystem buffer. Each
 * removes Resting and NPCMoveModifier from the owning worker, clears its Shocked flag and removes
 * it from the room's RestingWorker buffer. The cancel job also marks the interaction Canceled and
 * drops the worker's reservation on the target item. It then clears the actions and always
 * finishes the task. The two jobs are chained on Dependency, which is passed to the command buffer
 * system at the end.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public partial class WorkerRest : SystemBase
{
    protected override void OnUpdate()
    {
        // Both jobs below share this buffer, so their removals and component writes only take
        // effect when the buffer plays back.
        var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
        
        // Matches only idle, active tasks whose rest action has finished and that are not already
        // finished.
        Entities.WithAll<NPCTask.Active, NPCTask.Idle, WorkerActionRest.Finished>()
            .WithNone<NPCTask.Finished>()
            .ForEach((Entity taskEntity,
            ref DynamicBuffer<NPC.Action> actions,
            in WorkerTaskRest rest,
            in NPCTask task) =>
        {
            Debug.Log($"*** FINISH REST {taskEntity}");
            
            ecb.RemoveComponent<Worker.Resting>(task.Owner);

            // The lookup is read-only, so the changed copy of the state is written back through
            // the command buffer.
            Worker.State state = GetComponentDataFromEntity<Worker.State>(true)[task.Owner];
            state.Shocked = false;
            ecb.SetComponent<Worker.State>(task.Owner, state);

            ecb.RemoveComponent<NPCMoveModifier>(task.Owner);

            // A Null room means no room bookkeeping; a non-null room must carry a RestingWorker
            // buffer here, because this job does not check for it.
            if (rest.Room != Entity.Null)
            {
                DynamicBuffer<Room.RestingWorker> restingWorkerBufferTemp = GetBufferFromEntity<Room.RestingWorker>()[rest.Room];

                // Only the first entry for this worker is removed, and the loop stops at once. For
                // example, with [A, B, owner, C] it removes index 2 and leaves [A, B, C].
                for (var index = 0; index < restingWorkerBufferTemp.Length; index++)
                {
                    var restingWorker = restingWorkerBufferTemp[index];
                    if (restingWorker.Worker == task.Owner)
                    {
                        restingWorkerBufferTemp.RemoveAt(index);
                        break;
                    }
                }
            }

            //FINISH IF ACTION IS EMPTY
            if (actions.Length == 0)
                NPCTask.FinishTask(ecb, taskEntity, task.Owner);
        }) 
            .Schedule();

        // These writable lookups are fetched outside the lambda so the cancel job can change
        // buffers on the room and item entities.
        BufferFromEntity<NPCInteraction.Reserved> reservedBuffer = GetBufferFromEntity<NPCInteraction.Reserved>();
        BufferFromEntity<Room.RestingWorker> restingWorkerBuffer = GetBufferFromEntity<Room.RestingWorker>();
     
        // Cancel is handled whatever the task's Active, Idle or Finished tags are.
        Entities.WithAll<NPCTask.Cancel>()
            .ForEach((Entity taskEntity,
            ref DynamicBuffer<NPC.Action> actions,
            in WorkerTaskRest rest,
            in NPCTask task) =>
        {
            Debug.Log($"*** CANCEL REST {taskEntity}");
            
            ecb.RemoveComponent<Worker.Resting>(task.Owner);
            // Removing the Cancel tag keeps this task from being cancelled again on a later
            // update.
            ecb.RemoveComponent<NPCTask.Cancel>(taskEntity);

            Worker.State state = GetComponentDataFromEntity<Worker.State>(true)[task.Owner];
            state.Shocked = false;
            ecb.SetComponent<Worker.State>(task.Owner, state);

            ecb.RemoveComponent<NPCMoveModifier>(task.Owner);

            if (rest.Room != Entity.Null && restingWorkerBuffer.HasComponent(rest.Room))
            {
                DynamicBuffer<Room.RestingWorker> restingWorkerBufferTemp = restingWorkerBuffer[rest.Room];

                for (var index = 0; index < restingWorkerBufferTemp.Length; index++)
                {
                    var restingWorker = restingWorkerBufferTemp[index];
                    if (restingWorker.Worker == task.Owner)
                    {
                        restingWorkerBufferTemp.RemoveAt(index);
                        break;
                    }
                }
            }

            // Only a task that reached its rest action has a WorkerActionRest; without one there
            // is no item reservation to release.
            if (GetComponentDataFromEntity<WorkerActionRest>(true).HasComponent(taskEntity))
            {
                WorkerActionRest restAction = GetComponentDataFromEntity<WorkerActionRest>(true)[taskEntity];
                if (restAction.TargetItem != Entity.Null)
                {
                    if (GetComponentDataFromEntity<NPCInteraction>(true).HasComponent(taskEntity))
                    {
                        NPCInteraction interaction = GetComponentDataFromEntity<NPCInteraction>(true)[taskEntity];
                        interaction.State = NPCInteractionState.Canceled;
                        ecb.SetComponent(taskEntity, interaction);
                    }

                    // The item may have no Reserved buffer; if it does, only this worker's first
                    // reservation is removed.
                    if (reservedBuffer.HasComponent(restAction.TargetItem))
                    {
                        DynamicBuffer<NPCInteraction.Reserved> reservedBufferTemp =
                            reservedBuffer[restAction.TargetItem];
                        for (var index = 0; index < reservedBufferTemp.Length; index++)
                        {
                            NPCInteraction.Reserved reserved = reservedBufferTemp[index];
                            if (reserved.NPC == task.Owner)
                            {
                                reservedBufferTemp.RemoveAt(index);
                                break;
                            }
                        }
                    }
                }
            }

            // Unlike the finish path, which waits until the actions are empty, cancel drops any
            // remaining actions and finishes the task at once.
            actions.Clear();
            NPCTask.FinishTask(ecb, taskEntity, task.Owner);
        }) 
            .Schedule();
        
        // Registers the jobs' handle so the command buffer is not played back until both jobs have
        // completed.
        World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
    }
}
