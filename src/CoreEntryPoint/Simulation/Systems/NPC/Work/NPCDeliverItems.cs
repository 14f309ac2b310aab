/*
 * Turns each newly active delivery task into a queue of NPC actions, and settles the worker's
 * carried items when the task ends or is cancelled. Each update takes a snapshot of the entities
 * from four filtered inventory queries, plus the inventory lookups, into a DeliveryData that three
 * chained jobs share. The first job resolves the source and destination inventories and appends
 * Move/GetItem/Move/PutItem actions. The second finishes idle tasks whose action buffer has
 * emptied, and the third handles tasks tagged for cancellation. Structural changes go through the
 * NPC command buffer, and the snapshot arrays are freed only after the scheduled jobs complete.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class NPCDeliverItems : SystemBase
{
    /// <summary>
    /// Open inventory holders, excluding closed storage and buildings under construction; the other
    /// three queries add a shop, warehouse, or warehouse-or-machine-output requirement on top of
    /// the same filters.
    /// </summary>
    public EntityQuery allInventoriesQuery;
    public EntityQuery shopInventoriesQuery;
    public EntityQuery warehouseInventoriesQuery;
    public EntityQuery warehouseAndOutputsInventoriesQuery;

    /// <summary>
    /// Per-update snapshot passed by value into the jobs; the four arrays are TempJob allocations
    /// that must be disposed exactly once, either immediately or after a job handle.
    /// </summary>
    public struct DeliveryData : System.IDisposable
    {
        public NativeArray<Entity> allInventories;
        public NativeArray<Entity> shopInventories;
        public NativeArray<Entity> warehouseInventories;
        public NativeArray<Entity> warehouseAndOutputsInventories;

        public Inventory.LookupData inventoryLookup;

        public void Dispose()
        {
            allInventories.Dispose();
            shopInventories.Dispose();
            warehouseInventories.Dispose();
            warehouseAndOutputsInventories.Dispose();
        }

        /// <summary>
        /// Defers freeing until inputDeps completes, so jobs still reading the arrays keep valid
        /// memory.
        /// </summary>
        public void Dispose(JobHandle inputDeps)
        {
            allInventories.Dispose(inputDeps);
            shopInventories.Dispose(inputDeps);
            warehouseInventories.Dispose(inputDeps);
            warehouseAndOutputsInventories.Dispose(inputDeps);
        }
    }

    /// <summary>
    /// Overwrites all four arrays with fresh TempJob allocations and refreshes the lookups; calling
    /// it twice on the same data without disposing in between leaks the earlier arrays.
    /// </summary>
    public void GetDeliveryData(ref DeliveryData data)
    {
        data.allInventories =
            allInventoriesQuery.ToEntityArray(Allocator.TempJob);
        data.shopInventories =
            shopInventoriesQuery.ToEntityArray(Allocator.TempJob);
        data.warehouseInventories =
            warehouseInventoriesQuery.ToEntityArray(Allocator.TempJob);
        data.warehouseAndOutputsInventories =
            warehouseAndOutputsInventoriesQuery.ToEntityArray(Allocator.TempJob);

        GetInventoryLookupData(ref data.inventoryLookup);
    }

    protected override void OnCreate()
    {
        allInventoriesQuery = GetEntityQuery(
        new EntityQueryDesc
        {
            All = new[] { ComponentType.ReadOnly<Inventory.InventoryHolder>(), ComponentType.ReadOnly<Inventory.OpenInventory>() },
            None = new[] { ComponentType.ReadOnly<Storage.Closed>(), ComponentType.ReadOnly<UnderConstruction>() }
        }
    );

        shopInventoriesQuery = GetEntityQuery(
            new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Inventory.InventoryHolder>(), ComponentType.ReadOnly<Inventory.OpenInventory>(), ComponentType.ReadOnly<Inventory.ShopInventory>() },
                None = new[] { ComponentType.ReadOnly<Storage.Closed>(), ComponentType.ReadOnly<UnderConstruction>() }
            }
        );

        warehouseInventoriesQuery = GetEntityQuery(
            new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Inventory.InventoryHolder>(), ComponentType.ReadOnly<Inventory.OpenInventory>(), ComponentType.ReadOnly<Inventory.WarehouseInventory>() },
                None = new[] { ComponentType.ReadOnly<Storage.Closed>(), ComponentType.ReadOnly<UnderConstruction>() }
            }
        );

        // Any means a holder qualifies with the warehouse tag, the machine-output tag, or both.
        warehouseAndOutputsInventoriesQuery = GetEntityQuery(
            new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Inventory.InventoryHolder>(), ComponentType.ReadOnly<Inventory.OpenInventory>() },
                Any = new[] { ComponentType.ReadOnly<Inventory.WarehouseInventory>(), ComponentType.ReadOnly<Inventory.MachineOutputInventory>() },
                None = new[] { ComponentType.ReadOnly<Storage.Closed>(), ComponentType.ReadOnly<UnderConstruction>() }
            }
        );
    }

    /// <summary>
    /// Rebuilds result from scratch with the pocket inventory of every entity matched by the
    /// AssignOrders worker query, in query order.
    /// </summary>
    public void GetWorkerInventories(ref NativeList<Entity> result)
    {
        result.Clear();
        var workerQuery = World.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
        foreach (var state in workerQuery.ToComponentDataArray<NPC.State>(Allocator.Temp))
        {
            result.Add(state.Inventory);
        }
    }

    /// <summary>
    /// Slots and holders are fetched with write access and the pallet, filter and filter-id lookups
    /// read-only; ingredient groups come from the cache owned by InitializeInventorySystem.
    /// </summary>
    public void GetInventoryLookupData(ref Inventory.LookupData data)
    {
        data.slots = GetBufferFromEntity<InventoryUnit>(false);
        data.holders = GetComponentDataFromEntity<Inventory.InventoryHolder>(false);
        data.isLoadingPallet = GetComponentDataFromEntity<LoadingPallet>(true);
        data.filters = GetBufferFromEntity<Inventory.Filter>(true);
        data.filterIds = GetBufferFromEntity<Inventory.FilterId>(true);
        data.ingredientGroups = World.GetExistingSystem<Inventory.InitializeInventorySystem>().IngredientGroupCache;
    }

    protected override void OnUpdate()
    {
        // Get jobcontrolled commandbuffer
        var commandBufferSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
        // One buffer is shared by all three jobs; its playback is held back until Dependency
        // through AddJobHandleForProducer at the end of the update.
        var ecb = commandBufferSystem.CreateCommandBuffer();

        // Unity.Mathematics.Random rejects a zero seed, so the seed is drawn from 1 up to
        // int.MaxValue - 1.
        var random = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(1, int.MaxValue));
        var data = new DeliveryData();
        GetDeliveryData(ref data);

        // Runs once per task: every path except the early cancel adds Initialized, so the WithNone
        // filter excludes the task on later updates.
        Entities
            .WithName("Resolve_From_NPCDeliverItems")
            .WithAll<NPCTask.Active, NPC.Action, NPCTaskDeliver, NPCTask>()
            .WithNone<NPCTask.Initialized>()
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions,
                ref NPCTaskDeliver deliver, in NPCTask task) =>
            {

                if ((deliver.State & NPCTaskDeliver.DeliveryState.HasItem) == 0)
                {
                    UnityEngine.Debug.Log($"*** !HasItem {taskEntity}");
                    // PreResolved means FromInventory and ToInventory were set beforehand, so the
                    // search is skipped and the preset entities are used as they are.
                    if ((deliver.State&NPCTaskDeliver.DeliveryState.PreResolved)==0)
                    { 
                        // A FromType outside these three leaves FromInventory unchanged.
                        if (deliver.FromType == NPCTaskDeliver.InventoryType.Shop)
                        {
                            deliver.FromInventory =
                                Inventory.FindInventoryWithStock(deliver.Item, data.shopInventories, data.inventoryLookup.slots);
                        }
                        else if (deliver.FromType == NPCTaskDeliver.InventoryType.Warehouse)
                        {
                            deliver.FromInventory =
                                Inventory.FindInventoryWithStock(deliver.Item, data.warehouseInventories, data.inventoryLookup.slots);
                        }
                        else if (deliver.FromType == NPCTaskDeliver.InventoryType.WarehouseAndOutputs)
                        {
                            deliver.FromInventory =
                                Inventory.FindInventoryWithStock(deliver.Item, data.warehouseAndOutputsInventories, data.inventoryLookup.slots);
                        }
                    }

                    if (deliver.FromInventory != Entity.Null)
                    {
                        // Walk to the building that owns the source inventory, then take the item
                        // from the inventory itself.
                        actions.Add(new NPC.Action
                        {
                            Type = NPC.ActionType.Move,
                            Target1 = data.inventoryLookup.holders[deliver.FromInventory].Owner
                        });

                        actions.Add(new NPC.Action
                        {
                            Type = NPC.ActionType.GetItem,
                            Target1 = deliver.FromInventory,
                            Item = deliver.Item
                        });

                        // Clearing HasDestination forces the destination block below to run in
                        // this same pass, so the Move/PutItem pair is always queued after the
                        // GetItem pair.
                        deliver.State &= ~NPCTaskDeliver.DeliveryState.HasDestination;
                        deliver.State |= NPCTaskDeliver.DeliveryState.HasItem;

                        ecb.AddComponent<NPCTask.Idle>(taskEntity);
                    }
                    else
                    {
                        // No source found: the task is cancelled, and the return skips destination
                        // resolution, the PreResolved clear and the Initialized tag.
                        NPCTask.CancelTask(ecb, taskEntity, task, task.Owner, true, false);
                        return;
                    }
                }

                //resolve destination
                if ((deliver.State & NPCTaskDeliver.DeliveryState.HasDestination) == 0)
                {
                    UnityEngine.Debug.Log($"*** !HasDestination {deliver.State} {taskEntity}");
                    if ((deliver.State&NPCTaskDeliver.DeliveryState.PreResolved)==0)
                    { 
                        // Reset first so that a ToType other than Shop or Warehouse,
                        // WarehouseAndOutputs included, ends with no destination and reaches the
                        // cancel branch.
                        deliver.ToInventory = Entity.Null;
                        if (deliver.ToType == NPCTaskDeliver.InventoryType.Shop)
                        {
                            deliver.ToInventory = Inventory.FindInventoryWithSpace(deliver.Item, data.shopInventories, data.inventoryLookup);
                        }
                        else if (deliver.ToType == NPCTaskDeliver.InventoryType.Warehouse)
                        {
                            // Warehouses use the randomized best-inventory search; shops use the
                            // plain space search.
                            deliver.ToInventory = Inventory.FindBestInventoryWithSpace(deliver.Item, data.warehouseInventories, data.inventoryLookup, random);
                        }
                    }

                    if (deliver.ToInventory != Entity.Null)
                    {
                        actions.Add(new NPC.Action
                        {
                            Type = NPC.ActionType.Move,
                            Target1 = data.inventoryLookup.holders[deliver.ToInventory].Owner
                        });

                        actions.Add(new NPC.Action
                        {
                            Type = NPC.ActionType.PutItem,
                            Target1 = deliver.ToInventory,
                            Item = deliver.Item
                        });

                        ecb.AddComponent<NPCTask.Idle>(taskEntity);

                        deliver.State |= NPCTaskDeliver.DeliveryState.HasDestination;
                    }
                }

                // PreResolved is consumed once, so any later resolution searches normally.
                deliver.State &= ~NPCTaskDeliver.DeliveryState.PreResolved;

                //cancel
                if (deliver.FromInventory == Entity.Null || deliver.ToInventory == Entity.Null)
                {
                    if (task.WorkOrder != Entity.Null)
                    {
                        ecb.AddComponent<WorkOrder.Cancel>(task.WorkOrder);
                    }
                    else
                    {
                        NPCTask.CancelTask(ecb, taskEntity, task, task.Owner, true, false);
                        actions.Clear();
                    }
                }
                else
                {
                    // Both ends are resolved, so the task becomes the owner's current task.
                    ecb.AddComponent(task.Owner, new NPC.CurrentTask {Task = taskEntity});
                   
                }

                ecb.AddComponent<NPCTask.Initialized>(taskEntity);
            }) .Schedule();

        // An idle task with an empty action buffer is treated as a completed delivery: the
        // worker's pockets are emptied, carrying is cleared, an Idle animation event is raised and
        // the task is finished.
        Entities
            .WithName("Create_move_actions_on_NPCDeliverItems")
            .WithAll<NPCTask.Active, NPCTask.Idle, NPC.Action, NPCTaskDeliver, NPCTask>()
            .WithNone<NPCTask.Finished>()
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions,
                in NPCTaskDeliver deliver, in NPCTask task)
                => {
                    if (actions.Length == 0)
                    {
                        var state = GetComponent<NPC.State>(task.Owner);
                        state.IsCarrying = false;
                        // state is passed by value and EmptyPockets does not change it, so the
                        // copy with IsCarrying cleared is what gets written back.
                        EmptyPockets(task.Owner, state, deliver, data);                            
                        ecb.SetComponent(task.Owner,state);
                        
                        GameEvent.Create(ecb,new AnimationChange                            
                        {
                            Entity=task.Owner, 
                            Flags = AnimationUpdateFlags.Skin,
                            Animation = "Idle",
                            IsCarrying = false,
                            }, true);
                        NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, true);
                    }
                })
            .Schedule();
            
        // Cancel is handled whether or not the task is Active or Idle; the flag passed to
        // FinishTask is the inverse of cancel.RemoveWorkOrder.
        Entities
            .WithName("Finalize_or_cancel_move_actions_on_NPCDeliverItems")
            .WithAll<NPC.Action, NPCTaskDeliver, NPCTask,NPCTask.Cancel>()
            .ForEach((Entity taskEntity, 
                ref NPCTaskDeliver deliver,
            ref DynamicBuffer<NPC.Action> actions,
                in NPCTask task,
                in NPCTask.Cancel cancel)                    
                =>{
                        UnityEngine.Debug.Log($"*** CANCEL DELIVERY {taskEntity} {task.Owner}");
                    actions.Clear(); 
                    
                    var state = GetComponent<NPC.State>(task.Owner);
                    EmptyPockets(task.Owner, state, deliver, data);
                    state.IsCarrying = false;
                    ecb.SetComponent(task.Owner,state);
                    GameEvent.Create(ecb,new AnimationChange                            
                    {
                        Entity=task.Owner, 
                        Flags = AnimationUpdateFlags.Skin,
                        Animation = "Idle",
                        IsCarrying = false,
                    }, true);
                    // Removing Cancel stops this job from matching the same task again on the next
                    // update.
                    ecb.RemoveComponent<NPCTask.Cancel>(taskEntity);
                    NPCTask.FinishTask(ecb, taskEntity, task.Owner, ! cancel.RemoveWorkOrder, true);
                })
            .Schedule();

        // Dependency now covers all three jobs, so both the buffer playback and the disposal below
        // wait for them.
        commandBufferSystem.AddJobHandleForProducer(Dependency);
        data.Dispose(Dependency);
    }

    /// <summary>
    /// Moves every stack in the worker's pocket to a warehouse with space, or, when none has space,
    /// back to the source inventory if it still has a slot buffer; stacks moved only in part stay
    /// in the pocket, and empty slots are removed at the end.
    /// </summary>
    private static void EmptyPockets(Entity worker, NPC.State state, NPCTaskDeliver deliver, DeliveryData data)
    {
        // The NativeArray views the buffer directly, so it is fetched again after every full move
        // that can reshape the buffer.
        var pocket = data.inventoryLookup.slots[state.Inventory].AsNativeArray();        
        
        // i advances only when the slot at i was not fully moved, so after a full move the same
        // index is read again from the refreshed array; e.g. with stacks [5,3], moving all 5
        // rereads index 0, which then holds either the shifted 3 or an emptied slot that is
        // skipped.
        for (var i = 0; i < pocket.Length;)
        {
            var unit = pocket[i];
            var needItem = true;
                       
            if (unit.StackCount > 0 )
            {
                var inventoryWithSpace = Inventory.FindInventoryWithSpace(unit, data.warehouseInventories, data.inventoryLookup);
                
                // A warehouse that takes only part of the stack does not trigger the fallback to
                // the source inventory.
                if (inventoryWithSpace != Entity.Null)
                {   
                    var moved = Inventory.MoveItems(data.inventoryLookup.holders, data.inventoryLookup.slots, state.Inventory, inventoryWithSpace, unit, unit.StackCount);
                    if (moved>=unit.StackCount)
                    {
                        pocket = data.inventoryLookup.slots[state.Inventory].AsNativeArray();                               
                      
                        needItem = false;
                    }
                }
                else if (deliver.FromInventory!=Entity.Null && data.inventoryLookup.slots.HasComponent(deliver.FromInventory))
                {
                    var moved = Inventory.MoveItems(data.inventoryLookup.holders, data.inventoryLookup.slots, state.Inventory, deliver.FromInventory, unit, unit.StackCount);
                                                 
                    if (moved>=unit.StackCount)
                    {       
                        pocket = data.inventoryLookup.slots[state.Inventory].AsNativeArray();                               
                     
                        needItem = false;
                    }
                   
                }
            }

            if (needItem)
            {
                i++;
            }
        }          
        var remaining = data.inventoryLookup.slots[state.Inventory];
        // Walking backwards keeps the indices of slots not yet checked valid as RemoveAt shifts
        // later elements down.
        for (var j = remaining.Length - 1; j >= 0; j--)
        {
            if (remaining[j].StackCount <= 0)
            {
                remaining.RemoveAt(j);
            }
        }
    }
}
