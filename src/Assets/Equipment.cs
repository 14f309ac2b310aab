using System;
using BovineLabs.Event.Systems;
using PixelCrushers;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Serialization;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Properties;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using static Inventory;
using Random = Unity.Mathematics.Random;

/// <summary>
/// Machines and fixtures you can process ingredients with. They need a <see cref="Worker"/> to operate.
///
/// Equipment can be a group of machines in one <see cref="Room"/> of type <see cref="EquipmentRoom"/>, or a single object in other rooms.
///
/// Equipment sometimes has a beam of light coming from it. This part is independent of the the machines' prefabs and created by the <see cref="ProductionLightCreationSystem"/> during runtime.
/// The lights have to be configured in a <see cref="ProductionLightsConfig"/> asset, which should be applicable for all rooms.
/// </summary>
public partial class Equipment
{
    public struct Bottler : IComponentData
    {
    }

    public struct CanHaveOperator : IComponentData
    {
    }

    public struct Cooker : IComponentData
    {
    }

    public struct Disabled : IComponentData
    {
    }

    public struct WaitingForInput : IComponentData
    {
    }

    //============================
    //public methods
    //============================
    public static (Entity, Machine) CreateMachine(string entityPrefabId, float3 initialRoomPosition)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        // Get machine prefab.
        var prefab = EntityPrefabManager.GetPrefab(entityPrefabId);

        // A missing prefab gives Entity.Null and a default Machine. Callers must check for
        // Entity.Null.
        if (prefab == Entity.Null)
        {
            Debug.LogError($"Entity prefab not found: {entityPrefabId}");
            return (Entity.Null, default);
        }

