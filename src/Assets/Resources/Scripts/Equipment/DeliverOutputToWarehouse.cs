/*
 * Turns finished output sitting in processing machines into work orders that carry it to the
 * warehouse. A job walks each machine that has a ProductionStatus, is not planned for or under
 * construction, and is not a Cooker, AlchemyLab or Bottler. For each non-empty stack in its output
 * inventory, it queues a Deliver Items order unless the shared work order list already holds an
 * order for that stack's serial number. New orders are recorded in a command buffer. After the job
 * completes, the buffer is played back on the main thread, which creates the order entities and
 * appends them to the list.
 */
using Unity.Entities;
using Unity.Entities.Serialization;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Jobs;
using Unity.Transforms;
using Unity.Profiling;
using Debug = UnityEngine.Debug;
using UnityEngine;
using static Equipment;

[UpdateInGroup(typeof(PlanningSystemGroup))]
[UpdateAfter(typeof(CycleProductionOrder))]
public class DeliverOutputToWarehouse : SystemBase
{
    protected override void OnCreate()
    {
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        float time = GetSingleton<GameTime>().Time;
        var ecb = new EntityCommandBuffer(Allocator.TempJob, playbackPolicy: PlaybackPolicy.MultiPlayback);
        Entity orderList = GetSingletonEntity<WorkOrderList>();
        // The job only reads this buffer, and new entries go through the command buffer. So the
        // lookups below see only orders that existed before this update.
        DynamicBuffer<WorkOrderEntry> orderBuffer = EntityManager.GetBuffer<WorkOrderEntry>(orderList);
        var inventoryUnitBuffers = GetBufferFromEntity<InventoryUnit>();
        var workOrders = GetComponentDataFromEntity<WorkOrder>(true);
        var assignedOrders = GetComponentDataFromEntity<WorkOrder.IsAssigned>(true);
        // WithStoreEntityQueryInField fills _query with this lambda's query, which is the one
        // OnCreate requires. The system therefore runs only while matching machines exist.
        Dependency = Entities.WithName("Move_Standalone_Output").WithStoreEntityQueryInField(ref _query).WithAll<ProductionStatus>().WithNone<PlannedForConstruction, UnderConstruction, Cooker, AlchemyLab, Bottler>().ForEach((Entity entity, in Machine machine) =>
        {
            if (machine.OutputInventory == Entity.Null)
                return;
            // The output inventory entity must carry an InventoryUnit buffer, or this lookup
            // fails.
            var inventoryUnits = inventoryUnitBuffers[machine.OutputInventory];
            foreach (InventoryUnit unit in inventoryUnits)
            {
                if (unit.StackCount == 0)
                    continue;
                int index = WorkOrderPlanner.FindOrderWithItem(orderBuffer, unit);
                // An existing, still unassigned order that wants this item and may collect from
                // warehouses or outputs can take the stack straight from this machine. It is left
                // in place rather than sent to the warehouse first.
                if (index != -1 && workOrders[orderBuffer[index].Entity].DeliveryFromType == NPCTaskDeliver.InventoryType.WarehouseAndOutputs && !assignedOrders.HasComponent(orderBuffer[index].Entity))
                {
                    continue;
                }
                // Matching on serial number keeps a stack from getting a second delivery order on
                // later updates while its first order is still listed.
                if (WorkOrderPlanner.FindOrderWithSerial(orderBuffer, unit.SerialNumber) == -1)
                {
                    WorkOrder newOrder = new WorkOrder();
                    newOrder.Timestamp = time;
                    newOrder.Type = WorkOrder.OrderType.DeliverItems;
                    newOrder.DeliveryToType = NPCTaskDeliver.InventoryType.Warehouse;
                    newOrder.Item = unit;
                    newOrder.FromInventory = machine.OutputInventory;

                    // orderEnt is a deferred entity. The buffer remaps it to the real entity on
                    // playback, including inside the appended WorkOrderEntry.
                    Entity orderEnt = ecb.CreateEntity();
                    ecb.AddComponent(orderEnt, newOrder);

                    ecb.AddComponent(orderEnt, new DebugName() { Value = "Work Order: Processor Output -> Warehouse" });

                    ecb.AppendToBuffer(orderList, new WorkOrderEntry()
                    {
                        Type = newOrder.Type,
                        Entity = orderEnt,
                        Item = unit,
                        SerialNumber = unit.SerialNumber
                    });
                }
            }
        }).Schedule(Dependency);
        // The job writes into ecb, so it must finish before Playback reads the recorded commands.
        Dependency.Complete();
        ecb.Playback(EntityManager);
        ecb.Dispose();
    }

    #region Queries
    private EntityQuery _query;
    #endregion
}
