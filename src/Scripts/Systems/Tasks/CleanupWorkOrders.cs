/*
 * Consumes CleanupWorkOrdersEvent entities, such as those raised by the ProductionOrder helpers,
 * one by one on the main thread. For each event it destroys the machine's non-construction entries
 * in the global work-order list and cancels the tasks of workers holding those orders or operating
 * the machine. It then puts the machine's production components back into a waiting state, empties
 * its first inventory and reports its status as clear. Entity destruction, task cancellation and
 * component changes are queued in one command buffer played back after the loop, while list
 * removals and inventory clearing happen immediately.
 */
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using static Equipment;
using UnityEngine;
using Unity.Profiling;

/// <summary>
/// Immediately removes orders given to the machine
/// Resets machine to idle
/// Frees up any worker tasks that were assigned those orders
/// Condition: machine or orders' destruction, or machine disable event
/// </summary>
[UpdateInGroup(typeof(PlanningSystemGroup))]
[UpdateAfter(typeof(WorkManager.AssignOrders))]
public class CleanupWorkOrders : SystemBase
{
    /// <summary>
    /// Both fields hold the same query. RequireForUpdate on it skips OnUpdate in frames with no
    /// cleanup event.
    /// </summary>
    private EntityQuery _query;
    private EntityQuery Settings;
    protected override void OnCreate()
    {
        Settings = GetEntityQueryForBoth(this);
        _query = Settings;
        RequireForUpdate(_query);
    }

    ProfilerMarker marker = new ProfilerMarker("Cleanup_Work_Orders");

    /// <summary>
    /// Static and taking any system, so another system can build the same event query for itself.
    /// </summary>
    public static EntityQuery GetEntityQueryForBoth(ComponentSystemBase componentSystem)
    {
        return componentSystem.GetEntityQuery(new EntityQueryDesc()
        {
            All = new ComponentType[]{
                ComponentType.ReadOnly<CleanupWorkOrdersEvent>(),
            }
        });
    }
    protected override void OnUpdate()
    {
        var ecb = new EntityCommandBuffer(Allocator.TempJob);
        // The work-order list lives on a singleton entity, and GetSingletonEntity throws unless
        // exactly one WorkOrderList exists.
        var orderBuf = GetBuffer<WorkOrderEntry>(GetSingletonEntity<WorkOrderList>());
        var orderEntries = orderBuf.AsNativeArray();

        Entities
        .ForEach((in CleanupWorkOrdersEvent cleanup) =>
        {
            // The index advances only when nothing is removed, because RemoveAt shifts the next
            // entry into slot i. The array view is taken again after each removal because the
            // buffer changed.
            for (int i = 0; i < orderEntries.Length;)
            {
                if (orderEntries[i].Machine == cleanup.MachineEntity && orderEntries[i].Type !=  WorkOrder.OrderType.Construction)
                {
                    bool destroyed = false;
                    // If an order is held by a worker with a current task, the order is destroyed
                    // and that task is cancelled. Otherwise only the order entity is destroyed.
                    // CancelTask gets false here and true for the operator below.
                    if (HasComponent<WorkOrder.IsAssigned>(orderEntries[i].Entity))
                    {
                        Debug.Log($"IsAssigned {orderEntries[i].Entity}");
                        Entity worker = GetComponentDataFromEntity<WorkOrder.IsAssigned>(true)[orderEntries[i].Entity].Worker;
                        if (HasComponent<NPC.CurrentTask>(worker))
                        {
                            Debug.Log($"*** CLEANUP ORDER with task {i}: {orderEntries[i].Entity}");
                            NPC.CurrentTask currentTask = GetComponent<NPC.CurrentTask>(worker);
                            NPCTask taskManager = GetComponent<NPCTask>(currentTask.Task);
                            ecb.DestroyEntity(orderEntries[i].Entity);
                            NPCTask.CancelTask(ecb, currentTask.Task, taskManager, worker, false);
                            destroyed = true;
                        }
                    }
                    if (!destroyed)
                    {
                        Debug.Log($"*** CLEANUP ORDER {i}: {orderEntries[i].Entity}");
                        ecb.DestroyEntity(orderEntries[i].Entity);
                    }
                    orderBuf.RemoveAt(i);
                    orderEntries = orderBuf.AsNativeArray();
                }
                else
                {
                    i++;
                }
            }

            // Separately cancels the operator's task when it is an operate action on this machine.
            // This stops a worker running the machine even without a matching work order.
            if (HasComponent<Equipment.OperatorFound>(cleanup.MachineEntity))
            {
                Entity worker = GetComponent<Equipment.OperatorFound>(cleanup.MachineEntity).Worker;
                if (HasComponent<NPC.CurrentTask>(worker))
                {
                    var currentTask = GetComponent<NPC.CurrentTask>(worker);
                    if (HasComponent<WorkerActionOperate>(currentTask.Task))
                    {
                        var  operate = GetComponent<WorkerActionOperate>(currentTask.Task);
                        if (operate.Machine == cleanup.MachineEntity)
                        {
                            var taskManager = GetComponent<NPCTask>(currentTask.Task);
                            NPCTask.CancelTask(ecb, currentTask.Task, taskManager, worker, true);
                        }
                    }
                }
            }

            if (HasComponent<ProductionStatus>(cleanup.MachineEntity))
            {
                Equipment.ProductionStatus prodStatus = GetComponent<Equipment.ProductionStatus>(cleanup.MachineEntity);
                // A machine with GrowingArtifact keeps its current State, but every other reset
                // below still applies.
                if (HasComponent<GrowingArtifact>(cleanup.MachineEntity) == false)
                {
                    prodStatus.State = Equipment.ProductionState.Idle;
                }
                
                // Clearing ActiveOrderSerialNumber and swapping Processing, Operating and
                // NeedsOperator for WaitingForInput puts the machine back to waiting. These
                // changes land on playback.
                prodStatus.ActiveOrderSerialNumber = 0;
                ecb.SetComponent(cleanup.MachineEntity, prodStatus);
                ecb.RemoveComponent<Processing>(cleanup.MachineEntity);
                ecb.RemoveComponent<MultiPhaseEquipment.Operating>(cleanup.MachineEntity);
                ecb.RemoveComponent<NeedsOperator>(cleanup.MachineEntity);
                ecb.AddComponent<WaitingForInput>(cleanup.MachineEntity);
                
                // The first InventoryEntities entry is treated as the machine's working inventory.
                // Its items are cleared now, while ChangedThisFrame is set through the command
                // buffer.
                var entities = GetBufferFromEntity<Inventory.InventoryEntities>(false)[cleanup.MachineEntity];
                if (entities.Length > 0 && entities[0].Value != Entity.Null)
                {
                    var refinery = entities[0].Value;
                    var items = GetBufferFromEntity<InventoryUnit>(false)[refinery];
                    items.Clear();
                    Inventory.InventoryHolder inv = GetComponentDataFromEntity<Inventory.InventoryHolder>(true)[refinery];
                    inv.ChangedThisFrame = true;
                    ecb.SetComponent(refinery, inv);
                }
            }

            if(HasComponent<EquipmentStatus>(cleanup.MachineEntity))
            {
                GameEvent.Create(ecb, new EquipmentStatusChange()
                {
                    Equipment = cleanup.MachineEntity,
                    SetStatus = EquipmentStatusType.AllClear
                });
            }

        }).Run();
        // Completes the dependency before the queued changes are played back on the main thread.
        // The TempJob buffer is then disposed.
        Dependency.Complete();
        ecb.Playback(EntityManager);
        ecb.Dispose();
    }
}