        // Instantiate.
        return InstantiateMachine(prefab, new Vector3(initialRoomPosition.x, initialRoomPosition.y, 0f), Entity.Null);
    }

    //--------------
    public static (Entity, Machine) InstantiateMachine(Entity prefab, Vector3 tilePosition, Entity room)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        // Instantiate machine.
        var machineEntity = em.Instantiate(prefab);

        var name = em.GetComponentData<EntityPrefab>(machineEntity).PrefabName;

        em.SetComponentData(machineEntity, new DebugName(){ Value = name });

        var construction = em.GetComponentData<ConstructionData>(machineEntity);

        // X is offset by half the footprint to centre the machine; a width of 3 shifts it by 1.5
        // tiles.
        em.SetComponentData(machineEntity, new Translation()
        {
            //lock in z position so objects with y offsets aren't randomly smashed into the background
            Value = (Vector3)House.TileBaseToWorld(tilePosition) + new Vector3(construction.Size.x / 2f, 0f, 0.5f)
        } );

        // Add to room content.
        Room.AddContent(em, room, machineEntity, tilePosition, RoomContentType.Equipment);

        var machine = em.GetComponentData<Machine>(machineEntity);

        // Add state component.
        em.AddComponent<EquipmentStatus>(machineEntity);

        // Add input/output inventories.
        var (inputInventory, inputholder) = Inventory.CreateInventory(machineEntity, false, $"{name} Input");
        machine.InputInventory = inputInventory;
        var (outputInventory, outputholder) = Inventory.CreateInventory(machineEntity, true, $"{name} Output");
        machine.OutputInventory = outputInventory;

        em.AddComponent<MachineOutputInventory>(machine.OutputInventory);

        //reduce bottlers to 3 slots as well
        inputholder.MaxSlots = 3;
        outputholder.MaxSlots = 3;
        if (em.HasComponent<Bottler>(machineEntity))
        {
            // BottlerInput marks the input inventory, not the machine itself.
            em.AddComponent<BottlerInput>(machine.InputInventory);
        }

        em.SetComponentData(machine.InputInventory, inputholder);
        em.SetComponentData(machine.OutputInventory, outputholder);

        // Input is added before output, so index 0 is input and index 1 is output. GetInventory
        // relies on this order.
        var inventories = em.GetBuffer<InventoryEntities>(machineEntity);
        inventories.Add(new InventoryEntities(){Value = machine.InputInventory});
        inventories.Add(new InventoryEntities(){Value = machine.OutputInventory});

        // Linking the inventories to the machine means they are destroyed along with it.
        var linkedEntities = em.AddBuffer<LinkedEntityGroup>(machineEntity);
        linkedEntities.Add(new LinkedEntityGroup() { Value = machine.InputInventory });
        linkedEntities.Add(new LinkedEntityGroup() { Value = machine.OutputInventory });

        // New machines start waiting for input with empty order and schematic buffers.
        em.AddComponent<WaitingForInput>(machineEntity);
        em.AddBuffer<ProductionOrder>(machineEntity);
        em.AddBuffer<SchematicLink>(machineEntity);

        // Machine is a copy here, so the inventory entities set above only reach the entity
        // through this write.
        em.SetComponentData(machineEntity, machine);

        return (machineEntity, machine);
    }

    //--------------
    public static void SetInputInventorySlots(Machine machine, params InventoryUnit[] slots)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var inventory = machine.InputInventory;

        // Each unit is added using its own StackCount, so zero-count units add nothing.
        foreach (var item in slots)
        {
            AddItems(inventory, item, item.StackCount);
        }
    }

    //--------------
    public static Entity GetInventory(Entity entity, int index)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var inventories = em.GetBuffer<InventoryEntities>(entity);
        // Throws if the entity has fewer inventories than index + 1.
        return inventories[index].Value;
    }

    //--------------
    public static void CancelProduction(Entity machineEntity)
    {
        Debug.Log($"CancelProduction: {machineEntity}");
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var machine = em.GetComponentData<Machine>(machineEntity);
        em.RemoveComponent<Processing>(machineEntity);
        em.RemoveComponent<OutputBlocked>(machineEntity);
        em.RemoveComponent<NeedsOperator>(machineEntity);

        // Clearing discards all items without a ledger entry.
        var inputItems = em.GetBuffer<InventoryUnit>(machine.InputInventory);
        inputItems.Clear();

        var outputItems = em.GetBuffer<InventoryUnit>(machine.OutputInventory);
        outputItems.Clear();
    }

    //--------------
    public static Entity FindProcessor(Guid groupId, IngredientProcessResult process)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Only prefabs are searched, and the first match in prefab order is returned. Entity.Null
        // is returned when nothing matches.
        var entities = EntityPrefabManager.GetPrefabs(ComponentType.ReadOnly<Machine>());
        var processor = Entity.Null;

        foreach (var entity in entities)
        {
            var machine = em.GetComponentData<Machine>(entity);

            if (machine.IsProcessor && machine.InputIngredientGroupId == groupId && machine.Process == process)
            {
                processor = entity;
                break;
            }
        }

        entities.Dispose();

        return processor;
    }

    //--------------
    public static bool ProcessingEquipmentExistsForIngredient(InventoryUnit item)
    {
        // Not processed in any way.
        if (item.Processes.Value == 0)
            return true;

        var groupId = Database.GetItem<Database.Ingredient>(item.ItemId).GroupId;
        var allProcesses = item.Processes;
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        var query = em.CreateEntityQuery(new EntityQueryDesc()
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<Equipment.Machine>()
            },
            None = new[]{ComponentType.ReadOnly<PlannedForConstruction>(), ComponentType.ReadOnly<UnderConstruction>()}
        });
        var machines = query.ToComponentDataArray<Equipment.Machine>(Allocator.Temp);

        // The loop stops early once every process bit is cleared.
        for (var index = 0; index < machines.Length && allProcesses.Value != 0; index++)
        {
            var machine = machines[index];
            if (machine.IsProcessor)
            {
                if (machine.InputIngredientGroupId == Guid.Empty || machine.InputIngredientGroupId != groupId)
                {
                    allProcesses.SetBits((int) machine.Process, false);
                }
            }
        }

        var result = allProcesses.Value == 0;
        return result;
    }

    /// <summary>
    /// Check available cookers and their production status. If a cooker has
    /// no production order for the same potion at the same time this cooker is
    /// considered free.
    /// </summary>
    /// <param name="potion">The potion.</param>
    /// <param name="cookers">A collection of cookers</param>
    /// <returns>True if a free cooker exists.</returns>
    public static bool CheckFreeCooker(Entity potion, NativeArray<Entity> cookers, EntityManager manager)
    {
        // A cooker counts as free when no order in its queue is for this product. An empty cookers
        // array returns false.
        foreach (var cooker in cookers)
        {
            // Check all available orders. If there is already a production
            // order for the same potion at the same time the cooker is
            // obviously not free.
            var orders = manager.GetBuffer<ProductionOrder>(cooker);
            var isFree = true;

            foreach (var order in orders)
            {
                if (order.Product == potion)
                {
                    isFree = false;
                    break;
                }
            }

            if (isFree)
            {
                return true; //Potion can be produced, cooker is free
            }
        }
        return false;
    }

    /// <summary>
    /// Common processing stuff.
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class ResetStateChanges : SystemBase
    {
        protected override void OnUpdate()
        {
            Entities
                .WithName("Reset_Equipment_State_Changes")
                .ForEach((Entity entity, ref Machine machine) =>
                {
                    // Resetting the flag at the start of every frame means StateChanged only
                    // reports changes made during the current frame.
                    machine.StateChanged = false;
                }).ScheduleParallel();
        }
    }


    /// <summary>
    /// Checks if the production orders of a machine changed. If the queue is empty, production is set to idle,
    /// otherwise ActiveOrderIndex is moved to the position of the active order's serial number.
    /// </summary>
    [UpdateInGroup(typeof(EarlySimulationGroup))]
    public class CheckActiveOrderIndex : SystemBase
    {
        private EntityQuery _query;

        protected override void OnCreate()
        {
            // WithStoreEntityQueryInField fills _query when the system is created. The system then
            // only updates while ProductionChanged entities exist.
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            var ecb = new EntityCommandBuffer(Allocator.TempJob);
            var productionFromEntity = GetComponentDataFromEntity<ProductionStatus>(true);
            var orderFromEntity = GetBufferFromEntity<ProductionOrder>();
            var machineFromEntity = GetComponentDataFromEntity<Machine>(true);

            Entities
                .WithName("CheckActiveOrderIndex")
                .WithStoreEntityQueryInField(ref _query)
                .WithReadOnly(productionFromEntity)
                .WithReadOnly(machineFromEntity)
                .ForEach((in ProductionChanged change ) =>
            {
                var status = productionFromEntity[change.MachineEntity];

                //active
                if (status.ActiveOrderSerialNumber != 0)
                {
                    var orders = orderFromEntity[change.MachineEntity];

                    // An empty queue resets the machine to idle. It also asks for the machine's
                    // work orders to be cleaned up.
                    if (orders.Length == 0)
                    {
                        status.ActiveOrderSerialNumber = 0; //set production to idle
                        status.State = ProductionState.Idle;

                        ecb.SetComponent<ProductionStatus>(change.MachineEntity, status);

                        // ProductionStatus is updated even on entities without a Machine; only the
                        // StateChanged flag needs one.
                        if (machineFromEntity.HasComponent(change.MachineEntity))
                        {
                            var machine = machineFromEntity[change.MachineEntity];
                            machine.StateChanged = true;
                            ecb.SetComponent<Machine>(change.MachineEntity, machine);
                        }

                        GameEvent.Create(ecb, new CleanupWorkOrdersEvent()
                        {
                            MachineEntity = change.MachineEntity
                        });

                        return;
                    }

                    //active order doesn't match queue, find it again so that we don't skip any
                    if (status.ActiveOrderIndex >= orders.Length || orders[status.ActiveOrderIndex].SerialNumber !=
                        status.ActiveOrderSerialNumber)
                    {
                        for (var index = 0; index < orders.Length; index++)
                        {
                            var order = orders[index];
                            if (order.SerialNumber == status.ActiveOrderSerialNumber)
                            {
                                status.ActiveOrderIndex = index;
                                ecb.SetComponent<ProductionStatus>(change.MachineEntity, status);
                            }
                        }
                    }
                }
            })
            .WithBurst()
            .Run();

            // Events created here must not land while other jobs are still changing the same data,
            // so pending work completes before playback.
            base.Dependency.Complete(); //since GameEvent.Create is never scheduled (isn't parallel and burst), it will set the entity as UI visible at the same time the data is being changed 
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }

    /// <summary>
    /// A machine can only have one job doing running at the same time, wait for input, consume ingredient and push result.
    ///
    /// This works for all fixtures in the game. The only difference is that bottlers don't produce an output. Instead
    /// they shove their results into the machine, then moves the item into a crate.
    /// </summary>
    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    public class UpdateProcessingMachines : SystemBase
    {
        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();
        }

        protected override void OnUpdate()
        {
            var time = GetSingleton<GameTime>().Time;
            var deltaTime = World.Time.DeltaTime;
            // The config holds a percentage. A value of 25 becomes 0.25, so a boosted operator
            // works at 1.25 times normal speed.
            var progressBoostBonus = GameManager.Config.workers.workerBoostWorkSpeedBonusPercentage / 100f;
            var secondsPerBlock = GameManager.Config.time.secondsPerProductionBlock;

            var mainEcb = World.GetOrCreateSystem<EquipmentCommandBufferSystem>().CreateCommandBuffer();
            var serial = GetSingleton<GameState>().SerialNumber;

            var inventoryHolderFromEntity = GetComponentDataFromEntity<InventoryHolder>(false);
            var slotsFromEntity = GetBufferFromEntity<InventoryUnit>(false);
            var needsOperatorFromEntity = GetComponentDataFromEntity<NeedsOperator>(true);
            var hasOperatorFromEntity = GetComponentDataFromEntity<HasOperator>(true);
            var workerDataFromEntity = GetComponentDataFromEntity<Worker.State>(true);
            var blocksFromEntity = GetBufferFromEntity<ProcessingBlock>(false);
            var potionCrateSize = GameManager.Config.alchemy.potionCrateSize;
            var statData = World.GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();
            var bottlerFromEntity = GetComponentDataFromEntity<Bottler>(true);
            var contentFromEntity = GetBufferFromEntity<RoomContentEntry>();
            var traitFromEntity = GetBufferFromEntity<WorkerTraitEntry>();
            var traitData = World.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup;
            // The Unity.Mathematics Random rejects a zero seed, so the seed is clamped to at least
            // 1. Because it is built from whole elapsed seconds, every frame in the same second
            // starts from the same seed.
            var random = new Random(math.max(1u, (uint) World.Time.ElapsedTime));
            var productionFromEntity = GetComponentDataFromEntity<ProductionStatus>(true); //used for setting lastProducedOrderIndex when processing ends

            var processingJob = Entities
                .WithName("Update_Processing_Machines")
                .WithNone<OutputBlocked, PlannedForConstruction, UnderConstruction>()
                .WithNativeDisableContainerSafetyRestriction(inventoryHolderFromEntity)
                .WithNativeDisableContainerSafetyRestriction(slotsFromEntity)
                .WithReadOnly(needsOperatorFromEntity)
                .WithReadOnly(hasOperatorFromEntity)
                .WithReadOnly(workerDataFromEntity)
                .WithNativeDisableContainerSafetyRestriction(blocksFromEntity)
                .WithReadOnly(bottlerFromEntity)
                .WithNativeDisableContainerSafetyRestriction(contentFromEntity)
                .WithNativeDisableContainerSafetyRestriction(traitFromEntity)
                .WithReadOnly(traitData)
                .WithReadOnly(productionFromEntity)
                .ForEach((Entity entity, ref Processing processing, ref Machine machine, in RoomContent content) =>
                {
                    // PreviousBlockIndex is taken before Progress advances. The comparison below
                    // then detects whether this frame crossed into a new block.
                    processing.PreviousBlockIndex = processing.CurrentBlockIndex;

                    // Job still running and either no worker is operating, or a worker is busy.
                    if (!needsOperatorFromEntity.HasComponent(entity) || needsOperatorFromEntity.HasComponent(entity) && hasOperatorFromEntity.HasComponent(entity))
                    {
                        var progress = 1f;
                        Entity worker = Entity.Null;

                        if (hasOperatorFromEntity.HasComponent(entity))
                        {
                            worker = hasOperatorFromEntity[entity].Worker;
                            if (workerDataFromEntity[worker].BoostTimeRemaining > 0f)
                            {
                                progress += progressBoostBonus;
                            }
                        }

                        // Progress is measured in blocks, not seconds. For example, with deltaTime
                        // 0.5, secondsPerBlock 5 and a 20% boost, Progress grows by 0.5 / 5 * 1.2
                        // = 0.12 per frame.
                        processing.Progress += deltaTime / secondsPerBlock * progress;
                        var blocks = blocksFromEntity[entity];
                        // Flooring gives the block that Progress is inside. A Progress of 2.7
                        // means block 2 is running.
                        var blockIndex = (int) math.floor(processing.Progress);

                        // Only one event is raised per frame. It names the block that was current
                        // at the start of the frame, even if a long frame crosses more than one
                        // block boundary.
                        if (blockIndex > processing.PreviousBlockIndex)
                        {
                            //the block finished while processing, so tell the order system the block is complete
                            GameEvent.Create(mainEcb, new WorkBlockFinishedEvent()
                            {
                                MachineEntity = entity,
                                BlockIndex = blockIndex >= blocks.Length ? processing.PreviousBlockIndex | (1 << 16) : processing.PreviousBlockIndex, //if block exceeds blocks, use end index
                                IsActiveBlock = blocks[processing.PreviousBlockIndex].NeedsOperator
                            });
                            machine.StateChanged = true; //signals jobsite system that ui needs to be updated
                        }

                        // Done processing result. Wait for input now.
                        if (blockIndex >= blocks.Length)
                        {
                            //guaranteed to finish blocks, don't need the operator anymore
                            mainEcb.RemoveComponent<NeedsOperator>(entity);

                            //create result
                            InventoryUnit result;
                            if (!machine.IsProcessor)
                            {
                                //bottlers use the base mixture as output, this gets replaced with Potion using a UI interaction
                                result = machine.Output;
                                result.SerialNumber = serial++; //give result a new serial number
                                // Output is cleared once it becomes the result. A blocked result
                                // is restored to it by the blocked job.
                                machine.Output = default;

                                if (bottlerFromEntity.HasComponent(entity))
                                {
                                    result.IsCrate = true;
                                    result.CrateSize = potionCrateSize;
                                }
                            }
                            else
                            {
                                //processors can output the same ingredient as they start with after processing, this doesn't catch bottler setup due to results being designated after the machine begins processing
                                result = processing.Ingredient;
                                result.SerialNumber = serial++;
                            }

                            // A default Process adds no processing bit to the result.
                            if (machine.Process != default)
                            {
                                result.Processes.SetBits((int) machine.Process, true);
                            }

                            var wasBlocked = false;

                            if (machine.OutputInventory != Entity.Null)
                            {
                                // Check if we can store the item.
                                var inventory = inventoryHolderFromEntity[machine.OutputInventory];
                                // Only the base result is checked for space. Bonus and Scrounger
                                // copies are added below without a separate check.
                                if (!HasEnoughSpace(inventory, slotsFromEntity[machine.OutputInventory], result))
                                {
                                    Debug.Log($"*** BLOCKED {entity}");
                                    // The result is parked in OutputBlocked and Processing stays
                                    // on the entity. The WithNone filter then keeps this machine
                                    // out of the processing job until the blocked job clears it.
                                    mainEcb.AddComponent(entity, new OutputBlocked { PendingResult = result });
                                    machine.StateChanged = true; //signals jobsite system that ui needs to be updated
                                    wasBlocked = true;

                                    GameEvent.Create(mainEcb, new EquipmentStatusChange()
                                    {
                                        Equipment = entity,
                                        SetStatus = EquipmentStatusType.OutputBlocked
                                    });
                                }
                            }

                            if (!wasBlocked)
                            {
                                Debug.Log($"*** END PROCESSING {result.ItemId} {result.Processes.Value} {result.ResultItemId}");

                                // Machine done processing and pushed result.
                                if (machine.OutputInventory != Entity.Null)
                                {
                                    // At least one item is produced, even when NumOutputItems is
                                    // zero or negative. With NumOutputItems 2, a bonus hit and a
                                    // Scrounger hit, four items are added one at a time.
                                    var itemCount = math.max(1, machine.NumOutputItems);

                                    //check Bonus Output stat
                                    var entries = contentFromEntity[content.Room];
                                    var bonusOutputChance = Stats.GetModifier(statData, entries, StatType.EquipmentOutputBonusChance);
                                    // NextFloat returns a value in [0, 1), so the bonus stat is
                                    // read as a fraction. A value of 0.1 gives a 10% chance.
                                    if (random.NextFloat() < bonusOutputChance)
                                    {
                                        itemCount++;
                                    }

                                    // Scrounger trait can add one more item
                                    if (result.Type == InventoryUnitType.Ingredient && worker != Entity.Null)
                                    {
                                        var data = traitFromEntity[worker];
                                        WorkerTraits.GetValues(traitData, data, WorkerTrait.Scrounger,
                                            out var boostChance, out var attenuateBonus);

                                        // This roll covers 0 to 100, so the Scrounger chance is
                                        // read as a percentage. This differs from the bonus stat
                                        // above.
                                        var roll = random.NextFloat(0f, 100f);
                                        if (roll < boostChance)
                                        {
                                            itemCount++;
                                        }
                                    }

                                    var sum = 0;
                                    for (var count = 0; count < itemCount; count++)
                                    {
                                        var r = result;
                                        // Every stored copy gets its own serial number. The copy
                                        // sent in EndProcessingEvent keeps the serial assigned
                                        // when the result was built.
                                        r.SerialNumber = serial++;
                                        // The ledger amount is the total returned by AddItems, not
                                        // itemCount.
                                        sum += AddItems(inventoryHolderFromEntity, slotsFromEntity, machine.OutputInventory, r, 1);
                                    }

                                    // assume that all potions produced are going to inventory
                                    if (result.ItemType == InventoryItemType.Potion ||
                                        result.Type == InventoryUnitType.Ingredient)
                                    {
                                        Ledger.CreateTransaction(mainEcb, new Ledger.TransactionEvent
                                        {
                                            Category = Ledger.TransactionCategory.Items,
                                            Type = Ledger.TransactionType.ItemsProduced,
                                            ItemType = result.Type,
                                            DatabaseId = result.ItemId,
                                            IngredientProcesses = result.Processes,
                                            Amount = sum
                                        });
                                    }
                                }

                                // Swapping Processing for WaitingForInput hands the machine back
                                // to UpdateWaitingMachines on the next frame.
                                mainEcb.RemoveComponent<Processing>(entity);
                                mainEcb.AddComponent<WaitingForInput>(entity);

                                //send event that processing finished, give ingredient so subsystems can use it, like advancing the orderindex
                                GameEvent.Create(mainEcb, new EndProcessingEvent()
                                {
                                    MachineEntity = entity,
                                    Machine = machine,
                                    Output = result,
                                    OrderSerialNumber = processing.OrderSerialNumber
                                });

                                //set to Idle
                                if (productionFromEntity.HasComponent(entity))
                                {
                                    var production = productionFromEntity[entity];
                                    production.State = ProductionState.Idle;
                                    // LastProducedSerialNumber takes the order serial, which is 0
                                    // for bottlers that started without an order.
                                    production.LastProducedSerialNumber = processing.OrderSerialNumber; //used for clearing the output after the last item has been used
                                    mainEcb.SetComponent(entity, production);
                                }

                                machine.StateChanged = true; //signals jobsite system that ui needs to be updated
                            }
                        }
                        else
                        {
                            processing.CurrentBlockIndex = blockIndex;
                        }
                    }
                })
                .WithBurst()
                .Schedule(Dependency);

            // Both jobs write through the same lookups with safety checks disabled. Chaining them
            // through Dependency keeps them from running at the same time.
            Dependency = JobHandle.CombineDependencies(processingJob, Dependency);

            // Processing is never removed here. On the next frame the processing job sees Progress
            // still past the last block and runs the finishing step again. For non-processors,
            // that step reads the result back from the restored machine.Output.
            var blockedJob = Entities
                .WithName("Check_Blocked_Machines")
                .WithNone<PlannedForConstruction, UnderConstruction>()
                .WithReadOnly(inventoryHolderFromEntity)
                .WithNativeDisableContainerSafetyRestriction(slotsFromEntity)
                .ForEach((Entity entity, ref Machine machine, in OutputBlocked blocked) =>
                {
                    var result = blocked.PendingResult;
                    if (HasEnoughSpace(inventoryHolderFromEntity[machine.OutputInventory], slotsFromEntity[machine.OutputInventory], result))
                    {
                        Debug.Log($"*** NOT BLOCKED, END");
                        mainEcb.RemoveComponent<OutputBlocked>(entity);
                        machine.Output = result;
                        GameEvent.Create(mainEcb, new EquipmentStatusChange()
                        {
                            Equipment = entity,
                            SetStatus = EquipmentStatusType.AllClear
                        });

                        //forces job site info to update again, since the machine might be waiting for an operator and have to print that at the same time you'd like to know it's blocked
                        machine.StateChanged = true; //signals jobsite system that ui needs to be updated
                    }
                })
                .WithBurst()
                .Schedule(Dependency);

            Dependency = JobHandle.CombineDependencies(blockedJob, Dependency);
        }
    }

    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    [UpdateAfter(typeof(UpdateProcessingMachines))]
    public class UpdateWaitingMachines : SystemBase
    {
        private EntityQuery _query;

        protected override void OnCreate()
        {
            // The stored query limits updates to frames where machines with ProductionStatus exist
            // outside construction.
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            var ecb = World.GetOrCreateSystem<EquipmentCommandBufferSystem>().CreateCommandBuffer();
            var time = GetSingleton<GameTime>().Time;

            Entities
                .WithName("Update_Waiting_Machines")
                .WithStoreEntityQueryInField(ref _query)
                .WithNone<Processing, PlannedForConstruction, UnderConstruction>()
                .ForEach((Entity entity, ref Machine machine, ref ProductionStatus status) =>
                {
                    if (status.State == ProductionState.StorageBlocked)
                    {
                        return;
                    }

                    // bottlers can run empty at the start, letting the game know they're ready to work until a potion has been made
                    // order index in this case sits at 0 while waiting for ingredients
                    if (!HasComponent<Bottler>(entity) && status.State == ProductionState.Idle)
                    {
                        return;
                    }

                    // Process only if there are non-empty slots left.
                    var inputInventory = GetBuffer<InventoryUnit>(machine.InputInventory);
                    bool processStart = true;

                    if (HasComponent<Cooker>(entity))
                    {
                        // Cooker - all non-empty slots.
                        if (inputInventory.Length == 0)
                        {
                            processStart = false;
                        }
                        else
                        {
                            for (int slot = 0; slot < inputInventory.Length; slot++)
                            {
                                var item = inputInventory[slot];
                                if (item.StackCount <= 0f)
                                {
                                    processStart = false;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Since items populate the machine based on processing steps (bottlers are for finished potions,
                        // processors are unfinished ingredients) there is no need to check if the operation can be done
                        // only if the input bucket is non empty
                        processStart = FindFirstNonEmptySlot(inputInventory) != -1;
                    }

                    // These two branches only fire when the waiting state actually flips. A
                    // machine already in the matching state is left as is.
                    if (HasComponent<WaitingForInput>(entity) && processStart)
                    {
                        // Item available.
                        ecb.RemoveComponent<WaitingForInput>(entity);

                        // The first block decides whether an operator is requested right away.
                        // This index requires at least one ProcessingBlock.
                        if (GetBuffer<ProcessingBlock>(entity)[0].NeedsOperator)
                        {
                            ecb.AddComponent(entity, new NeedsOperator()
                            {
                                Timestamp = time,
                                Priority = machine.TaskPriority
                            });
                        }

                        status.State = ProductionState.Working;
                        machine.StateChanged = true; //signals jobsite system that ui needs to be updated


                    }

                    else if (!HasComponent<WaitingForInput>(entity) && !processStart)
                    {
                        // Inputs missing.
                        ecb.AddComponent<WaitingForInput>(entity);
                        ecb.RemoveComponent<NeedsOperator>(entity);
                        status.State = ProductionState.Working; //used to be  ProductionState.Idle? but results in not being flagged as waiting for input
                        machine.StateChanged = true; //signals jobsite system that ui needs to be updated
                    }
                })
                .WithBurst()
                .Schedule();
        }
    }


    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    [UpdateAfter(typeof(UpdateWaitingMachines))]
    public class StartMachines : SystemBase
    {
        protected override void OnUpdate()
        {
            var ecb = World.GetOrCreateSystem<EquipmentCommandBufferSystem>().CreateCommandBuffer();
            var inventoryHolderFromEntity = GetComponentDataFromEntity<InventoryHolder>(false);
            var slotsFromEntity = GetBufferFromEntity<InventoryUnit>(false);

            Entities
                .WithName("Start_Processing_Machines")
                .WithNone<PlannedForConstruction, UnderConstruction>()
                .WithNone<WaitingForInput, Processing>()
                .WithNativeDisableContainerSafetyRestriction(slotsFromEntity)
                .WithNativeDisableContainerSafetyRestriction(inventoryHolderFromEntity)
                .ForEach((Entity entity, ref Machine machine,
                    ref DynamicBuffer<BaseProcessingBlock> baseBlocks, ref DynamicBuffer<ProcessingBlock> blocks) =>
                {
                    // Needs an operator but does not have one assigned.
                    if (HasComponent<NeedsOperator>(entity) && !HasComponent<HasOperator>(entity))
                    {
                        return;
                    }

                    // Look for first non-empty ingredient and remove it from input.
                    var slots = slotsFromEntity[machine.InputInventory];

                    //new items get pushed into the input while currently processing, they're only fetched after the current batch is finished
                    if (HasComponent<Cooker>(entity))
                    {
                        // One ItemsUsed entry is logged per non-empty slot. This matches
                        // RemoveFromAllSlots taking one item from each.
                        foreach (var item in slotsFromEntity[machine.InputInventory])
                        {
                            if (item.StackCount > 0)
                            {
                                Ledger.CreateTransaction(ecb, new Ledger.TransactionEvent
                                {
                                    Category = Ledger.TransactionCategory.Items,
                                    Type = Ledger.TransactionType.ItemsUsed,
                                    ItemType = item.Type,
                                    DatabaseId = item.ItemId,
                                    IngredientProcesses = item.Processes,
                                    Amount = 1
                                });
                            }
                        }

                        // Cooker - remove one of each item.
                        RemoveFromAllSlots(inventoryHolderFromEntity, slotsFromEntity, machine.InputInventory, 1);
                        // Cooker runs carry no Ingredient, and their OrderSerialNumber is 0.
                        ecb.AddComponent(entity, new Processing { Progress = 0f });
                        GameEvent.Create(ecb, new StartProcessingEvent
                        {
                                MachineEntity = entity,
                                Machine = machine
                        });
                        machine.StateChanged = true; //signals jobsite system that ui needs to be updated
                        Debug.Log($"*** START PROCESSING (multi)");

                    }
                    else
                    {
                        var firstIngredientIndex = FindFirstNonEmptySlot(slots);
                        if (firstIngredientIndex != -1)
                        {
                            var firstIngredient = slots[firstIngredientIndex];
                            Ledger.CreateTransaction(ecb, new Ledger.TransactionEvent
                            {
                                Category = Ledger.TransactionCategory.Items,
                                Type = Ledger.TransactionType.ItemsUsed,
                                ItemType = firstIngredient.Type,
                                DatabaseId = firstIngredient.ItemId,
                                IngredientProcesses = firstIngredient.Processes,
                                Amount = 1
                            });

                            // The input is removed immediately, while Processing is only added at
                            // command buffer playback.
                            RemoveItems(inventoryHolderFromEntity, slotsFromEntity, machine.InputInventory, slots[firstIngredientIndex], 1);

                            //currently processing
                            GameEvent.Create(ecb, new StartProcessingEvent()
                            {
                                MachineEntity = entity,
                                Machine = machine,
                                Ingredient = firstIngredient
                            });


                            //bottlers start processing before an order is available, then the serial number stays 0
                            var serialNumber = 0;
                            if (HasComponent<ProductionStatus>(entity))
                            {
                                serialNumber = GetComponent<ProductionStatus>(entity).ActiveOrderSerialNumber;
                            }

                            ecb.AddComponent(entity, new Processing
                            {
                                Ingredient = firstIngredient,
                                Progress = 0f,
                                OrderSerialNumber = serialNumber
                            });

                            // Set new result.
                            if (HasComponent<Bottler>(entity) && firstIngredient.ItemType == InventoryItemType.Mixture)
                            {
                                Debug.Log($"START BOTTLER {firstIngredient.ResultItemId}");
                                firstIngredient = InventoryUnit.MakeItem(firstIngredient.ResultItemId, itemType: InventoryItemType.Potion);
                            }
                            else
                            {
                                firstIngredient.Processes.SetBits((int) machine.Process, true);
                            }

                            // Output describes what is being made, not stock, so its stack count
                            // is zeroed.
                            firstIngredient.StackCount = 0;
                            machine.Output = firstIngredient;

                            machine.StateChanged = true; //signals jobsite system that ui needs to be updated
                            Debug.Log($"*** START PROCESSING {entity}");
                        }
                    }
                })
                .WithBurst()
                .Schedule();
        }
    }



    /// <summary>
    /// Update processing state of non-bottlers.
    /// </summary>
    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    [UpdateAfter(typeof(StartMachines))]
    public class UpdateNeedsOperatorStatus : SystemBase
    {
        protected override void OnUpdate()
        {
            var blocksFromEntity = GetBufferFromEntity<ProcessingBlock>(false);
            var time = GetSingleton<GameTime>().Time;

            var mainEcb = World.GetOrCreateSystem<EquipmentCommandBufferSystem>().CreateCommandBuffer();

            // for with requests.
            Entities
              .WithName("Request_Machine_Operator")
              .WithNone<NeedsOperator, WaitingForInput>()
              .WithNone<PlannedForConstruction, UnderConstruction>()
              .WithNativeDisableContainerSafetyRestriction(blocksFromEntity)
              .ForEach((Entity entity, ref Processing processing, ref Machine machine) =>
              {
                  // NeedsOperator is requested when the current block needs one. WithNone keeps
                  // this from re-adding it every frame.
                  if (blocksFromEntity[entity][processing.CurrentBlockIndex].NeedsOperator)
                  {
                      //just shove it in there now, let the operator schedule pick it up when they're available
                      mainEcb.AddComponent(entity, new NeedsOperator()
                      {
                          Timestamp = time,
                          Priority = machine.TaskPriority
                      });
                      machine.StateChanged = true; //signals jobsite system that ui needs to be updated
                  }
              })
              .WithBurst()
              .Schedule();

            // for null requests - no operator required.
            Entities
              .WithName("Free_Machine_Operator")
              .WithAll<NeedsOperator>()
              .WithNone<PlannedForConstruction, UnderConstruction>()
              .WithNativeDisableContainerSafetyRestriction(blocksFromEntity)
              .ForEach((Entity entity, ref Processing processing, ref Machine machine) =>
              {
                  // This job is the counterpart to the one above. It drops the request once the
                  // machine moves into a block that runs on its own.
                  if (!blocksFromEntity[entity][processing.CurrentBlockIndex].NeedsOperator)
                  {
                      // Disengage.
                      mainEcb.RemoveComponent<NeedsOperator>(entity);
                      machine.StateChanged = true; //signals jobsite system that ui needs to be updated
                  }
              })
              .WithBurst()
              .Schedule();
        }
    }

    //============================
    //components
    //============================

    /// <summary>
    /// Output of a machine. Should be <see cref="Bottler"/> or <see cref="Processor"/>.
    /// </summary>
    public struct Machine : IComponentData
    {
        /// <summary>
        /// Processors do their processing in-place and *add* a processing stage value to the input item.
        /// This is independent from the actual processing steps which are represented as an array of booleans, where
        /// each value determines whether a processing block NeedsOperator. How 'the workers' see it is just the final
        /// cooking result when the last block has been done. So, only indicate that this machine is a processor to
        /// 'add' results to ingredient items instead of replacing them.
        /// </summary>
        public bool IsProcessor;

        public Guid InputIngredientGroupId;
        public InventoryUnit Output;
        public IngredientProcessResult Process;
        public Entity InputInventory;
        public Entity OutputInventory;

        /// <summary>
        /// Indicates whether something changed regarding the machine's processing or inventory state.
        /// </summary>
        public bool StateChanged;
        public int SkillLevel;
        public WorkerTrait WorkloadPerk;

        [DontCreateProperty]
        public FixedList64<bool> BaseProcessingBlocks;
        public float3 WorkerAnchorOffset;
        public float TaskPriority;

        public int NumOutputItems;
    }

    public struct BaseProcessingBlock : IBufferElementData
    {
        public bool NeedsOperator;
    }

    /// <summary>
    /// Animations for different equipment tasks
    /// </summary>
    public struct OperatorAnimation : IComponentData
    {
        [DontCreateProperty]
        public FixedString64 StartWorkAnimation; //start shaking the machine
        [DontCreateProperty]
        public FixedString64 WorkAnimation; //shaking the machine, no dash icon
        [DontCreateProperty]
        public FixedString64 StopWorkAnimation; //unused in ingredient processing, character has a single task to do that regardless of standing position
        [DontCreateProperty]
        public FixedString64 StartOperateAnimation; //operator interacted with machine, show sparkle
        [DontCreateProperty]
        public FixedString64 StopOperateAnimation; //disable sparkle
        public bool SetStartStopSorting;
        [DontCreateProperty]
        public FixedString64 StartStopSortingGroup;
        public int StartStopSortingOrder;
    }



    /// <summary>
    /// Something that NeedsOperator.
    /// </summary>
    public struct NeedsOperator : IComponentData
    {
        public float Timestamp;
        public float Priority;
    }

    /// <summary>
    /// Machine Entity has an operator.
    /// </summary>
    public struct HasOperator : IComponentData
    {
        public Entity Worker;
    }

    public struct AssignedOperator : IComponentData
    {
        public Entity Worker;
    }

    public struct OperatorFound : IComponentData
    {
        public Entity Worker;
    }

    public struct Processing : IComponentData
    {
        public InventoryUnit Ingredient;
        /// <summary>
        /// Measured in blocks. The machine finishes when Progress reaches the number of
        /// ProcessingBlocks.
        /// </summary>
        public float Progress;
        public int PreviousBlockIndex;
        public int CurrentBlockIndex;
        /// <summary>
        /// This is 0 for cooker runs and for bottlers started before an order existed.
        /// </summary>
        public int OrderSerialNumber;
    }

    public struct ProcessingBlock : IBufferElementData
    {
        public bool NeedsOperator;
    }

    public struct OutputBlocked : IComponentData
    {
        /// <summary>
        /// This result is restored into Machine.Output once the output inventory has room.
        /// </summary>
        public InventoryUnit PendingResult;
    }

    public enum ProductionState
    {
        Idle = 0,
        Working = 1,
        StorageBlocked = 2
    }

    public struct ProductionStatus : IComponentData
    {
        public ProductionState State;
        /// <summary>
        /// This is kept pointing at the order whose serial is ActiveOrderSerialNumber.
        /// </summary>
        public int ActiveOrderIndex;
        public int NextOrderIndex;
        public int ActiveOrderSerialNumber; //tries to find this serial number in the order queue
        public int LastProducedSerialNumber; //indicates the last order that finished a production run
        public bool KeepIndexes; //don't increment index when processing has ended
    }

    public struct RequiredSkill : IComponentData
    {
        public Worker.SkillType Skill;
        public int MinimumLevel;
    }

    public struct StartProcessingEvent : IComponentData
    {
        public Entity MachineEntity;
        public Machine Machine;

        public InventoryUnit Ingredient;
    }


    public struct EndProcessingEvent : IComponentData
    {
        public Entity MachineEntity;
        public Machine Machine;

        public InventoryUnit Output;
        public int OrderSerialNumber;
    }

    public struct WorkBlockFinishedEvent : IComponentData
    {
        public Entity ConstructionTask;
        public Entity MachineEntity;
        public int BlockIndex;
        public bool IsActiveBlock;
    }
}
