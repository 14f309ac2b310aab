/*
 * Cancels work tied to room content that has been flagged with RoomContent.Removed, for both moved
 * and destroyed items, before CleanupRemovedRoomContent runs and handles the entity itself. For
 * each flagged entity it removes that machine's orders from the singleton WorkOrderList buffer and
 * cancels the task of any worker assigned to them. It also cancels the tasks of NPCs holding a
 * reservation on the entity and of its current operator. Buffer edits happen at once on the main
 * thread, while entity destruction and task cancellation are recorded and played back only after
 * the loop completes.
 */
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateBefore(typeof(CleanupRemovedRoomContent))]
public class CancelRemovedEquipmentTasks : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        // _query is filled by WithStoreEntityQueryInField on the ForEach below, so the system only
        // updates on frames where some entity has both RoomContent and RoomContent.Removed.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var ecb = new EntityCommandBuffer(Allocator.TempJob);
        var removedCookers = new NativeList<Entity>(Allocator.TempJob);

        // The order list is edited in place here rather than through the command buffer, so later
        // entities in the same loop see the shortened list.
        DynamicBuffer<WorkOrderEntry> orderBuffer = EntityManager.GetBuffer<WorkOrderEntry>(GetSingletonEntity<WorkOrderList>());
        var reservedBuffer = GetBufferFromEntity<NPCInteraction.Reserved>();

        Entities
            .ForEach((Entity entity, in RoomContent content, in RoomContent.Removed removed) =>
            {
                if (removed.MovedToRoom == Entity.Null)
                {
                    if (HasComponent<Equipment.Cooker>(entity))
                    {
                        removedCookers.Add(entity);
                    }
                }

                Entity operatorEntity;

                // Walks backwards so RemoveAt never shifts an unvisited entry; with three orders
                // where indices 2 and 0 match, index 2 is removed first and index 0 keeps its
                // position.
                for (int i = orderBuffer.Length - 1; i >= 0; i--)
                {
                    if (orderBuffer[i].Machine != entity)
                        continue;

                    // See if this task has been assigned
                    if (HasComponent<WorkOrder.IsAssigned>(orderBuffer[i].Entity))
                    {
                        // Task is assigned, so cancel the task
                        WorkOrder.IsAssigned assigned = GetComponent<WorkOrder.IsAssigned>(orderBuffer[i].Entity);

                        // Destroy the order
                        ecb.DestroyEntity(orderBuffer[i].Entity);

                        // Cancel the task of the NPC
                        if (assigned.Worker != Entity.Null && HasComponent<NPC.CurrentTask>(assigned.Worker))
                        {
                            // The task is read now, while the worker still holds it, because the
                            // cancellation itself only takes effect at playback.
                            var task = GetComponent<NPC.CurrentTask>(assigned.Worker).Task;
                            NPCTask.CancelTask(ecb, task, default, assigned.Worker, false, true);
                        }
                    }
                    else
                    {
                        // An order with no assigned worker has no task to cancel, so only its
                        // entity is destroyed.
                        ecb.DestroyEntity(orderBuffer[i].Entity);
                    }

                    orderBuffer.RemoveAt(i);
                }

                operatorEntity = Entity.Null;

                // Cancel the tasks of NPCs that reserved this equipment
                if (reservedBuffer.HasComponent(entity))
                {
                    // Every reserving NPC that has a current task gets NPCTask.Cancel added to
                    // that task entity, which leaves the actual cancelling to whatever system
                    // handles that tag.
                    foreach (NPCInteraction.Reserved reserved in reservedBuffer[entity])
                    {
                        if (reserved.NPC != Entity.Null && HasComponent<NPC.CurrentTask>(reserved.NPC))
                        {
                            NPC.CurrentTask currentTask = GetComponent<NPC.CurrentTask>(reserved.NPC);
                            ecb.AddComponent<NPCTask.Cancel>(currentTask.Task);
                        }
                    }

                    // The reservation buffer is cleared directly, so the equipment keeps no
                    // reservations even though the NPC cancellations are still pending in the
                    // command buffer.
                    reservedBuffer[entity].Clear();
                }

                // Cancel the task of the operator
                if (HasComponent<Equipment.HasOperator>(entity))
                {
                    operatorEntity = GetComponent<Equipment.HasOperator>(entity).Worker;
                }

                // operatorEntity stays Entity.Null when the equipment has no HasOperator
                // component, which skips this step.
                if (operatorEntity != Entity.Null && HasComponent<NPC.CurrentTask>(operatorEntity))
                {
                    NPC.CurrentTask operatorTask = GetComponent<NPC.CurrentTask>(operatorEntity);
                    ecb.AddComponent<NPCTask.Cancel>(operatorTask.Task);
                }
            })
            .WithStoreEntityQueryInField(ref _query)
            .Run();

        this.CompleteDependency();

        // Playback has to happen in this update so the order destruction and cancel tags land
        // before CleanupRemovedRoomContent runs later in the same group.
        ecb.Playback(EntityManager);
        ecb.Dispose();
        removedCookers.Dispose();
    }
}
