/*
 * Picks, on each planning update, which production order each matched machine that is not Working
 * should run next, and loads that machine's input inventory so work can start. OnUpdate gathers
 * storage lookups into a capture, copies it into CycleProductionOrderJob and runs the job
 * synchronously over the machines matched by CreateProductionQuery. For each machine the job
 * repeats the current order or walks the orders round-robin, skipping orders whose storage target
 * is already met, and queues component writes and ProductionChanged events in a command buffer.
 * After playback, cooker orders that had no schematic get one assigned through EntityManager.
 * Public helpers expose the same storage checks and TempJob snapshots to other code.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Profiling;
using UnityEngine.Profiling;
using static Equipment;
using BovineLabs.Event.Systems;
using Unity.Transforms;
using CodeGeneratedJobForEach = Unity.Entities.CodeGeneratedJobForEach;

[UpdateInGroup(typeof(PlanningSystemGroup))]
[UpdateAfter(typeof(CleanupWorkOrders))]
public partial class CycleProductionOrder : SystemBase
{
    /// <summary>
    /// Same query as _productionQuery; OnCreate passes it to RequireForUpdate so the system only
    /// updates while at least one machine matches.
    /// </summary>
    private EntityQuery _query;
    public EntityQuery machineQuery;
    public EntityQuery schematicQuery;
    public EntityQuery cookerQuery;


    /// <summary>
    /// Builds the lookups the storage-target checks need. storageEntities and
    /// workerInventoryEntities are TempJob allocations owned by the caller, which must dispose
    /// them; OnUpdate does so after the job has run. Call it from the main thread, since the
    /// lookups and the singleton buffer are fetched through this system.
    /// </summary>
    public ProductionData GetProductionData()
    {
        var npcDelivery =
            World.GetExistingSystem<NPCDeliverItems>();

        ProductionData data = new ProductionData();
        data.storageEntities =
            npcDelivery.warehouseAndOutputsInventoriesQuery.ToEntityArray(Allocator.TempJob);
        data.workerInventoryEntities =
            new NativeList<Entity>(128, Allocator.TempJob);
        // The list is filled in place; 128 is only the starting capacity, and a NativeList grows
        // as needed.
        npcDelivery.GetWorkerInventories(ref data.workerInventoryEntities);
        
        data.inventoryDB = InventoryDatabase.GetDatabase();
        data.slotFromEntity = GetBufferFromEntity<InventoryUnit>();
        data.skuFromEntity = GetComponentDataFromEntity<InventorySKU>();
        data.potionFromEntity = GetComponentDataFromEntity<Potion>();
        data.recipeFromEntity = GetComponentDataFromEntity<Recipe>();
        // GetSingletonEntity requires exactly one entity with StorageTargets; the StorageTarget
        // buffer on that entity holds the per-item targets read by StorageTarget.GetTarget.
        data.storageTargets = GetBuffer<StorageTarget>(
            _SingletonEntityQuery_StorageTargets_111.GetSingletonEntity());

        return data;
    }

    /// <summary>
    /// Snapshot of all schematic entities with their ProductionSchematic values at matching
    /// positions, plus a lookup for their processing entries; both arrays are TempJob and the
    /// caller must dispose them.
    /// </summary>
    public SchematicLookup GetSchematicLookup()
    {
        SchematicLookup lookup = new SchematicLookup();
        lookup.SchematicEntities = schematicQuery.ToEntityArray(Allocator.TempJob);
        lookup.Schematics = schematicQuery.ToComponentDataArray<ProductionSchematic>(Allocator.TempJob);
        lookup.ProcessingEntries = GetBufferFromEntity<ProductionSchematic.ProcessingEntry>();
        return lookup;
    }

    /// <summary>
    /// Lists the current cookers (cookerQuery leaves out Removed ones) with a lookup of their order
    /// buffers; the caller owns the cookers array and must dispose it.
    /// </summary>
    public ProductionOrderData GetProductionOrderData()
    {
        ProductionOrderData data = new ProductionOrderData();
        data.cookers = cookerQuery.ToEntityArray(Allocator.TempJob);
        data.orders = GetBufferFromEntity<ProductionOrder>();
        return data;
    }

    
    protected override void OnCreate()
    {
        // List of workstations.
        machineQuery = GetEntityQuery(new EntityQueryDesc
        {
            All = new[]
            {
                ComponentType.ReadOnly<Machine>(),
            },
            None = new[]
            {
                ComponentType.ReadOnly<RoomContent.Removed>(),
            },
        });

        // List of schematics.
        schematicQuery = GetEntityQuery(typeof(ProductionSchematic));

        // List of cookers
        cookerQuery = GetEntityQuery
        (
            new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<Cooker>(),
                },
                None = new[]
                {
                    ComponentType.ReadOnly<RoomContent.Removed>(),
                },
            }
        );


        // Relies on _query having been assigned in OnCreateForCompiler before OnCreate runs.
        RequireForUpdate(_query);
    }

    /// <summary>
    /// A cooker order that came up for work while its Schematic entity had no ProductionSchematic;
    /// the job records it and OnUpdate resolves it on the main thread.
    /// </summary>
    private struct NewSchematic
    {
        public Entity cooker;
        public Entity product;
        /// <summary>
        /// Position in the cooker's ProductionOrder buffer, used to write the schematic back onto
        /// the same order.
        /// </summary>
        public int orderIndex;
    }

    /// <summary>
    /// True when the stock of the ingredient, in its processed form, meets its storage target,
    /// counting warehouse and output inventories plus worker inventories. A target of 0 or less
    /// means no limit, so the result is false. Example: target 20, 15 in storage and 6 carried by
    /// workers gives 21 &gt;= 20, so true.
    /// </summary>
    public static bool IsStorageTargetReached(InventoryUnit ingredient, IngredientProcessResult process,
        ProductionData data)
    {
        // InventoryUnit is a struct passed by value, so setting the process bit only marks this
        // local copy. The target lookup and the counts then match the item as it leaves this
        // process, and the caller's value is unchanged.
        ingredient.Processes.SetBits((int) process, true);
        var hasReachedTarget = false;

        var target = StorageTarget.GetTarget(data.storageTargets, ingredient);
        if (target > 0)
        {
            hasReachedTarget =
                Inventory.GetNumUnitsInInventories(ingredient, data.storageEntities, data.slotFromEntity) +
                Inventory.GetNumUnitsInInventories(ingredient, data.workerInventoryEntities, data.slotFromEntity) >=
                target;
        }

        return hasReachedTarget;
    }

    /// <summary>
    /// Same check as the overload above, but for the item exactly as given, with no process bit
    /// added.
    /// </summary>
    public static bool IsStorageTargetReached(InventoryUnit ingredient, ProductionData data)
    {
        bool hasReachedTarget = false;
        int target = StorageTarget.GetTarget(data.storageTargets, ingredient);

        if (target > 0)
        {
            hasReachedTarget =
                Inventory.GetNumUnitsInInventories(ingredient, data.storageEntities, data.slotFromEntity) +
                Inventory.GetNumUnitsInInventories(ingredient, data.workerInventoryEntities, data.slotFromEntity) >=
                target;
        }

        return hasReachedTarget;
    }

    /// <summary>
    /// Storage check for a cooker product, counted as crates under its SKU id. A target of 0 means
    /// false. If crates alone fall short, decanted mixture units of the product's recipe in storage
    /// also count; worker inventories are not searched for mixtures. Example: target 10, 4 crates
    /// stored and 2 held by workers, 5 mixture units stored gives 6 + 5 = 11, so true.
    /// </summary>
    public static bool IsStorageTargetReached(Entity product, ProductionData data)
    {
        // The product entity must have InventorySKU; the unit is marked as a crate before the
        // target lookup.
        var ingredient = InventoryUnit.MakeItem(data.skuFromEntity[product].Id, 1, InventoryItemType.None);
        ingredient.IsCrate = true;
        var target = StorageTarget.GetTarget(data.storageTargets, ingredient);
        if (target == 0)
            return false;

        var storeSum = Inventory.GetNumUnitsInInventories(ingredient, data.storageEntities, data.slotFromEntity) +
                       Inventory.GetNumUnitsInInventories(ingredient, data.workerInventoryEntities, data.slotFromEntity);
        if (storeSum >= target)
            return true;

        // Check storage target on both product and decant recipe
        Potion potion = data.potionFromEntity[product];
        // The potion's recipe id finds the database entry whose entity carries the decant Recipe;
        // the product must have Potion, and the id must be in the database.
        InventoryDatabaseEntry potionEntry = data.inventoryDB[potion.RecipeId];
        Recipe decantRecipe = data.recipeFromEntity[potionEntry.entity];
        ingredient = InventoryUnit.MakeItem(decantRecipe.ResultItemId, 0, InventoryItemType.Mixture);
        var storeSumDecant = Inventory.GetNumUnitsInInventories(ingredient, data.storageEntities, data.slotFromEntity);
        return storeSum + storeSumDecant >= target;
    }

    /// <summary>
    /// Orders with no product are item orders, checked against the item as the machine's process
    /// outputs it; orders with a product use the crate and decant check.
    /// </summary>
    static bool IsStorageTargetReached(ProductionOrder order, in Machine machine, ProductionData data)
    {
        if (order.Product == Entity.Null)
        {
            return IsStorageTargetReached(order.Item, machine.Process, data);
        }
        return IsStorageTargetReached(order.Product, data);
    }

    public CycleProductionOrder()
    {
    }

    /// <summary>
    /// Holds the state OnUpdate shares with the job. NativeList and EntityCommandBuffer are handles
    /// to native storage, so entries the job adds through its copies are visible here after the
    /// run.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct CycleOrderCapture
    {
        public CycleProductionOrder thisSystem;
        public ProductionData data;
        
        public NativeList<NewSchematic> newSchematics;
        
        public EntityCommandBuffer ecb;

        /// <summary>
        /// Throws if called; the per-machine logic runs in
        /// CycleProductionOrderJob.OriginalLambdaBody instead.
        /// </summary>
        internal void LambdaBody(Entity machineEntity, ref ProductionStatus production, in Machine machine)
        {
            LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
        }
    }

    /// <summary>
    /// Builds the production query, the plain and Burst-compiled delegates that run the job on the
    /// calling thread, the profiler marker and the singleton queries. It runs before OnCreate,
    /// whose RequireForUpdate needs _query.
    /// </summary>
    protected override void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();
        _productionQuery = CreateProductionQuery(this);
        _query = _productionQuery;
        CycleProductionOrderJob.s_RunWithoutJobSystemDelegateFieldNoBurst =
            new InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(CycleProductionOrderJob.RunWithoutJobSystem);
        CycleProductionOrderJob.s_RunWithoutJobSystemDelegateFieldBurst =
            InternalCompilerInterface.BurstCompile(CycleProductionOrderJob.s_RunWithoutJobSystemDelegateFieldNoBurst);
        _cycleOrderMarker = new ProfilerMarker("Cycle_Production_Order");
        _SingletonEntityQuery_StorageTargets_111 = GetEntityQuery(ComponentType.ReadOnly<StorageTargets>());
        _SingletonEntityQuery_WorkOrderList_112 = GetEntityQuery(ComponentType.ReadOnly<WorkOrderList>());
        _SingletonEntityQuery_GameTime_113 = GetEntityQuery(ComponentType.ReadOnly<GameTime>());
    }

    /// <summary>
    /// Runs the order cycle synchronously over all matching machines, then applies the deferred
    /// writes and fills in missing cooker schematics. The order matters: the command buffer is
    /// played back only after the job has finished, and schematics are resolved with EntityManager
    /// after playback.
    /// </summary>
    protected override void OnUpdate()
    {
        var capture = new CycleOrderCapture
        {
            thisSystem = this,
            data = GetProductionData(),
            newSchematics = new NativeList<NewSchematic>(Allocator.TempJob),
            ecb = new EntityCommandBuffer(Allocator.TempJob)
        };

        using (_cycleOrderMarker.Auto())
        {
            var job = new CycleProductionOrderJob();
            // Copies the capture's data, list and command buffer into the job and fetches the
            // component lookups.
            job.ScheduleTimeInitialize(this, ref capture);
            // Waits for earlier jobs on this system's dependencies before component data is read
            // and written on the main thread.
            CompleteDependency();
            // Runs the job immediately on this thread through the Burst delegate, so its results
            // are ready on the next line.
            CycleProductionOrderJob.s_RunWithoutJobSystemDelegateFieldBurst(_productionQuery, job);
        }

        // Applies the input-inventory flags, machine outputs and ProductionChanged events the job
        // queued.
        capture.ecb.Playback(EntityManager);
        capture.ecb.Dispose();

        // A cooker's order that had no schematic yet gets one; the cooker takes it up when it comes to that order again.
        foreach (var newSchematic in capture.newSchematics)
        {
            var (schematicEntity, _) = ProductionSchematic.GetSchematic(newSchematic.product, newSchematic.cooker);
            // ProductionOrder is a struct element, so it is copied, changed and stored back at the
            // same index.
            var orders = EntityManager.GetBuffer<ProductionOrder>(newSchematic.cooker);
            var order = orders[newSchematic.orderIndex];
            order.Schematic = schematicEntity;
            orders[newSchematic.orderIndex] = order;
        }

        // Disposes the TempJob lists only after both the job and the schematic loop are done with
        // them.
        capture.newSchematics.Dispose();
        capture.data.storageEntities.Dispose();
        capture.data.workerInventoryEntities.Dispose();
    }

    private EntityQuery _productionQuery;
    private ProfilerMarker _cycleOrderMarker;

    /// <summary>
    /// Static so that other systems can build an identical query. It matches machines with
    /// ProductionStatus (written) and Machine, and skips disabled, planned and under-construction
    /// ones.
    /// </summary>
    public static EntityQuery CreateProductionQuery(ComponentSystemBase componentSystem)
    {
        var queryBuilder = new EntityQueryDesc { None = new ComponentType[]{ ComponentType.ReadWrite<Equipment.Disabled>(), ComponentType.ReadWrite<PlannedForConstruction>(), ComponentType.ReadWrite<UnderConstruction>(), }, All = new ComponentType[]{ ComponentType.ReadWrite<ProductionStatus>(), ComponentType.ReadOnly<Machine>(), } };
        var entityQuery = componentSystem.GetEntityQuery(queryBuilder);
        return entityQuery;
    }

    [BurstCompile]
    [Unity.Burst.NoAliasAttribute]
    [Unity.Entities.DOTSCompilerGeneratedAttribute]
    private partial struct CycleProductionOrderJob : IJobChunk
    {
        /// <summary>
        /// Copied from the capture in ScheduleTimeInitialize and only read by the storage checks.
        /// </summary>
        public ProductionData data;
        public NativeList<NewSchematic> newSchematics;
        /// <summary>
        /// Collects writes to components the job only has read access to; OnUpdate applies them
        /// after the run.
        /// </summary>
        public EntityCommandBuffer ecb;
        /// <summary>
        /// Writable lookups: orders are read, and input inventories on machine.InputInventory are
        /// edited directly.
        /// </summary>
        [global::Unity.Burst.NoAliasAttribute]
        BufferFromEntity<ProductionOrder> _BufferFromEntity_ProductionOrder_0;
        [global::Unity.Burst.NoAliasAttribute]
        BufferFromEntity<InventoryUnit> _BufferFromEntity_InventoryUnit_1;
        [global::Unity.Burst.NoAliasAttribute]
        [global::Unity.Collections.ReadOnlyAttribute]
        ComponentDataFromEntity<Cooker> _ComponentDataFromEntity_Cooker_2;
        [global::Unity.Burst.NoAliasAttribute]
        [global::Unity.Collections.ReadOnlyAttribute]
        ComponentDataFromEntity<ProductionSchematic> _ComponentDataFromEntity_ProductionSchematic_3;
        [global::Unity.Burst.NoAliasAttribute]
        [global::Unity.Collections.ReadOnlyAttribute]
        ComponentDataFromEntity<Recipe> _ComponentDataFromEntity_Recipe_4;
        [global::Unity.Burst.NoAliasAttribute]
        [global::Unity.Collections.ReadOnlyAttribute]
        ComponentDataFromEntity<Inventory.InventoryHolder> _ComponentDataFromEntity_InventoryHolder_5;
        [global::Unity.Burst.NoAliasAttribute]
        [global::Unity.Collections.ReadOnlyAttribute]
        ComponentDataFromEntity<Potion> _ComponentDataFromEntity_Potion_6;
        
        [global::Unity.Burst.NoAliasAttribute]
        [global::Unity.Collections.ReadOnlyAttribute]
        private ComponentDataFromEntity<Machine>          _ComponentDataFromEntity_Machine_7;

        /// <summary>
        /// Per-parameter accessors that supply the entity, ProductionStatus and Machine for each
        /// entity in a chunk.
        /// </summary>
        private LambdaParameterValueProviders _lambdaParameterValueProviders;
        [NativeDisableUnsafePtrRestriction] private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

        /// <summary>
        /// Set in OnCreateForCompiler; the Burst field holds a compiled copy of this delegate, and
        /// that copy is what OnUpdate calls.
        /// </summary>
        internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate
            s_RunWithoutJobSystemDelegateFieldNoBurst;

        internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldBurst;

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions
            .AggressiveInlining)]
        internal void OriginalLambdaBody(Entity machineEntity, ref ProductionStatus production, in Machine machine)
        {
            
            if (production.State == ProductionState.Working)
                return;
            
            var orders = _BufferFromEntity_ProductionOrder_0[machineEntity];
            if (orders.Length == 0)
                return; // The machine belongs to the scene, it has no orders.

            ProductionOrder order = default;
            bool proceed = false;

            var currentActiveOrderIndex = production.ActiveOrderIndex;
            // ActiveOrderIndex may be negative or past the end after orders were removed, so the
            // repeat check uses it only when it is in range.
            if (currentActiveOrderIndex >= 0 && currentActiveOrderIndex < orders.Length)
            {
                var currentOrder = orders[currentActiveOrderIndex];
                if (currentOrder.IsRepeating && IsStorageTargetReached(currentOrder, machine, data) is false)
                {
                    order = currentOrder;
                    proceed = true;
                }
            }
            
            if (proceed is false)
            {
                // Bounds the walk; because the check comes after each pass, the body runs at most
                // orders.Length + 2 times, for example 5 passes for 3 orders.
                int countLoop = 0;
                
                // When the previous active order ran (non-zero serial) and next still points at
                // it, next moves one past it, wrapping. Example: 3 orders, active 2 and next 2
                // gives next 0. KeepIndexes skips this step once and is cleared below.
                if (!production.KeepIndexes && production.NextOrderIndex == production.ActiveOrderIndex && production.ActiveOrderSerialNumber != 0)
                {
                    // advance the next index
                    production.NextOrderIndex = production.ActiveOrderIndex + 1 >= orders.Length
                        ? 0
                        : production.ActiveOrderIndex + 1;
                }

                // iterate over all the orders until the last index was reached
                do
                {
                    production.ActiveOrderIndex = production.NextOrderIndex;
                    // Incase a order got deleted index needs to be reset.
                    if(production.ActiveOrderIndex < 0)
                        production.ActiveOrderIndex = 0;
                    if (production.ActiveOrderIndex >= orders.Length)
                        production.ActiveOrderIndex = 0;

                    // advance the order index
                    int nextIndex = production.ActiveOrderIndex + 1;
                    if (nextIndex >= orders.Length)
                        nextIndex = 0;
                    production.NextOrderIndex = nextIndex;

                    // execute in over the next (even disabled) order
                    order = orders[production.ActiveOrderIndex];
                    // Recorded even for disabled or blocked orders; it is reset to 0 below if
                    // nothing is picked.
                    production.ActiveOrderSerialNumber = order.SerialNumber;

                    if (order.Enabled)
                    {
                        // An enabled order
                        if (IsStorageTargetReached(order, machine, data))
                        {
                            // Marks the machine blocked but keeps walking; if a later order can
                            // proceed, State ends as Working.
                            production.State = ProductionState.StorageBlocked;
                        }
                        else
                        {
                            proceed = true;
                        }
                    }

                    // Stops on a usable order, or after coming back to the index that was active
                    // on entry. Example: active 1 of 3 orders and next 2 visits 2, then 0, then 1,
                    // and stops there. If that index was out of range, only countLoop ends the
                    // walk.
                    if (proceed ||
                        production.ActiveOrderIndex == currentActiveOrderIndex)
                    {
                        break;
                    }
                }
                while (countLoop++ <= orders.Length);
            }

            // Index adjustment is suppressed for one pass only.
            production.KeepIndexes = false;
            if (!proceed)
            {
                production.ActiveOrderSerialNumber = 0;

                if (production.State != ProductionState.StorageBlocked)
                {
                    // All the production orders are disabled so we can no longer work.
                    //
                    // Note: If we were StorageBlocked, we stay StorageBlocked until the Component System
                    // somewhere above in this method detects our blocked reason is gone.
                    production.State = ProductionState.Idle;
                }

                return;
            }

            // Transfer the ingredient or schematic's product (if the machine is a Cooker) to the machine.
            DynamicBuffer<InventoryUnit> inventoryUnitBuffer = _BufferFromEntity_InventoryUnit_1[machine.InputInventory];

            // Cookers take their ingredients from a schematic's recipe; other machines take the
            // order's item directly.
            if (_ComponentDataFromEntity_Cooker_2.HasComponent(machineEntity))
            {
                // The schematic is not resolved yet, so State is left as it was and the order is
                // queued for OnUpdate; the machine is not Working and is evaluated again on a
                // later update.
                if (_ComponentDataFromEntity_ProductionSchematic_3.HasComponent(order.Schematic) == false)
                {
                    newSchematics.Add(new NewSchematic
                    {
                        cooker = machineEntity,
                        product = order.Product,
                        orderIndex = production.ActiveOrderIndex,
                    });
                    return;
                }

                ProductionSchematic schematic =
                    _ComponentDataFromEntity_ProductionSchematic_3[order.Schematic];
                Recipe recipe = _ComponentDataFromEntity_Recipe_4[schematic.Recipe];

                DynamicBuffer<InventoryUnit> ingredientsContents =
                    _BufferFromEntity_InventoryUnit_1[schematic.Recipe];

                // Move the fake ingredients from the production.Recipe definition to the machine
                inventoryUnitBuffer.Clear();
                inventoryUnitBuffer.CopyFrom(ingredientsContents);
                for (int i = 0; i < inventoryUnitBuffer.Length; i++)
                {
                    var invUnit = inventoryUnitBuffer[i];
                    invUnit.StackCount = 0;
                    inventoryUnitBuffer[i] = invUnit;
                }
                // The InventoryHolder lookup is read-only, so the changed flag is written through
                // the command buffer.
                var inv =
                    _ComponentDataFromEntity_InventoryHolder_5[machine.InputInventory];
                inv.ChangedThisFrame = true;
                ecb.SetComponent(machine.InputInventory, inv);

                InventoryUnit result;
                // The output is the recipe's mixture with count 0; its ResultItemId is the Potion
                // id of the schematic's product.
                result = InventoryUnit.MakeItem(recipe.ResultItemId, 0, InventoryItemType.Mixture);
                result.ResultItemId =
                    _ComponentDataFromEntity_Potion_6[schematic.Product].Id;
                // Machine is read-only here, so a changed copy is written back by the command
                // buffer, and the in parameter keeps its old Output until playback.
                var equipment =
                    _ComponentDataFromEntity_Machine_7[machineEntity];
                equipment.Output = result;
                ecb.SetComponent(machineEntity, equipment);
            }
            // Only transfer the item if there is nothing in the input slot already
            // we assume it is finished.
            else if (Inventory.FindSlotIndex(inventoryUnitBuffer, order.Item, false, 0, false) == -1)
            {
                // An empty slot of the ordered item with count 0, ready for deliveries to fill.
                var inventoryUnits = order.Item;
                inventoryUnits.StackCount = 0;
                inventoryUnitBuffer.Add(inventoryUnits);
            }

            // Both paths that reach this line set Working, so the machine is skipped on later
            // updates until something else changes its state.
            production.State = ProductionState.Working;
            GameEvent.Create<ProductionChanged>(ecb, new ProductionChanged {MachineEntity = machineEntity}, true);
        }

        public void ReadFromDisplayClass(ref CycleOrderCapture displayClass)
        {
            data = displayClass.data;
            newSchematics = displayClass.newSchematics;
            ecb = displayClass.ecb;
        }

        /// <summary>
        /// Reverse of ReadFromDisplayClass; OnUpdate reads results straight from the capture,
        /// because the list and command buffer copies share their storage.
        /// </summary>
        public void WriteToDisplayClass(ref CycleOrderCapture displayClass)
        {
            displayClass.data = data;
            displayClass.newSchematics = newSchematics;
            displayClass.ecb = ecb;
        }

        struct LambdaParameterValueProviders
        {
            [global::Unity.Burst.NoAliasAttribute] [global::Unity.Collections.ReadOnlyAttribute]
            CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity forParameter_machineEntity;

            [global::Unity.Burst.NoAliasAttribute]
            CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<ProductionStatus> forParameter_production;
            
            [global::Unity.Burst.NoAliasAttribute]
            [global::Unity.Collections.ReadOnlyAttribute]
            CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<Machine> forParameter_machine;

            /// <summary>
            /// production is registered as writable and the entity and Machine as read-only,
            /// matching the query's access.
            /// </summary>
            public void ScheduleTimeInitialize(CycleProductionOrder componentSystem)
            {
                forParameter_machineEntity.ScheduleTimeInitialize(componentSystem, isReadOnly: true);
                forParameter_production.ScheduleTimeInitialize(componentSystem, isReadOnly: false);
                forParameter_machine.ScheduleTimeInitialize(componentSystem, isReadOnly: true);
            }

            public Runtimes PrepareToExecuteOnEntitiesInMethod(ref ArchetypeChunk p0, int p1, int p2)
            {
                Runtimes runtimes;
                runtimes.runtime_machineEntity = forParameter_machineEntity.PrepareToExecuteOnEntitiesIn(ref p0);
                runtimes.runtime_production = forParameter_production.PrepareToExecuteOnEntitiesIn(ref p0);
                runtimes.runtime_machine = forParameter_machine.PrepareToExecuteOnEntitiesIn(ref p0);
                return runtimes;
            }

            [global::Unity.Burst.NoAliasAttribute]
            public struct Runtimes
            {
                [global::Unity.Burst.NoAliasAttribute]
                public CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime runtime_machineEntity;

                [global::Unity.Burst.NoAliasAttribute]
                public CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<ProductionStatus>.Runtime
                    runtime_production;

                [global::Unity.Burst.NoAliasAttribute]
                public CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<Machine>.Runtime
                    runtime_machine;
            }
        }

        /// <summary>
        /// Calls the per-machine body for each entity in the chunk; production is passed by ref, so
        /// its changes are written into the chunk.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions
            .NoInlining)]
        void IterateEntities(ref ArchetypeChunk chunk,
            [global::Unity.Burst.NoAliasAttribute] ref LambdaParameterValueProviders.Runtimes runtimes)
        {
            var count = chunk.Count;
            for (var i = 0; i < count; ++i)
            {
                OriginalLambdaBody(runtimes.runtime_machineEntity.For(i), ref runtimes.runtime_production.For(i),
                    runtimes.runtime_machine.For(i));
            }
        }

        /// <summary>
        /// Must run before the job executes: it sets up the accessors, copies in the capture and
        /// fetches the lookups from the system.
        /// </summary>
        public void ScheduleTimeInitialize(CycleProductionOrder componentSystem, ref CycleOrderCapture displayClass)
        {
            _lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
            ReadFromDisplayClass(ref displayClass);
            _BufferFromEntity_ProductionOrder_0 =
                ((ComponentSystemBase)componentSystem).GetBufferFromEntity<ProductionOrder>();
            _BufferFromEntity_InventoryUnit_1 =
                ((ComponentSystemBase)componentSystem).GetBufferFromEntity<InventoryUnit>();
            _ComponentDataFromEntity_Cooker_2 =
                ((ComponentSystemBase)componentSystem).GetComponentDataFromEntity<Cooker>(isReadOnly: true);
            _ComponentDataFromEntity_ProductionSchematic_3 =
                ((ComponentSystemBase)componentSystem).GetComponentDataFromEntity<ProductionSchematic>(isReadOnly: true);
            _ComponentDataFromEntity_Recipe_4 =
                ((ComponentSystemBase)componentSystem).GetComponentDataFromEntity<Recipe>(isReadOnly: true);
            _ComponentDataFromEntity_InventoryHolder_5 =
                ((ComponentSystemBase)componentSystem).GetComponentDataFromEntity<Inventory.InventoryHolder>(isReadOnly: true);
            _ComponentDataFromEntity_Potion_6 =
                ((ComponentSystemBase)componentSystem).GetComponentDataFromEntity<Potion>(isReadOnly: true);
            _ComponentDataFromEntity_Machine_7 =
                ((ComponentSystemBase)componentSystem).GetComponentDataFromEntity<Machine>(isReadOnly: true);
        }

        /// <summary>
        /// Binds the accessors to this chunk, then processes every entity in it.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
        {
            var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunkIndex, chunk.Count);
            IterateEntities(ref chunk, ref runtimes);
        }

        /// <summary>
        /// Target of the run delegates: it unboxes the job and runs it over the query on the
        /// calling thread.
        /// </summary>
        public static void RunWithoutJobSystem(EntityQuery query, object jobData)
        {
            ((CycleProductionOrderJob)jobData).Run(query);
        }
    }

    /// <summary>
    /// Inputs to the storage-target checks. The two entity lists are TempJob allocations from
    /// GetProductionData that the caller disposes.
    /// </summary>
    public struct ProductionData
    {
        public NativeHashMap<Guid, InventoryDatabaseEntry> inventoryDB;
        public NativeArray<Entity> storageEntities;
        public NativeList<Entity> workerInventoryEntities;
        public BufferFromEntity<InventoryUnit> slotFromEntity;
        public ComponentDataFromEntity<InventorySKU> skuFromEntity;
        public ComponentDataFromEntity<Potion> potionFromEntity;
        public ComponentDataFromEntity<Recipe> recipeFromEntity;
        public DynamicBuffer<StorageTarget> storageTargets;
    }

    /// <summary>
    /// Result of GetProductionOrderData; the caller must dispose cookers.
    /// </summary>
    public struct ProductionOrderData
    {
        public NativeArray<Entity> cookers;
        public BufferFromEntity<ProductionOrder> orders;
    }

    /// <summary>
    /// Singleton query read by GetProductionData to find the StorageTarget buffer.
    /// </summary>
    [ReadOnly]
    private EntityQuery _SingletonEntityQuery_StorageTargets_111;
    [ReadOnly]
    private EntityQuery _SingletonEntityQuery_WorkOrderList_112;
    [ReadOnly]
    private EntityQuery _SingletonEntityQuery_GameTime_113;
}
