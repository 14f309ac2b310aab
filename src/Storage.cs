/*
 * Creates storage entities, toggles product stockpiling, and runs two planning systems that size
 * pallets and open finished storage. InstantiateStorage clones a converted prefab and gives it a
 * fresh inventory entity, stored in StorageUnit.Inventory. It then sets that inventory's holder
 * flags from tags on the storage entity and tags the inventory Closed unless the building is
 * instant. Those two systems run before CleanupBuiltContent. UpdatePalletSize sets each pallet's
 * slot count once and marks it Initialized; OpenBuiltStorage removes Closed from the inventory of
 * any storage carrying RoomContentBuilt. Both systems run their job synchronously on the main
 * thread and apply structural changes by playing back a command buffer afterwards.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using CodeGeneratedJobForEach = Unity.Entities.CodeGeneratedJobForEach;

public partial class Storage
{
    /// <summary>
    /// Tag set on a storage's inventory entity, not on the storage entity, while the building is
    /// unfinished; InstantiateStorage adds it and OpenBuiltStorage removes it through
    /// StorageUnit.Inventory.
    /// </summary>
    public struct Closed : IComponentData
    {
    }

    /// <summary>
    /// Tag on the storage entity, added at conversion; InstantiateStorage reads it to turn the
    /// inventory into a shop inventory and register the content as a ShopCabinet.
    /// </summary>
    public struct OpenToCustomers : IComponentData
    {
    }

    /// <summary>
    /// Turning stockpiling on adds StockpileProduct to the product's unit entity and cancels
    /// matching delivery orders into shop inventories. Turning it off removes the tag and sets
    /// ChangedThisFrame on every shop inventory holder. It works on the default world's
    /// EntityManager directly, so it must be called from the main thread outside running jobs.
    /// </summary>
    public static void SetStockpiling(System.Guid productId, bool isOn)
    {
        EntityManager em         = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        Unity.Entities.Entity productUnitEntity  = Inventory.Database.GetUnit(productId).entity;

        // Reuses the NPCDeliverItems query so the shop inventories considered here are exactly the
        // ones that system selects.
        Unity.Entities.EntityQuery shopInventories
            = Unity.Entities.World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().shopInventoriesQuery;

        // TempJob allocation, disposed at the end for both branches.
        Unity.Collections.NativeArray<Unity.Entities.Entity> shopInventoryEntities
            = shopInventories.ToEntityArray(Allocator.TempJob);

        if (isOn)
        {
            em.AddComponent<StockpileProduct>(productUnitEntity);

            // The work order list lives on the single WorkOrderList singleton entity.
            DynamicBuffer<WorkOrderEntry> workOrders = em.GetBuffer<WorkOrderEntry>(GameManager.Singletons.GetEntity<WorkOrderList>());
            // Orders are matched with InventoryUnit.Equals against this potion unit built from
            // productId, so an order is cancelled only if its item compares equal to it.
            InventoryUnit unitToStockpile = InventoryUnit.MakeItem(productId, 0, InventoryItemType.Potion);
            // Cancel tags are recorded rather than added directly because adding a component is a
            // structural change, which would invalidate the workOrders buffer while it is still
            // being enumerated.
            var ecb = new Unity.Entities.EntityCommandBuffer(Unity.Collections.Allocator.Temp);
            // Each shop is checked against every order, so cost grows with shops times orders;
            // since an order has one TargetInventory it matches at most one shop and gets at most
            // one Cancel.
            for (int i = 0; i < shopInventoryEntities.Length; i++)
            {
                foreach (WorkOrderEntry workOrder in workOrders)
                {
                    if (workOrder.Type == WorkOrder.OrderType.DeliverItems
                     && workOrder.Item.Equals(unitToStockpile)
                     && workOrder.TargetInventory == shopInventoryEntities[i])
                    {
                        ecb.AddComponent<WorkOrder.Cancel>(workOrder.Entity);
                    }
                }
            }
            // Played back only after both loops finish, when the buffer is no longer read.
            ecb.Playback(em);
            ecb.Dispose();
        }
        else
        {
            em.RemoveComponent<StockpileProduct>(productUnitEntity);

            // Index i pairs a holder with its entity, which relies on this array and
            // shopInventoryEntities both following the same query order.
            var shopInventoryHolders = shopInventories.ToComponentDataArray<Inventory.InventoryHolder>(Allocator.TempJob);
            for (int i = 0; i < shopInventoryEntities.Length; i++)
            {
                // The holder is a struct copy, so the flag only takes effect once it is written
                // back with SetComponentData.
                Inventory.InventoryHolder holder = shopInventoryHolders[i];
                holder.ChangedThisFrame = true;
                em.SetComponentData(shopInventoryEntities[i], holder);
            }
            shopInventoryHolders.Dispose();
        }

        shopInventoryEntities.Dispose();
    }
    
    /// <summary>
    /// Builds a storage entity from scratch rather than from a prefab: it gets a room position and
    /// the matching world Translation, then a new inventory entity that is recorded both in
    /// InventoryEntities and in the group that links the inventory to this storage entity.
    /// </summary>
    public static Entity CreateStorageUnit(string prefabAssetId, float3 initialRoomPosition)
    {
        EntityManager em = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;

        Entity ent = em.CreateEntity();

        em.AddComponentData(ent, new RoomPosition { Value     = initialRoomPosition });
        em.AddComponentData(ent, new Translation  { Value     = House.RoomToWorldPoint(initialRoomPosition) });
        em.AddComponentData(ent, new MonoPrefab   { AssetId   = prefabAssetId });

        Inventory.InventoryHolder  inventoryHolder;

        Storage.StorageUnit data = new Storage.StorageUnit();
        
        // The buffer is added here but its handle is fetched only after CreateInventory, because a
        // handle taken before a structural change stops being valid.
        em.AddBuffer<Inventory.InventoryEntities>(ent);
        (data.Inventory, inventoryHolder) = Inventory.CreateInventory(ent, true, "Storage Inventory");
        DynamicBuffer<Inventory.InventoryEntities> inventories = em.GetBuffer<Inventory.InventoryEntities>(ent);
        inventories.Add(new Inventory.InventoryEntities { Value = data.Inventory });
        
        // The root entity goes first, then the inventory, so the group lists the storage together
        // with the inventory it owns.
        DynamicBuffer<LinkedEntityGroup> linkedEntities = em.AddBuffer<LinkedEntityGroup>(ent);
        linkedEntities.Add(new LinkedEntityGroup { Value = ent });
        linkedEntities.Add(new LinkedEntityGroup { Value = data.Inventory });
        
        // Added last, after data.Inventory has been filled in by CreateInventory, since the
        // component stores a copy of the struct.
        em.AddComponentData(ent, data);
        em.AddComponentData(ent, new DebugName { Value = "Storage" });
        
        return ent;
    }
    
    /// <summary>
    /// Clones a converted storage prefab, places it on a tile, creates its inventory and registers
    /// it as content of the room. The prefab must already carry EntityPrefab, ConstructionData and
    /// StorageUnit. The returned StorageUnit is the updated copy that holds the new inventory
    /// entity.
    /// </summary>
    public static (Unity.Entities.Entity, StorageUnit) InstantiateStorage(Unity.Entities.Entity prefab, Vector3 tilePosition, Unity.Entities.Entity room)
    {
        EntityManager  em     = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;

        Entity storageEnt = em.Instantiate(prefab);

        var prefabId = em.GetComponentData<EntityPrefab>(storageEnt);
        // The prefab name becomes both the debug name of the storage and part of its inventory's
        // name.
        em.SetComponentData(storageEnt, new DebugName(){ Value = prefabId.PrefabName });
        
        var building = em.GetComponentData<ConstructionData>(storageEnt);
        // The tile's base world point is shifted by half the building width on x and by 0.5 on z;
        // for example Size.x = 3 gives an offset of (1.5, 0, 0.5).
        em.SetComponentData(storageEnt, new Translation {Value = (float3)(House.TileBaseToWorld(tilePosition) + new Vector3(building.Size.x / 2.0f, 0.0f, 0.5f))});
                
        // The cloned StorageUnit's Inventory is replaced with the newly created inventory and
        // written back at 115.
        StorageUnit storage = em.GetComponentData<StorageUnit>(storageEnt);
        em.AddBuffer<Inventory.InventoryEntities>(storageEnt);
        var (storageInventory, inventoryHolder) = Inventory.CreateInventory(storageEnt, true, $"{prefabId.PrefabName} Inventory");
        storage.Inventory = storageInventory;

        em.SetComponentData(storageEnt, storage);
        
        // Stays Storage unless the OpenToCustomers block below switches it; being a pallet does
        // not change the content type.
        var roomContent = RoomContentType.Storage;
        
        // The holder is a local copy that collects every change below, and each block writes the
        // whole struct back, so later writes keep earlier flags; an open pallet, for instance,
        // keeps KeepEmptySlots when the pallet block writes.
        if (em.HasComponent<Storage.OpenToCustomers>(storageEnt))
        {
            inventoryHolder.KeepEmptySlots = true;
            inventoryHolder.UnboxCrates = true;
            em.SetComponentData(storageInventory, inventoryHolder);
            em.AddComponent<Inventory.ShopInventory>(storageInventory);
            roomContent = RoomContentType.ShopCabinet;
        }
        
        // Every pallet allows a stack of one per slot. Portal senders get a fixed two slots, which
        // persists because UpdatePalletSize excludes PortalPalletSender; other pallets are tagged
        // as warehouse inventory and get their slot count from UpdatePalletSize.
        if (em.HasComponent<Storage.Pallet>(storageEnt))
        {
            
            if (em.HasComponent<PortalPalletSender>(storageEnt))
            {
                inventoryHolder.MaxSlots = 2;
            }
            else
            { 
                em.AddComponent<Inventory.WarehouseInventory>(storageInventory);
            }
            inventoryHolder.MaxSlotStack = 1;
            em.SetComponentData(storageInventory, inventoryHolder);
        }
        
        if (em.HasComponent<PotionVaporizer>(storageEnt))
        {
            inventoryHolder.KeepEmptySlots = true;
            inventoryHolder.UnboxCrates = true;
            em.SetComponentData(storageInventory, inventoryHolder);
        }

        // InstantBuild comes from a build time of 0 at conversion; such buildings never get
        // Closed, while the rest stay closed until OpenBuiltStorage sees RoomContentBuilt.
        if (!building.InstantBuild)
        {
            em.AddComponent<Storage.Closed>(storageInventory);
        }

        Room.AddContent(em, room, storageEnt, tilePosition, roomContent);
        
        // Fetched only now, after every structural change above, so the handle is still valid when
        // it is used.
        DynamicBuffer<Inventory.InventoryEntities> inventories = em.GetBuffer<Inventory.InventoryEntities>(storageEnt);
        inventories.Add(new Inventory.InventoryEntities { Value = storage.Inventory });

        // Puts the new inventory entity into the storage's linked group.
        DynamicBuffer<LinkedEntityGroup> linkedEntities = em.AddBuffer<LinkedEntityGroup>(storageEnt);
        linkedEntities.Add(new LinkedEntityGroup { Value = storage.Inventory });
        
        return (storageEnt, storage);
    }
    
    [Unity.Entities.UpdateInGroup(typeof(PlanningSystemGroup))]
    [Unity.Entities.UpdateBefore(typeof(CleanupBuiltContent))]    
    public partial class UpdatePalletSize : Unity.Entities.SystemBase
    {
        /// <summary>
        /// Selects pallets that have a StorageUnit and a RoomContent and are not yet Initialized,
        /// not planned for construction, not marked for removal and not portal senders, so each
        /// pallet is sized only once unless Initialized is removed.
        /// </summary>
        private Unity.Entities.EntityQuery          query;
        private Unity.Profiling.ProfilerMarker      m_Marker;

        /// <summary>
        /// Must run before the first OnUpdate: it builds the query and assigns the static delegates
        /// that OnUpdate calls. One delegate runs the job directly; the other is its Burst-compiled
        /// form.
        /// </summary>
        protected override unsafe void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();

            query = GetEntityQuery(this);
            InitializePalletJob.s_RunWithoutJobSystemDelegateFieldNoBurst =
                new Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(
                    InitializePalletJob.RunWithoutJobSystem);
            InitializePalletJob.s_RunWithoutJobSystemDelegateFieldBurst =
                Unity.Entities.InternalCompilerInterface.BurstCompile(
                    InitializePalletJob.s_RunWithoutJobSystemDelegateFieldNoBurst);
            m_Marker = new Unity.Profiling.ProfilerMarker("Initialize_Pallet");
        }

        /// <summary>
        /// Order matters here. The job first copies the command buffer and fetches this frame's
        /// lookups, and CompleteDependency finishes pending jobs that touch these components. Only
        /// then does the job run on the main thread. Playback must follow the run, because the job
        /// records its component changes into the buffer.
        /// </summary>
        protected override void OnUpdate()
        {
            var displayClass = new InitializePalletDisplayClass
            {
                ecb = new Unity.Entities.EntityCommandBuffer(Unity.Collections.Allocator.TempJob),
                system = this
            };

            using (m_Marker.Auto())
            {
                var job = new InitializePalletJob();
                job.ScheduleTimeInitialize(this, ref displayClass);
                CompleteDependency();
                InitializePalletJob.s_RunWithoutJobSystemDelegateFieldBurst(query, job);
            }

            displayClass.ecb.Playback(EntityManager);
            displayClass.ecb.Dispose();
        }

        public static Unity.Entities.EntityQuery GetEntityQuery(Unity.Entities.ComponentSystemBase componentSystem)
        {
            return componentSystem.GetEntityQuery(new Unity.Entities.EntityQueryDesc[]
            {
                new Unity.Entities.EntityQueryDesc
                {
                    All = new Unity.Entities.ComponentType[]
                    {
                        Unity.Entities.ComponentType.ReadWrite<Storage.Pallet>(),
                        Unity.Entities.ComponentType.ReadOnly<Storage.StorageUnit>(),
                        Unity.Entities.ComponentType.ReadOnly<RoomContent>()
                    },
                    None = new Unity.Entities.ComponentType[]
                    {
                        Unity.Entities.ComponentType.ReadWrite<Storage.Pallet.Initialized>(),
                        Unity.Entities.ComponentType.ReadWrite<PlannedForConstruction>(),
                        Unity.Entities.ComponentType.ReadWrite<MarkedForRemoval>(),
                        Unity.Entities.ComponentType.ReadWrite<PortalPalletSender>()
                    }
                }
            });
        }
        
        /// <summary>
        /// Carries the command buffer from OnUpdate into the job.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        internal struct InitializePalletDisplayClass
        {
            public Unity.Entities.EntityCommandBuffer ecb;
            public Storage.UpdatePalletSize system;
        }
        
        [Unity.Burst.NoAlias]
        [Unity.Burst.BurstCompile]
        [Unity.Entities.DOTSCompilerGenerated]
        internal partial struct InitializePalletJob : Unity.Entities.IJobChunk
        {
            /// <summary>
            /// EntityCommandBuffer is a handle, so this copy records into the same buffer that
            /// OnUpdate plays back.
            /// </summary>
            public Unity.Entities.EntityCommandBuffer ecb;
            
            /// <summary>
            /// Read-only lookups for Room and InventoryHolder, because the new holder value is
            /// written through the command buffer rather than through the lookup.
            /// </summary>
            [Unity.Collections.ReadOnly] [Unity.Burst.NoAlias]
            private Unity.Entities.ComponentDataFromEntity<Room> _ComponentDataFromEntity_Room_0;

            [Unity.Collections.ReadOnly] [Unity.Burst.NoAlias]
            private Unity.Entities.ComponentDataFromEntity<Inventory.InventoryHolder>
                _ComponentDataFromEntity_InventoryHolder_1;

            /// <summary>
            /// Writable, because excess units are removed in place immediately instead of at
            /// playback.
            /// </summary>
            [Unity.Burst.NoAlias]
            private Unity.Entities.BufferFromEntity<InventoryUnit> _BufferFromEntity_InventoryUnit_2;
            
            private LambdaParameterValueProviders _lambdaParameterValueProviders;

            [Unity.Collections.LowLevel.Unsafe.NativeDisableUnsafePtrRestriction]
            private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

            /// <summary>
            /// Both delegates are assigned in OnCreateForCompiler; OnUpdate invokes the Burst one.
            /// </summary>
            internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate
                s_RunWithoutJobSystemDelegateFieldNoBurst;

            internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate
                s_RunWithoutJobSystemDelegateFieldBurst;

            /// <summary>
            /// A positive FixedMaxSlots sets the slot count directly and returns without trimming
            /// units. Otherwise the count is Width times the room's y extent minus 3; for example
            /// Width 2 in a room 8 tiles deep gives depth 5 and 10 slots. A room exactly 3 tiles
            /// deep gives 0 slots, so all units are removed. Either path adds Initialized so the
            /// query skips this pallet from then on.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            internal void OriginalLambdaBody(Unity.Entities.Entity entity, ref Storage.Pallet pallet, in Storage.StorageUnit storage, in RoomContent content )
            {
                if (pallet.FixedMaxSlots > 0)
                {
                    pallet.MaxSlots = pallet.FixedMaxSlots;
                    Inventory.InventoryHolder fixedHolder = _ComponentDataFromEntity_InventoryHolder_1[storage.Inventory];
                    fixedHolder.MaxSlots = pallet.MaxSlots;
                    ecb.SetComponent(storage.Inventory, fixedHolder);
            
                    ecb.AddComponent<Storage.Pallet.Initialized>(entity);
                    return;
                }
        
                Room room = _ComponentDataFromEntity_Room_0[content.Room];
        
                //Reduce maximum storage size by three tiles' depth to account for manipulation-space etc.
                //This also means the pallet will no longer leave gaps behind for smaller objects that would
                //otherwise not be usable for any bigger objects to cross
                int depth = room.Bounds.size.y - 3;
                pallet.MaxSlots = pallet.Width*depth;
                Inventory.InventoryHolder holder = _ComponentDataFromEntity_InventoryHolder_1[storage.Inventory];
                holder.MaxSlots = pallet.MaxSlots;
                ecb.SetComponent(storage.Inventory, holder);
            
                //Remove excess units if the pallet is changed from "fixed storage" (e.g. portal)
                DynamicBuffer<InventoryUnit> units = _BufferFromEntity_InventoryUnit_2[storage.Inventory];
                // Compares against the new limit held in the local copy, because the holder
                // component itself only changes when the buffer is played back.
                if(units.Length > holder.MaxSlots)
                {
                    units.RemoveRange(holder.MaxSlots, units.Length-holder.MaxSlots);
                }

                ecb.AddComponent<Storage.Pallet.Initialized>(entity);
            }
            
            /// <summary>
            /// Copies the command buffer handle into the job before it runs.
            /// </summary>
            public void ReadFromDisplayClass(ref UpdatePalletSize.InitializePalletDisplayClass displayClass)
            {
                ecb = displayClass.ecb;
            }

            public void WriteToDisplayClass(ref UpdatePalletSize.InitializePalletDisplayClass displayClass)
            {
                displayClass.ecb = ecb;
            }

            /// <summary>
            /// Calls the per-entity body once for each entity in the chunk, passing index i through
            /// each parameter accessor.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private void IterateEntities(ref Unity.Entities.ArchetypeChunk chunk, [Unity.Burst.NoAlias] ref LambdaParameterValueProviders.Runtimes runtimes)
            {
                int count = chunk.Count;
                for (int i = 0; i < count; i++)
                {
                     OriginalLambdaBody(runtimes.runtime_entity.For(i), ref runtimes.runtime_pallet.For(i), in runtimes.runtime_storage.For(i), in runtimes.runtime_content.For(i));
                }
            }
            
            /// <summary>
            /// Must be called on the frame the job runs: it binds the parameter accessors to this
            /// system, copies the command buffer, and fetches fresh lookups. Room and
            /// InventoryHolder are fetched read-only, InventoryUnit writable.
            /// </summary>
            public void ScheduleTimeInitialize(UpdatePalletSize componentSystem, ref UpdatePalletSize.InitializePalletDisplayClass displayClass)
            {
                _lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
                ReadFromDisplayClass(ref displayClass);
                _ComponentDataFromEntity_Room_0 = ((Unity.Entities.ComponentSystemBase) componentSystem).GetComponentDataFromEntity<Room>(true);
                _ComponentDataFromEntity_InventoryHolder_1 = ((Unity.Entities.ComponentSystemBase) componentSystem).GetComponentDataFromEntity<Inventory.InventoryHolder>(true);
                _BufferFromEntity_InventoryUnit_2 = ((Unity.Entities.ComponentSystemBase) componentSystem).GetBufferFromEntity<InventoryUnit>(false);
            }

            /// <summary>
            /// Prepares this chunk's parameter accessors, then processes its entities.
            /// </summary>
            public void Execute(Unity.Entities.ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
            {
                var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunkIndex, chunk.Count);
                IterateEntities(ref chunk, ref runtimes);
            }

            /// <summary>
            /// Casts the boxed job data back and runs it over the query on the calling thread.
            /// </summary>
            public static void RunWithoutJobSystem(Unity.Entities.EntityQuery query, object jobData)
            {
                ((InitializePalletJob)jobData).Run(query);
            }
            
            /// <summary>
            /// Holds one accessor per body parameter. Entity, StorageUnit and RoomContent are
            /// read-only; Pallet is writable because the body takes it by ref.
            /// </summary>
            private struct LambdaParameterValueProviders
            {
                [Unity.Collections.ReadOnly] [Unity.Burst.NoAlias]
                private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity
                    forParameter_entity;
                
                [Unity.Burst.NoAlias]
                private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<Storage.Pallet>
                    forParameter_pallet;

                [Unity.Collections.ReadOnly] [Unity.Burst.NoAlias]
                private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<Storage.StorageUnit>
                    forParameter_storage;
                
                [Unity.Collections.ReadOnly] [Unity.Burst.NoAlias]
                private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<RoomContent>
                    forParameter_content;

                public void ScheduleTimeInitialize(UpdatePalletSize componentSystem)
                {
                    forParameter_entity.ScheduleTimeInitialize((Unity.Entities.ComponentSystemBase) componentSystem, true);
                    forParameter_pallet.ScheduleTimeInitialize((Unity.Entities.ComponentSystemBase) componentSystem, false);
                    forParameter_storage.ScheduleTimeInitialize((Unity.Entities.ComponentSystemBase) componentSystem, true);
                    forParameter_content.ScheduleTimeInitialize((Unity.Entities.ComponentSystemBase) componentSystem, true);
                }

                /// <summary>
                /// Binds every accessor to the given chunk, so the returned Runtimes is valid only
                /// for that chunk.
                /// </summary>
                public Runtimes PrepareToExecuteOnEntitiesInMethod(ref Unity.Entities.ArchetypeChunk p0, int p1, int p2)
                {
                    return new Runtimes
                    {
                        runtime_entity = forParameter_entity.PrepareToExecuteOnEntitiesIn(ref p0),
                        runtime_pallet = forParameter_pallet.PrepareToExecuteOnEntitiesIn(ref p0),
                        runtime_storage = forParameter_storage.PrepareToExecuteOnEntitiesIn(ref p0),
                        runtime_content = forParameter_content.PrepareToExecuteOnEntitiesIn(ref p0),
                    };
                }

                [Unity.Burst.NoAlias]
                public struct Runtimes
                {
                    [Unity.Burst.NoAlias]
                    public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime
                        runtime_entity;

                    [Unity.Burst.NoAlias]
                    public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<Storage.Pallet>.Runtime
                        runtime_pallet;

                    [Unity.Burst.NoAlias]
                    public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<Storage.StorageUnit>.Runtime
                        runtime_storage;
                    
                    [Unity.Burst.NoAlias]
                    public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<RoomContent>.Runtime
                        runtime_content;
                }
            }
        }
    }
    
    [Unity.Entities.UpdateInGroup(typeof(PlanningSystemGroup))]
    [Unity.Entities.UpdateBefore(typeof(CleanupBuiltContent))]    
    public partial class OpenBuiltStorage : Unity.Entities.SystemBase
    {
        /// <summary>
        /// Both fields hold the same query, assigned in OnCreateForCompiler; _query is the one
        /// required for update.
        /// </summary>
        private Unity.Entities.EntityQuery          _query;
        private Unity.Entities.EntityQuery          query;
        private Unity.Profiling.ProfilerMarker      m_Marker;

        /// <summary>
        /// The system updates only when at least one entity matches the query, which relies on
        /// OnCreateForCompiler having set _query before OnCreate runs.
        /// </summary>
        protected override void OnCreate()
        {
            RequireForUpdate(this._query);
        }
        
        protected override unsafe void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();

            query = GetEntityQuery(this);
            _query = query;
            OpenBuiltStorageJob.s_RunWithoutJobSystemDelegateFieldNoBurst =
                new Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(
                    OpenBuiltStorageJob.RunWithoutJobSystem);
            OpenBuiltStorageJob.s_RunWithoutJobSystemDelegateFieldBurst =
                Unity.Entities.InternalCompilerInterface.BurstCompile(
                    OpenBuiltStorageJob.s_RunWithoutJobSystemDelegateFieldNoBurst);
            m_Marker = new Unity.Profiling.ProfilerMarker("Open_Built_Storage");
        }

        /// <summary>
        /// Same sequence as UpdatePalletSize.OnUpdate, but without lookups, since the body only
        /// records through the command buffer.
        /// </summary>
        protected override void OnUpdate()
        {
            var displayClass = new OpenBuiltStorageDisplayClass
            {
                ecb = new Unity.Entities.EntityCommandBuffer(Unity.Collections.Allocator.TempJob)
            };

            using (m_Marker.Auto())
            {
                var job = new OpenBuiltStorageJob();
                job.ScheduleTimeInitialize(this, ref displayClass);
                CompleteDependency();
                OpenBuiltStorageJob.s_RunWithoutJobSystemDelegateFieldBurst(query, job);
            }

            displayClass.ecb.Playback(EntityManager);
            displayClass.ecb.Dispose();
        }

        /// <summary>
        /// No exclusions, so every storage entity carrying RoomContentBuilt matches on each update
        /// and the removal is recorded again; removing a component the inventory no longer has does
        /// nothing.
        /// </summary>
        public static Unity.Entities.EntityQuery GetEntityQuery(Unity.Entities.ComponentSystemBase componentSystem)
        {
            return componentSystem.GetEntityQuery(new Unity.Entities.EntityQueryDesc[]
            {
                new Unity.Entities.EntityQueryDesc
                {
                    All = new Unity.Entities.ComponentType[]
                    {
                        Unity.Entities.ComponentType.ReadOnly<RoomContentBuilt>(),
                        Unity.Entities.ComponentType.ReadOnly<Storage.StorageUnit>()
                    }
                }
            });
        }
        
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        internal struct OpenBuiltStorageDisplayClass
        {
            public Unity.Entities.EntityCommandBuffer ecb;
        }
        
        [Unity.Burst.NoAlias]
        [Unity.Burst.BurstCompile]
        [Unity.Entities.DOTSCompilerGenerated]
        internal partial struct OpenBuiltStorageJob : Unity.Entities.IJobChunk
        {
            public Unity.Entities.EntityCommandBuffer ecb;

            private LambdaParameterValueProviders _lambdaParameterValueProviders;

            [Unity.Collections.LowLevel.Unsafe.NativeDisableUnsafePtrRestriction]
            private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

            internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate
                s_RunWithoutJobSystemDelegateFieldNoBurst;

            internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate
                s_RunWithoutJobSystemDelegateFieldBurst;

            /// <summary>
            /// Targets storage.Inventory because that is where InstantiateStorage put the Closed
            /// tag.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            internal void OriginalLambdaBody(Unity.Entities.Entity entity, in StorageUnit storage)
            {
                ecb.RemoveComponent<Storage.Closed>(storage.Inventory);
            }
            
            public void ReadFromDisplayClass(ref OpenBuiltStorage.OpenBuiltStorageDisplayClass displayClass)
            {
                ecb = displayClass.ecb;
            }

            public void WriteToDisplayClass(ref OpenBuiltStorage.OpenBuiltStorageDisplayClass displayClass)
            {
                displayClass.ecb = ecb;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private void IterateEntities(ref Unity.Entities.ArchetypeChunk chunk, [Unity.Burst.NoAlias] ref LambdaParameterValueProviders.Runtimes runtimes)
            {
                int count = chunk.Count;
                for (int i = 0; i < count; i++)
                {
                     OriginalLambdaBody(runtimes.runtime_entity.For(i), in runtimes.runtime_storage.For(i));
                }
            }
            
            /// <summary>
            /// Only binds the accessors and copies the command buffer; this body needs no lookups.
            /// </summary>
            public void ScheduleTimeInitialize(OpenBuiltStorage componentSystem, ref OpenBuiltStorage.OpenBuiltStorageDisplayClass displayClass)
            {
                _lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
                ReadFromDisplayClass(ref displayClass);
            }

            public void Execute(Unity.Entities.ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
            {
                var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunkIndex, chunk.Count);
                IterateEntities(ref chunk, ref runtimes);
            }

            public static void RunWithoutJobSystem(Unity.Entities.EntityQuery query, object jobData)
            {
                ((OpenBuiltStorageJob)jobData).Run(query);
            }
            
            private struct LambdaParameterValueProviders
            {
                [Unity.Collections.ReadOnly] [Unity.Burst.NoAlias]
                private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity
                    forParameter_entity;

                [Unity.Collections.ReadOnly] [Unity.Burst.NoAlias]
                private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<Storage.StorageUnit>
                    forParameter_storage;
                
                public void ScheduleTimeInitialize(OpenBuiltStorage componentSystem)
                {
                    forParameter_entity.ScheduleTimeInitialize((Unity.Entities.ComponentSystemBase) componentSystem, true);
                    forParameter_storage.ScheduleTimeInitialize((Unity.Entities.ComponentSystemBase) componentSystem, true);
                }

                public Runtimes PrepareToExecuteOnEntitiesInMethod(ref Unity.Entities.ArchetypeChunk p0, int p1, int p2)
                {
                    return new Runtimes
                    {
                        runtime_entity = forParameter_entity.PrepareToExecuteOnEntitiesIn(ref p0),
                        runtime_storage = forParameter_storage.PrepareToExecuteOnEntitiesIn(ref p0),
                    };
                }

                [Unity.Burst.NoAlias]
                public struct Runtimes
                {
                    [Unity.Burst.NoAlias]
                    public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime
                        runtime_entity;

                    [Unity.Burst.NoAlias]
                    public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<Storage.StorageUnit>.Runtime
                        runtime_storage;
                }
            }
        }
    }
    
    public partial struct Pallet : Unity.Entities.IComponentData
    {
        /// <summary>
        /// Added by UpdatePalletSize once a pallet is sized, and excluded by its query, which keeps
        /// the sizing to a single pass.
        /// </summary>
        public struct Initialized : IComponentData
        {
        }

        /// <summary>
        /// Comes from the authoring size.x and multiplies the room depth when slots are derived.
        /// </summary>
        public int Width;
        /// <summary>
        /// Starts at 0 from conversion; UpdatePalletSize fills it in and copies it to the inventory
        /// holder's MaxSlots.
        /// </summary>
        public int MaxSlots;
        /// <summary>
        /// A value above 0 replaces the room-based slot count.
        /// </summary>
        public int FixedMaxSlots;
        
    }

    
    public struct ShopCabinetModifiers : Unity.Entities.IComponentData
    {
        public float PriceMultiplier;
        public bool AlwaysCheckCabinet;
        public float PremiumPotionAppealBonus;
    }
    
    /// <summary>
    /// Links a storage entity to its inventory entity. It starts empty at conversion and is filled
    /// in by CreateStorageUnit or InstantiateStorage.
    /// </summary>
    public struct StorageUnit : Unity.Entities.IComponentData
    {
        public Unity.Entities.Entity Inventory;
    }

 }
