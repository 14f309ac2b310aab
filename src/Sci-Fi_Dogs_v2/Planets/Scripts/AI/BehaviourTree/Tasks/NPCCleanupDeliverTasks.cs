/*
 * Finds delivery tasks that are active and initialized, not cancelled or finished, and whose
 * get-item or put-item step targets an entity with no inventory holder. It then records the
 * cancellation in the planning command buffer, so the changes apply when that buffer plays back.
 */
using Unity.Entities;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using UnityEngine;

[UpdateInGroup(typeof(PlanningSystemGroup))]
public partial class NPCCleanupDeliverTasks : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        // The system skips its update while no entity matches the query that the ForEach stores in
        // this field.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var commandBufferSystem = World.GetExistingSystem<PlanningCommandBufferSystem>();
        var ecb = commandBufferSystem.CreateCommandBuffer();
        // Read-only lookup, matching WithReadOnly below, so the job only tests targets for a
        // holder.
        var holders = GetComponentDataFromEntity<Inventory.InventoryHolder>(true);

        Entities
            .WithName("Cleanup_Deliver_Tasks")
            .WithStoreEntityQueryInField(ref _query)
            .WithAll<NPCTask.Active, NPCTask.Initialized>()
            .WithNone<NPCTask.Cancel, NPCTask.Finished>()
            .WithReadOnly(holders)
            .ForEach((Entity taskEntity, in NPCTaskDeliver deliver, in DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
            {
                // A delivery whose source or destination inventory is gone (its storage or equipment was removed) can't be finished
                var inventoryGone = false;
                // One missing target is enough to cancel the task.
                for (int i = 0; i < actions.Length; i++)
                {
                    if ((actions[i].Type == NPC.ActionType.GetItem || actions[i].Type == NPC.ActionType.PutItem)
                        && !holders.HasComponent(actions[i].Target1))
                    {
                        inventoryGone = true;
                    }
                }

                if (!inventoryGone)
                {
                    return;
                }

                Debug.Log($"*** CLEANUP DELIVERY {taskEntity} {task.Owner}");
                // A task tied to a work order is cancelled through the order, not directly.
                if (task.WorkOrder != Entity.Null)
                {
                    ecb.AddComponent<WorkOrder.Cancel>(task.WorkOrder);
                }
                else
                {
                    NPCTask.CancelTask(ecb, taskEntity, task, task.Owner, true, false);
                }
            }).Schedule();

        // Makes playback wait until the scheduled job has finished writing commands.
        commandBufferSystem.AddJobHandleForProducer(Dependency);
    }
}
