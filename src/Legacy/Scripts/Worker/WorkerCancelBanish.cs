/*
 * Handles cancelled banish tasks. It clears their queued actions, finishes the task and removes
 * the worker's move modifier. It also tries to return the first item slot of the worker's
 * inventory to a warehouse inventory that has room. The warehouse entity list comes from
 * NPCDeliverItems' query and is allocated TempJob. It is disposed when the scheduled job
 * completes. Registering the job handle with NPCCommandBufferSystem makes the buffer's playback
 * wait for this job.
 */
using Unity.Entities;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class WorkerCancelBanish : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
        var data = Inventory.LookupData.Create(this, false);
        var warehouseInventories = World.GetExistingSystem<NPCDeliverItems>().warehouseInventoriesQuery.ToEntityArray(Unity.Collections.Allocator.TempJob);
        Entities
            .WithName("WorkerCancelBanish")
            .WithStoreEntityQueryInField(ref _query)
            .WithAll<NPCTask.Cancel>()
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, ref WorkerTaskBanishMonster banish, in NPCTask task) =>
            {
                actions.Clear();
                NPCTask.FinishTask(ecb, taskEntity, task.Owner);
                ecb.RemoveComponent<NPCMoveModifier>(task.Owner);

                // Move potion back to warehouse
                var workerInventory = GetComponentDataFromEntity<NPC.State>(true)[task.Owner].Inventory;
                // Only the first slot is returned, and the whole stack is moved.
                var slots = data.slots[workerInventory];
                // An empty inventory leaves nothing to move.
                if (slots.Length > 0)
                {
                    var sourceInventory = slots[0];
                    var destInventory = Inventory.FindInventoryWithSpace(sourceInventory, warehouseInventories, data);
                    // If no warehouse has space, the item stays with the worker.
                    if (destInventory != Entity.Null)                     
                        Inventory.MoveItems(data.holders, data.slots, workerInventory, destInventory, sourceInventory, sourceInventory.StackCount);
                }
            })
            .WithReadOnly(warehouseInventories)
            .WithDisposeOnCompletion(warehouseInventories)
            .Schedule();

        World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(this.Dependency);
    }
}
