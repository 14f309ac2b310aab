/*
 * Once the GameInitialized singleton exists, this system checks pallet storage units every update
 * and relocates items that their filters no longer allow. Pallets planned for construction or
 * marked for removal are excluded. OnUpdate collects warehouse inventory entities and lookup data
 * from NPCDeliverItems into CleanupPalletsDisplayClass. It copies that into CleanupPalletsJob,
 * completes pending dependencies, and runs the job synchronously over the pallet query through a
 * Burst delegate. Each disallowed stack is moved whole into the first inventory
 * FindInventoryWithSpace returns. The entity array is disposed after the run.
 */
using System;
using static Equipment;
using static Storage;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Profiling;
using UnityEngine;
using CodeGeneratedJobForEach = Unity.Entities.CodeGeneratedJobForEach;

[UpdateInGroup(typeof(GameSimulationGroup))]
public partial class InventoryMoverSystem : SystemBase
{
    /// <summary>
    /// Counter incremented once per update and handed to the job to stagger which pallets are
    /// checked each frame.
    /// </summary>
    private float _frameCount;

    protected override void OnCreate()
    {
        // The system does not update until a GameInitialized singleton exists.
        base.RequireSingletonForUpdate<GameInitialized>();
    }

    private EntityQuery _palletQuery;
    private ProfilerMarker _cleanupPalletsMarker;

