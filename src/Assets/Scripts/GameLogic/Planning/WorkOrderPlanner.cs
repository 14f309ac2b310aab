/*
 * Turns the current inventory state into delivery work orders and withdraws cancelled ones. Each
 * work order is an entity with a WorkOrder component, mirrored by a WorkOrderEntry in a buffer on
 * the single WorkOrderList entity, and the static finders scan that buffer to keep orders from
 * being created twice. CancelWorkOrders runs before CreateWorkOrders in the planning group. It
 * tells any worker who holds the order, clears the order's notification, and removes its entry
 * from the buffer at once. CreateWorkOrders then runs five creation passes in a fixed order. Both
 * systems record entity creation, destruction and buffer appends in a PlanningCommandBufferSystem
 * command buffer. Those changes take effect only when that system plays back, so every duplicate
 * check in a frame sees the buffer as it stood before that frame's new orders.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Assertions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

using AK.Wwise;
using BovineLabs.Event.Systems;

using Random = Unity.Mathematics.Random;

public partial class WorkOrderPlanner
{
    /// <summary>
    /// Scans the buffer in order and returns the index of the first entry whose SerialNumber
    /// matches, or -1 when none does; callers test for -1 before creating an order, and the scan
    /// runs once per inventory slot examined.
    /// </summary>
    public static int FindOrderWithSerial(DynamicBuffer<WorkOrderEntry> entries, int serialNumber)
    {
        for (int i=0; i<entries.Length; i++)
        {
            if (entries[i].SerialNumber == serialNumber)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns the index of the first entry whose Item is equal to the given unit under
    /// InventoryUnit.Equals, or -1 if there is none; the target inventory is not considered.
    /// </summary>
    public static int FindOrderWithItem(DynamicBuffer<WorkOrderEntry> entries, InventoryUnit item)
    {
        for (int i=0; i<entries.Length; i++)
        {
            var order = entries[i];

            if (order.Item.Equals(item))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Same linear scan, but an entry matches only if both its Item and its TargetInventory match.
    /// The restocking passes use it, so one item can have pending orders for several inventories
    /// but only one per inventory.
    /// </summary>
    public static int FindOrderWithItemAndTarget(DynamicBuffer<WorkOrderEntry> entries, InventoryUnit item, Entity target)
    {
        for (int i=0; i<entries.Length; i++)
        {
            var order = entries[i];

            if (order.Item.Equals(item) && entries[i].TargetInventory == target)
            {
                return i;
            }
        }
        return -1;
    }

    [UpdateInGroup(typeof(PlanningSystemGroup))]
    [UpdateBefore(typeof(CreateWorkOrders))]
    public partial class CancelWorkOrders : SystemBase
    {
        /// <summary>
        /// Filled by WithStoreEntityQueryInField with the query the ForEach below runs over:
        /// entities carrying WorkOrder together with WorkOrder.Cancel.
        /// </summary>
        private EntityQuery _query;

        /// <summary>
        /// Runs on the main thread with Run, so the order buffer can be edited directly while
        /// structural changes wait in the command buffer.
        /// </summary>
        protected override void OnUpdate()
        {
            // Commands recorded here are applied when PlanningCommandBufferSystem plays back, so
            // the destroyed order entities and the added or removed components are not visible
            // during this loop.
            var ecb = World.GetExistingSystem<PlanningCommandBufferSystem>().CreateCommandBuffer();

            // GetSingletonEntity requires exactly one WorkOrderList entity; its buffer is the
            // shared index of all orders.
            var orderList = GetSingletonEntity<WorkOrderList>();
            var orderBuffer = GetBuffer<WorkOrderEntry>(orderList);

            // Read once per update and used as the timestamp of the NPC.Idle added to a worker
            // whose order is cancelled.
            float gameTime = GetSingleton<GameTime>().Time;

            Entities
                .WithStoreEntityQueryInField(ref _query)
                .WithAll<WorkOrder.Cancel>()
                .ForEach(
                    (
                        Entity orderEntity,
                        in WorkOrder order
                    ) =>
                    {
                        // Set only when an assigned worker also has a current task; it decides
                        // below whether the order entity is destroyed or kept.
                        bool alreadyWorking = false;

                        // Inform the worker of the cancellation.
                        if (GetComponentDataFromEntity<WorkOrder.IsAssigned>(true).HasComponent(orderEntity))
                        {
                            var worker = GetComponentDataFromEntity<WorkOrder.IsAssigned>(true)[orderEntity].Worker;

                            // An assigned worker without an NPC.CurrentTask is not treated as
                            // working, so the order falls through to destruction.
                            if (GetComponentDataFromEntity<NPC.CurrentTask>(true).HasComponent(worker))
                            {
                                Debug.Log($"*** CANCEL ORDER: {orderEntity}");

                                var task = GetComponentDataFromEntity<NPC.CurrentTask>(true)[worker];
                                // The worker's task entity loses NPCTask.Idle and receives
                                // NPCTask.Cancel with RemoveWorkOrder set, so the cancellation
                                // travels through the task rather than through this system.
                                ecb.RemoveComponent<NPCTask.Idle>(task.Task);

                                ecb.AddComponent(task.Task, new NPCTask.Cancel()
                                {
                                    RemoveWorkOrder = true
                                });

                                // The worker is put into NPC.Idle stamped with the current game
                                // time.
                                ecb.AddComponent(worker, new NPC.Idle()
                                {
                                    Timestamp = gameTime
                                });

                                alreadyWorking = true;
                            }
                        }

                        // Only orders that raised a notification have one to withdraw;
                        // NotificationUserId identifies which notification the event removes.
                        if (order.IsNotified)
                        {
                            // Remove the notification event.
                            GameEvent.Create<NotificationEvent>(ecb, new NotificationEvent()
                            {
                                RemoveNotification = true,
                                UserId = order.NotificationUserId
                            }, lateUpdate: true);

                            // Clear the machine's status, if it has one.
                            var em = GetComponentDataFromEntity<EquipmentStatus>(true);

                            // The status reset is raised only if order.Machine has
                            // EquipmentStatus. Orders that never set Machine, such as the
                            // bottler-to-storage orders created below, hold Entity.Null and fail
                            // this test.
                            if (em.HasComponent(order.Machine))
                            {
                                GameEvent.Create<EquipmentStatusChange>(ecb, new EquipmentStatusChange()
                                {
                                    Equipment = order.Machine,
                                    SetStatus = EquipmentStatusType.AllClear
                                });
                            }
                        }

                        // Orders nobody is working on are destroyed through the command buffer, so
                        // the entity still exists until playback.
                        if (!alreadyWorking)
                        {
                            Debug.Log($"*** DESTROY ORDER: {orderEntity}");
                            ecb.DestroyEntity(orderEntity);
                        }
                        else
                        {
                            // We must allow workers who are already working on an order to proceed with
                            // it else they might get stuck. We just have to make sure they start to *Idle*
                            // because we just removed their entry from the order buffer.
                            ecb.RemoveComponent<WorkOrder.Cancel>(orderEntity);
                        }

                        // The entry is removed in both branches, directly rather than through the
                        // command buffer. CreateWorkOrders, which runs after this system,
                        // therefore no longer finds the order and may plan a new one for the same
                        // item in the same frame.
                        for (int k=0; k<orderBuffer.Length; k++)
                        {
                            if (orderBuffer[k].Entity == orderEntity)
                            {
                                // Only the first entry pointing at this order entity is removed,
                                // because the loop breaks right after the removal.
                                orderBuffer.RemoveAt(k);

                                // RemoveAt could invalidate our buffer reference, so we need to reset it again.
                                orderBuffer = GetBufferFromEntity<WorkOrderEntry>()[orderList];

                                break;
                            }
                        }
                    })
                .Run();
        }
    }

    [UpdateInGroup(typeof(PlanningSystemGroup))]
    public partial class CreateWorkOrders : SystemBase
    {
        /// <summary>
        /// Query over inventories tagged Inventory.BottlerInput, built in OnCreate.
        /// </summary>
        EntityQuery _bottlerInputQuery;
        /// <summary>
        /// Selects bottler machines that are neither planned for construction nor under
        /// construction; OnUpdate reads their Machine components to find bottler input inventories.
        /// </summary>
        EntityQuery _bottlerQuery;

        protected override void OnCreate()
        {
            _bottlerQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{
                    ComponentType.ReadOnly<Equipment.Bottler>(),
                    ComponentType.ReadOnly<Equipment.Machine>()
                },
                None = new ComponentType[]
                {
                    // Might have been disabled to allow for placement.
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>()
                }
            });
            _bottlerInputQuery = GetEntityQuery(
                ComponentType.ReadOnly<Inventory.BottlerInput>()
            );
        }

        /// <summary>
        /// Gathers the game time, the order list and the read-only inventory lookups once into
        /// JobData, builds the bottler input list, and then runs the creation passes. The bottler
        /// passes come first so that the TempJob arrays can be disposed before the passes that do
        /// not need them.
        /// </summary>
        protected override void OnUpdate()
        {
            var ecb = World.GetExistingSystem<PlanningCommandBufferSystem>().CreateCommandBuffer();

            // JobData is a struct passed by value to each pass, but its DynamicBuffer and lookup
            // fields are handles, so every pass reads the same order buffer and inventories.
            JobData data = new JobData();

            data.gameTime = GetSingleton<GameTime>().Time;
            data.orderList = GetSingletonEntity<WorkOrderList>();
            data.orderBuffer = GetBuffer<WorkOrderEntry>(data.orderList);

            // The inventory lookups are all taken read-only. The passes only read inventories
            // here, and every change goes through the command buffer.
            data.inventoryLookup = new Inventory.LookupData();
            data.inventoryLookup.holders = GetComponentDataFromEntity<Inventory.InventoryHolder>(true);
            data.inventoryLookup.slots = GetBufferFromEntity<InventoryUnit>(isReadOnly: true);
            data.inventoryLookup.filters = GetBufferFromEntity<Inventory.Filter>(true);
            data.inventoryLookup.filterIds = GetBufferFromEntity<Inventory.FilterId>(true);

            // The ingredient group cache comes from InitializeInventorySystem and is handed to
            // Inventory helpers through the lookup data.
            data.inventoryLookup.ingredientGroups = World.GetExistingSystem<Inventory.InitializeInventorySystem>().IngredientGroupCache;

            // Element i of bottlerInputs is the input inventory of bottler i. Both arrays are
            // TempJob allocations, disposed right after the two passes that use them.
            var bottlers = _bottlerQuery.ToComponentDataArray<Equipment.Machine>(Allocator.TempJob);
            var bottlerInputs = new NativeArray<Entity>(bottlers.Length, Allocator.TempJob);

            for(int i=0; i<bottlers.Length; i++)
            {
                bottlerInputs[i] = bottlers[i].InputInventory;
            }

            // Cooker and alchemy lab outputs are planned first. Mixtures that find a bottler with
            // space are sent straight there, and the rest are sent to a warehouse.
            CreateCookerOutputOrders(ecb, data, bottlerInputs);
            // Mixtures already sitting in warehouses are then sent to bottlers that still have
            // free slots.
            MoveMixtureToBottlers(ecb, data, bottlerInputs);

            bottlers.Dispose();
            bottlerInputs.Dispose();

            // The remaining passes do not need the bottler list: first cabinet restocking, then
            // bottler output to storage, then restocking of machine inputs.
            CreateCabinetRestockingOrders(ecb, data);

            CreateBottlerToStorageOrders(ecb, data);

            CreateProductionRestockOrders(ecb, data);
        }

        /// <summary>
        /// Builds a table of free input slots per bottler and then walks every warehouse slot. Each
        /// mixture without an order is assigned to the bottler with the most remaining capacity,
        /// and that bottler's count is lowered by one. The walk stops as soon as no bottler has
        /// room.
        /// </summary>
        void MoveMixtureToBottlers(EntityCommandBuffer ecb, JobData data, NativeArray<Entity> bottlerInputs)
        {
            var inventoryComponents = GetComponentDataFromEntity<Inventory.InventoryHolder>(isReadOnly: false);

            // Go through each bottler and build a capacity table.
            var bottlerCapacities = new NativeHashMap<Entity, int>(128, Allocator.TempJob);

            foreach (var inventoryEntity in bottlerInputs)
            {
                // Capacity is the number of free slots minus the number of pending orders aimed at
                // this inventory. For example, MaxSlots 4 with 1 slot used and 2 orders pending
                // gives 4 - 1 - 2 = 1.
                int capacity = inventoryComponents[inventoryEntity].MaxSlots - data.inventoryLookup.slots[inventoryEntity].Length;

                // Subtract the already-existing work orders for this inventory.
                foreach (var order in data.orderBuffer)
                {
                    if (order.TargetInventory == inventoryEntity)
                    {
                        capacity--;
                    }
                }

                // Only inventories with a positive count enter the table, so full or
                // oversubscribed bottlers (0 or negative) are never chosen.
                if (capacity > 0)
                {
                    bottlerCapacities.Add(inventoryEntity, capacity);
                }
            }

            // With no free bottler slots, the warehouse scan and its array allocation are skipped
            // entirely.
            if (bottlerCapacities.Count() > 0)
            {
                // Go through all the warehouses now.
                var worldInventories = World.GetExistingSystem<NPCDeliverItems>().warehouseInventoriesQuery.ToEntityArray(Allocator.TempJob);
                
                // Both loops also test the table's Count, so scanning ends the moment the last
                // bottler entry is removed.
                for (int i=0; i<worldInventories.Length && bottlerCapacities.Count() > 0; i++)
                {
                    var inventory = data.inventoryLookup.slots[worldInventories[i]];

                    for (int j=0; j<inventory.Length && bottlerCapacities.Count() > 0; j++)
                    {
                        // Mixtures can be in stacks of more than one (more than one unit of a particular mixture).
                        if (
                            inventory[j].ItemType == InventoryItemType.Mixture &&
                            inventory[j].StackCount > 0 &&
                            FindOrderWithSerial(data.orderBuffer, inventory[j].SerialNumber) == -1
                        )
                        {
                            WorkOrder newOrder = new WorkOrder();

                            newOrder.Timestamp = data.gameTime;
                            newOrder.Priority = GameManager.Config.workers.deliveryTaskPriority;
                            newOrder.Type = WorkOrder.OrderType.DeliverItems;
                            newOrder.Item = inventory[j];

                            newOrder.FromInventory = worldInventories[i];

                            // Every value in the non-empty table is positive, so the strict
                            // comparison always picks a key and toInventory never stays
                            // Entity.Null. For example, with A:2 and B:3, B is chosen and drops to
                            // 2. On the next tie, whichever key the map yields first is kept.
                            Entity toInventory = Entity.Null;
                            int highestCapacity = 0;

                            // Find which bottler has the highest capacity?
                            foreach (var kvp in bottlerCapacities)
                            {
                                if (kvp.Value > highestCapacity)
                                {
                                    toInventory = kvp.Key;
                                    highestCapacity = kvp.Value;
                                }
                            }

                            newOrder.ToInventory = toInventory;
                            // In this pass both ToInventory and Machine hold the bottler's input
                            // inventory entity, and the entry's Machine does too.
                            newOrder.Machine = toInventory;

                            // Subtract one from the capacity for this inventory.
                            bottlerCapacities[toInventory] -= 1;

                            // If this bottler can no longer accept deliveries, remove the entry.
                            if (bottlerCapacities[toInventory] == 0)
                            {
                                bottlerCapacities.Remove(toInventory);
                            }

                            // The entity is deferred until playback. Using it in AppendToBuffer on
                            // the same command buffer is remapped to the real entity when the
                            // buffer plays back.
                            var order = ecb.CreateEntity();
                            ecb.AddComponent<WorkOrder>(order, newOrder);
                            ecb.AddComponent<DebugName>(order, new DebugName
                            {
                                Value = "Work Order: Mixture -> Bottler"
                            });

                            // The entry records the serial number, so later frames skip this
                            // warehouse slot through FindOrderWithSerial.
                            ecb.AppendToBuffer(data.orderList, new WorkOrderEntry()
                            {
                                Type = newOrder.Type,
                                Entity = order,
                                Item = inventory[j],
                                SerialNumber = inventory[j].SerialNumber,
                                TargetInventory = newOrder.ToInventory,
                                Machine = toInventory
                            });
                        }
                    }
                }

                // Disposal is tied to the system's Dependency handle, so the array is released
                // once the jobs it depends on complete.
                worldInventories.Dispose(Dependency);
            }

            // The capacity table is disposed whether or not the warehouse scan ran.
            bottlerCapacities.Dispose();
        }

        /// <summary>
        /// For each cooker or alchemy lab, looks at the output inventory and gives every non-empty
        /// slot without an order by serial a delivery order. A mixture goes to a bottler input with
        /// space if Inventory.FindInventoryWithSpace finds one; anything else goes to a warehouse.
        /// </summary>
        void CreateCookerOutputOrders(EntityCommandBuffer ecb, JobData data, NativeArray<Entity> bottlerInputs)
        {
            float deliveryPriority = GameManager.Config.workers.deliveryTaskPriority;

            Entities
                .WithName("Create_Cooker_Output_Orders")
                .WithReadOnly(data.inventoryLookup)
                .WithReadOnly(data.orderBuffer)
                .WithAny<Equipment.Cooker, AlchemyLab>()
                .WithAll<Inventory.InventoryEntities>()
                .ForEach(
                    (
                        Entity entity,
                        in DynamicBuffer<Inventory.InventoryEntities> inventories
                    ) =>
                    {
                        // Element 1 of InventoryEntities is taken as the output inventory.
                        // CreateProductionRestockOrders uses element 0 as an alchemy lab's input,
                        // so the buffer must hold at least two entries.
                        var outputInventory = inventories[1].Value;

                        var inventory = data.inventoryLookup.slots[outputInventory];

                        for (int i=0; i<inventory.Length; i++)
                        {
                            // The serial number is cast to int to match the helper's parameter and
                            // the entry's SerialNumber field.
                            if (inventory[i].StackCount != 0 &&
                                FindOrderWithSerial(data.orderBuffer, (int)inventory[i].SerialNumber) == -1)
                            {
                                    var work = ecb.CreateEntity();

                                    WorkOrder newOrder = new WorkOrder();

                                    newOrder.Timestamp = data.gameTime;
                                    newOrder.Priority = deliveryPriority;
                                    newOrder.Type = WorkOrder.OrderType.DeliverItems;
                                    newOrder.Item = inventory[i];
                                    newOrder.FromInventory = outputInventory;
                                    newOrder.Machine = entity;

                                    Entity candidate = Entity.Null;

                                    // Only mixtures are offered to bottlers; for every other item
                                    // candidate stays Entity.Null and the warehouse branch is
                                    // taken.
                                    if (inventory[i].ItemType == InventoryItemType.Mixture)
                                    {
                                        candidate = Inventory.FindInventoryWithSpace(inventory[i], bottlerInputs, data.inventoryLookup);
                                    }

                                    if (candidate != Entity.Null)
                                    {
                                        // A Fixed delivery names its destination in ToInventory.
                                        // The warehouse branch leaves ToInventory as Entity.Null,
                                        // and the order carries only the Warehouse delivery type.
                                        newOrder.DeliveryToType = NPCTaskDeliver.InventoryType.Fixed;
                                        newOrder.ToInventory = candidate;

                                        ecb.AddComponent<DebugName>(work, new DebugName
                                        {
                                            Value = "Work Order: Cooker -> Bottler"
                                        });
                                    }
                                    else
                                    {
                                        // Either we can't put it in a bottler because they're all full, or it's just a random item to deliver (like a bookshelf).
                                        Debug.Log($"COOKER -> WAREHOUSE {inventory[i].SerialNumber}");

                                        // This could potentially deliver things like bookshelves to other machines, since
                                        // it's not different than just going to a warehouse...
                                        newOrder.DeliveryToType = NPCTaskDeliver.InventoryType.Warehouse;

                                        ecb.AddComponent<DebugName>(work, new DebugName
                                        {
                                            Value = "Work Order: Cooker -> Warehouse"
                                        });
                                    }

                                    ecb.AddComponent<WorkOrder>(work, newOrder);

                                    // The entry keeps the order's serial number and the producing
                                    // machine, which is enough for the serial-based duplicate
                                    // check in later frames.
                                    ecb.AppendToBuffer(data.orderList, new WorkOrderEntry()
                                    {
                                        Type = newOrder.Type,
                                        Entity = work,
                                        SerialNumber = (int)inventory[i].SerialNumber,
                                        Machine = entity
                                    });
                                }
                            }
                        })
                   .Run();
        }

        /// <summary>
        /// For open or restockable storage units that are not closed, planned or under
        /// construction, every occupied slot holding less than a crate gets an order for one full
        /// crate. A slot is skipped when its product is a stockpile product or an order for the
        /// same item and inventory already exists.
        /// </summary>
        void CreateCabinetRestockingOrders(EntityCommandBuffer ecb, JobData data)
        {
            // Slots whose ItemId is the empty Guid hold no item and are skipped.
            var emptyGuid = Guid.Empty;

            // Stacks at or above the crate size are skipped. With a crate size of 10, a stack of 4
            // gets one crate of 10, and a stack of 10 gets no order.
            var crateSize = GameManager.Config.alchemy.potionCrateSize;

            // The database maps an ItemId to its product entry; the entry's entity is used for the
            // stockpile check below.
            var inventoryDB = InventoryDatabase.GetDatabase();

            float deliveryPriority = GameManager.Config.workers.deliveryTaskPriority;

            Entities
                .WithName("Restock_Cabinets")
                .WithReadOnly(data.inventoryLookup)
                .WithReadOnly(inventoryDB)
                .WithReadOnly(data.orderList)
                .WithAny<Storage.OpenToCustomers, Inventory.Restockable>()
                .WithNone<Storage.Closed, PlannedForConstruction, UnderConstruction>()
                .WithAll<Storage.StorageUnit>()
                .ForEach(
                    (
                        Entity storageEntity,
                        in Storage.StorageUnit storage
                    ) =>
                    {
                        if (GetComponentDataFromEntity<RoomContentBuilt>(true).HasComponent(storageEntity))
                        {
                            // Artificial storage units do not restock from player inventory.
                            return;
                        }

                        var inventory = data.inventoryLookup.slots[storage.Inventory];

                        foreach (var unit in inventory)
                        {
                            if (unit.ItemId == emptyGuid)
                            {
                                continue;
                            }

                            if (unit.StackCount >= crateSize)
                            {
                                continue;
                            }

                            var productEntity = inventoryDB[unit.ItemId].entity;

                            // If this is a stockpile product then restock is not allowed. The player must place them individually.
                            if (GetComponentDataFromEntity<StockpileProduct>(true).HasComponent(productEntity))
                            {
                                continue;
                            }

                            // Look for existing work orders which might match this, and if we don't find one then make one.
                            if (FindOrderWithItemAndTarget(data.orderBuffer, unit, storage.Inventory) != - 1)
                            {
                                continue;
                            }


                            var order = ecb.CreateEntity();

                            WorkOrder newOrder = new WorkOrder();

                            newOrder.Timestamp = data.gameTime;
                            newOrder.Priority = deliveryPriority;
                            newOrder.Type = WorkOrder.OrderType.DeliverItems;

                            // We'll set the items to crate-size so we won't have to ever bring smaller amounts of ingredients for
                            // restocking.
                            newOrder.Item = unit;
                            // The order item becomes a single crate of crateSize units, so one
                            // delivery always brings a whole crate.
                            newOrder.Item.IsCrate = true;
                            newOrder.Item.StackCount = 1;
                            newOrder.Item.CrateSize = crateSize;

                            // Deliver the item from a warehouse or from a machine output inventory. Only restock is allowed to pull
                            // items from machine outputs.
                            newOrder.DeliveryFromType = NPCTaskDeliver.InventoryType.WarehouseAndOutputs;

                            // No FromInventory is set; DeliveryFromType gives only the kind of
                            // source the delivery may use.
                            newOrder.ToInventory = storage.Inventory;
                            newOrder.Machine = storageEntity;

                            ecb.AddComponent<WorkOrder>(order, newOrder);
                            ecb.AddComponent<DebugName>(order, new DebugName
                            {
                                Value = "Work Order: Restock"
                            });

                            ecb.AppendToBuffer(data.orderList, new WorkOrderEntry()
                            {
                                Type = newOrder.Type,
                                Entity = order,
                                Item = unit,
                                TargetInventory = storage.Inventory,
                                Machine = storageEntity
                            });
                        }
                    })
                 .Run();
        }

        /// <summary>
        /// Every non-empty slot in a bottler's output inventory that has no order by serial number
        /// gets an order to deliver it to a warehouse. No target inventory or machine is set on
        /// these orders.
        /// </summary>
        void CreateBottlerToStorageOrders(EntityCommandBuffer ecb, JobData data)
        {
            float deliveryPriority = GameManager.Config.workers.deliveryTaskPriority;

            Entities
                .WithName("Create_Bottler_To_Storage_Orders")
                .WithReadOnly(data.inventoryLookup)
                .WithReadOnly(data.orderBuffer)
                .WithAll<Equipment.Bottler, Equipment.Machine>()
                .WithNone<PlannedForConstruction, UnderConstruction>()
                .ForEach(
                    (
                        Entity entity,
                        in Equipment.Machine machine
                    ) =>
                    {
                        // Bottlers planned for or under construction are excluded by WithNone, so
                        // only finished machines are read.
                        var inventory = data.inventoryLookup.slots[machine.OutputInventory];

                        foreach (var unit in inventory)
                        {
                            if (unit.StackCount != 0 &&
                                FindOrderWithSerial(data.orderBuffer, (int)unit.SerialNumber) == -1)
                            {
                                var order = ecb.CreateEntity();

                                WorkOrder newOrder = new WorkOrder();

                                newOrder.Timestamp = data.gameTime;
                                newOrder.Priority = deliveryPriority;
                                newOrder.Type = WorkOrder.OrderType.DeliverItems;
                                newOrder.DeliveryToType = NPCTaskDeliver.InventoryType.Warehouse;
                                newOrder.Item = unit;
                                newOrder.FromInventory = machine.OutputInventory;

                                ecb.AddComponent<WorkOrder>(order, newOrder);
                                ecb.AddComponent<DebugName>(order, new DebugName
                                {
                                    Value = "Work Order: Potion -> Warehouse"
                                });

                                // The entry carries the serial number used by the duplicate check,
                                // but no Machine and no TargetInventory.
                                ecb.AppendToBuffer(data.orderList, new WorkOrderEntry()
                                {
                                    Type = newOrder.Type,
                                    Entity = order,
                                    Item = newOrder.Item,
                                    SerialNumber = (int)unit.SerialNumber
                                });
                            }
                        }
                    })
                 .Run();
        }

        /// <summary>
        /// For machines and alchemy labs that are waiting for input, not disabled and in the
        /// Working state, every input slot whose StackCount has reached 0 gets an order for one
        /// unit of that item. This happens unless an order for the same item and input inventory is
        /// already pending.
        /// </summary>
        void CreateProductionRestockOrders(EntityCommandBuffer ecb, JobData data)
        {
            float deliveryPriority = GameManager.Config.workers.deliveryTaskPriority;

            Entities
                .WithName("Restock_Production")
                .WithReadOnly(data.inventoryLookup)
                .WithReadOnly(data.orderList)
                .WithNone<Equipment.Disabled>()
                .WithAny<Equipment.Machine, AlchemyLab>()
                .WithAll<Equipment.WaitingForInput>()
                .ForEach(
                    (
                        Entity machineEntity,
                        ref Equipment.ProductionStatus production
                    ) =>
                {
                    // Waiting machines in any state other than Working get no restock orders.
                    if (production.State != Equipment.ProductionState.Working)
                    {
                        return;
                    }

                    Entity iEntity;
                    bool alchemy = false;

                    // A Machine's input comes from Machine.InputInventory, and an alchemy lab's
                    // input is element 0 of its InventoryEntities buffer. The final return covers
                    // entities with neither component and keeps iEntity definitely assigned.
                    if (GetComponentDataFromEntity<Equipment.Machine>(true).HasComponent(machineEntity))
                    {
                        var machine = GetComponentDataFromEntity<Equipment.Machine>(true)[machineEntity];
                        iEntity = machine.InputInventory;

                    }
                    else if (GetComponentDataFromEntity<AlchemyLab>(true).HasComponent(machineEntity))
                    {
                        alchemy = true;
                        iEntity = GetBufferFromEntity<Inventory.InventoryEntities>()[machineEntity][0].Value;
                    }
                    else
                    {
                        return;
                    }


                    var inventory = data.inventoryLookup.slots[iEntity];

                    for (int i = 0; i < inventory.Length; i++)
                    {
                        // An input slot left at StackCount 0 still holds the item it needs, which
                        // gives the item to order; a slot that still has stock is left alone.
                        if (inventory[i].StackCount == 0 &&
                            FindOrderWithItemAndTarget(data.orderBuffer, inventory[i], iEntity) == -1)
                        {
                            WorkOrder newOrder = new WorkOrder();

                            newOrder.Priority = deliveryPriority;
                            newOrder.Timestamp = data.gameTime;
                            newOrder.Type = WorkOrder.OrderType.DeliverItems;
                            newOrder.DeliveryFromType = NPCTaskDeliver.InventoryType.WarehouseAndOutputs;
                            newOrder.Machine = machineEntity;
                            newOrder.Item = inventory[i];
                            // The copied item is set to a count of 1, so each order brings a
                            // single unit. Three emptied slots give three separate orders.
                            newOrder.Item.StackCount = 1;

                            newOrder.ToInventory = iEntity;

                            var order = ecb.CreateEntity();
                            ecb.AddComponent<WorkOrder>(order, newOrder);

                            // TargetInventory is recorded so that FindOrderWithItemAndTarget stops
                            // this slot from being ordered again in later frames.
                            ecb.AppendToBuffer(data.orderList, new WorkOrderEntry()
                            {
                                Type = newOrder.Type,
                                Entity = order,
                                Machine = machineEntity,
                                Item = newOrder.Item,
                                TargetInventory = iEntity
                            });

                            if (alchemy)
                            {
                                ecb.AddComponent<DebugName>(order, new DebugName
                                {
                                    Value = "Work Order: Restock Alchemy Lab"
                                });
                            }
                            else
                            {
                                ecb.AddComponent<DebugName>(order, new DebugName
                                {
                                    Value = "Work Order: Restock Machine"
                                });
                            }
                        }
                    }
                })
            .Run();
        }

        /// <summary>
        /// Bundles the per-frame values that all creation passes share into one parameter: the game
        /// time, the order list entity and its buffer, and the inventory lookups.
        /// </summary>
        private struct JobData
        {
            public float gameTime;
            public Entity orderList;
            public DynamicBuffer<WorkOrderEntry> orderBuffer;
            public Inventory.LookupData inventoryLookup;
        }
    }
}