    /// <summary>
    /// Builds the pallet query, the plain and Burst-compiled run delegates, and the profiler
    /// marker. OnUpdate depends on all of them being set.
    /// </summary>
    protected override void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();
        this._palletQuery = GetPalletQuery(this);
        CleanupPalletsJob.s_RunWithoutJobSystemDelegateFieldNoBurst = CleanupPalletsJob.RunWithoutJobSystem;
        CleanupPalletsJob.s_RunWithoutJobSystemDelegateFieldBurst = InternalCompilerInterface.BurstCompile(CleanupPalletsJob.s_RunWithoutJobSystemDelegateFieldNoBurst);
        this._cleanupPalletsMarker = new ProfilerMarker("Cleanup_Pallets");
    }

    protected override void OnUpdate()
    {
        // NPCDeliverItems must already exist in this world, since its query and lookup data feed
        // the job.
        var npcDelivery = World.GetExistingSystem<NPCDeliverItems>();
        // The post-increment hands the job the value from before this update's increment.
        var displayClass = new CleanupPalletsDisplayClass
        {
            frameCount = _frameCount++,
            _this = this,
            storageEntities = npcDelivery.warehouseInventoriesQuery.ToEntityArray(Allocator.TempJob)
        };
        // Fills the holder's lookup data in place, through the ref, before the job copies it.
        npcDelivery.GetInventoryLookupData(ref displayClass.data);

        using (_cleanupPalletsMarker.Auto())
        {
            var job = new CleanupPalletsJob();
            job.ScheduleTimeInitialize(this, ref displayClass);
            // Completing outstanding jobs first ensures nothing scheduled is still touching the
            // inventory buffers that the synchronous run reads and changes.
            CompleteDependency();
            // Runs on the calling thread over every chunk of the pallet query; it is not
            // scheduled.
            CleanupPalletsJob.s_RunWithoutJobSystemDelegateFieldBurst(_palletQuery, job);
        }

        displayClass.storageEntities.Dispose();
    }
    /// <summary>
    /// Static so any system can build the same query. It requires Pallet and StorageUnit and
    /// excludes PlannedForConstruction and MarkedForRemoval.
    /// </summary>
    public static EntityQuery GetPalletQuery(ComponentSystemBase componentSystem)
    {
        var query = new EntityQueryDesc[]
        {
            new EntityQueryDesc
            {
                All = new ComponentType[2]
                    {ComponentType.ReadOnly<Pallet>(), ComponentType.ReadOnly<StorageUnit>(),},
                None = new ComponentType[2]
                    {ComponentType.ReadWrite<PlannedForConstruction>(),ComponentType.ReadWrite<MarkedForRemoval>()},
                Options = EntityQueryOptions.Default,
            }
        };
        var entityQuery = componentSystem.GetEntityQuery(query);
        return entityQuery;
    }

    [DOTSCompilerGenerated]
    [Unity.Burst.BurstCompile]
    [Unity.Burst.NoAlias]
    private partial struct CleanupPalletsJob : Unity.Entities.IJobChunk
    {
		
        /// <summary>
        /// Copied from the system's counter; only used by the stagger test in the lambda body.
        /// </summary>
        public float frameCount;
        
        public Inventory.LookupData data;
        /// <summary>
        /// Candidate destination inventories; the job only reads them.
        /// </summary>
        public NativeArray<Entity> storageEntities;
        [Unity.Burst.NoAlias]
        private BufferFromEntity<InventoryUnit> _BufferFromEntity_InventoryUnit_0;
        private LambdaParameterValueProviders _lambdaParameterValueProviders;
        [NativeDisableUnsafePtrRestriction]
        private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;
        internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;
        internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldBurst;

        /// <summary>
        /// Each pallet is only processed when (entity.Index + frameCount) is a multiple of 30. For
        /// example, an entity with Index 7 is checked when frameCount is 23, 53, 83 and so on, so
        /// the work spreads across frames.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal void OriginalLambdaBody(Unity.Entities.Entity entity, in StorageUnit storage)
        {
            // Only once in a while
            if ((entity.Index + frameCount) % 30 != 0)
                return;
    
            // StorageUnit.Inventory names a separate entity whose InventoryUnit buffer holds the
            // pallet's items.
            var inventory = _BufferFromEntity_InventoryUnit_0[storage.Inventory];
    
            // Iterates from the end, so if MoveItems shrinks the buffer, the indices not yet
            // visited stay valid.
            for (var i = inventory.Length - 1; i >= 0; i--)
            {
                var filterType = Inventory.GetFilterType(inventory[i], data, out var id);
                if (!Inventory.IsItemAllowed(inventory[i], filterType, id, storage.Inventory, data))
                {
                    // When no inventory has room, the item stays where it is until a later check.
                    var otherEntity = Inventory.FindInventoryWithSpace(inventory[i], storageEntities, data);
                    if (otherEntity != Entity.Null)
                    {
                        // Moves the entire stack count of that unit in one call.
                        Inventory.MoveItems(data.holders, data.slots, storage.Inventory, otherEntity, inventory[i], inventory[i].StackCount);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the holder's values into the job; ScheduleTimeInitialize calls this before the
        /// run.
        /// </summary>
        public void ReadFromDisplayClass(ref CleanupPalletsDisplayClass displayClass)
        {
            frameCount = displayClass.frameCount;
            data = displayClass.data;
            storageEntities = displayClass.storageEntities;
        }

        /// <summary>
        /// Reverse of ReadFromDisplayClass, copying the job's fields back into the holder.
        /// </summary>
        public void WriteToDisplayClass(ref CleanupPalletsDisplayClass displayClass)
        {
            displayClass.frameCount = frameCount;
            displayClass.data = data;
            displayClass.storageEntities = storageEntities;
        }

        /// <summary>
        /// Feeds each entity in the chunk, with its StorageUnit, to the lambda body by index.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void IterateEntities(ref Unity.Entities.ArchetypeChunk chunk, 
            [Unity.Burst.NoAliasAttribute] ref LambdaParameterValueProviders.Runtimes runtimes)
        {
            // Iterate over all of the entities in the chunk, executing the content of the lambda for each
            int count = chunk.Count;
            
            for (int i = 0; i < count; ++i)
            {
                OriginalLambdaBody(runtimes.runtime_entity.For(i), 
                    runtimes.runtime_storage.For(i));
            }
        }

        /// <summary>
        /// Sets up the per-parameter providers, then copies the holder's values. It fetches
        /// InventoryUnit buffers with write access (false means not read-only), because items are
        /// moved.
        /// </summary>
        public void ScheduleTimeInitialize(InventoryMoverSystem componentSystem, ref CleanupPalletsDisplayClass displayClass)
        {
            _lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
            ReadFromDisplayClass(ref displayClass);
            _BufferFromEntity_InventoryUnit_0 = ((ComponentSystemBase)componentSystem).GetBufferFromEntity<InventoryUnit>(false);
        }

        /// <summary>
        /// Called once per chunk: prepares the chunk's entity and StorageUnit accessors, then
        /// iterates them.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
        {
            var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunkIndex, chunk.Count);
            IterateEntities(ref chunk, ref runtimes);
        }

        /// <summary>
        /// Unboxes the job data and runs it over the query; this is the target of both run
        /// delegates.
        /// </summary>
        public static void RunWithoutJobSystem(EntityQuery query, object jobData)
        {
            ((CleanupPalletsJob)jobData).Run(query);
        }

        /// <summary>
        /// Supplies the lambda's entity and StorageUnit parameters, both read-only, for each chunk.
        /// </summary>
        private struct LambdaParameterValueProviders
        {
            [ReadOnly]
            [Unity.Burst.NoAlias]
            private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity forParameter_entity;
            
            [Unity.Burst.NoAlias]
            [ReadOnly]
            private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<StorageUnit> forParameter_storage;

            public void ScheduleTimeInitialize(InventoryMoverSystem componentSystem)
            {
                forParameter_entity.ScheduleTimeInitialize(componentSystem, true);
                forParameter_storage.ScheduleTimeInitialize(componentSystem, true);
            }

            public Runtimes PrepareToExecuteOnEntitiesInMethod(
                ref ArchetypeChunk p0, int p1, int p2)
            {
                Runtimes v = new Runtimes();
                v.runtime_entity = forParameter_entity.PrepareToExecuteOnEntitiesIn(ref p0
                    );
                v.runtime_storage = forParameter_storage.PrepareToExecuteOnEntitiesIn(ref p0
                    );
                return v;
            }

            [Unity.Burst.NoAlias]
            public struct Runtimes
            {
                [Unity.Burst.NoAlias]
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime runtime_entity;
                [Unity.Burst.NoAlias]
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<StorageUnit>.Runtime runtime_storage;
            }
        }
    }

    /// <summary>
    /// Holder carrying OnUpdate's frame counter, lookup data and storage entity array into the job.
    /// </summary>
    private struct CleanupPalletsDisplayClass
	{
        
        public float frameCount;

        
        public InventoryMoverSystem _this;

        
        public Inventory.LookupData data;
        public Unity.Collections.NativeArray<Unity.Entities.Entity> storageEntities;

/// <summary>
/// Calling this always throws; the real per-entity logic is in
/// CleanupPalletsJob.OriginalLambdaBody.
/// </summary>
internal void OnUpdateLambda(
		Unity.Entities.Entity entity, in Storage.StorageUnit storage
	)
        {LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
        }
	}
}
