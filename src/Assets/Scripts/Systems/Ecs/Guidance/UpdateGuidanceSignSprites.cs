/*
 * Each late-simulation update, this system refreshes guidance sign sprites once per sign entity
 * and keeps a marker component in step with that work. The first pass selects entities that have
 * GuidanceSign and MonoPrefabState but no GuidanceSignSpriteState. It asks the matching spawned
 * GameObject's GuidanceSignSprite to update, then queues the marker onto the entity. The second
 * pass queues removal of the marker from entities that have lost GuidanceSign, so a sign added
 * back later is refreshed again. Both passes write into one EntityCommandBuffer owned by OnUpdate,
 * which plays it back and disposes it after both have run.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Entities.CodeGeneratedJobForEach;
using Unity.Mathematics;
using UnityEngine;

[Unity.Entities.UpdateInGroupAttribute(typeof(LateSimulationSystemGroup))]
[Unity.Entities.UpdateBeforeAttribute(typeof(EntityPrefabCommandBufferSystem))]
[Unity.Entities.UpdateAfterAttribute(typeof(PostSimulationCommandBufferSystem))]
public partial class UpdateGuidanceSignSprites : SystemBase { 
    /// <summary>
    /// Matches signs whose sprite has not yet been refreshed; see CreateSpriteQuery.
    /// </summary>
    private EntityQuery _spriteQuery;

    private Unity.Profiling.ProfilerMarker _spriteJobMarker;

    /// <summary>
    /// Matches entities that still carry the marker after their GuidanceSign is gone; see
    /// CreateStaleSpriteQuery.
    /// </summary>
    private EntityQuery _staleSpriteQuery;

    private Unity.Profiling.ProfilerMarker _staleSpriteJobMarker;

    public UpdateGuidanceSignSprites() {
    }

    /// <summary>
    /// OnUpdate calls the static run delegates set here and uses both queries, so this setup must
    /// finish before the first update.
    /// </summary>
    protected unsafe override void OnCreateForCompiler() {
        base.OnCreateForCompiler();
        _spriteQuery = CreateSpriteQuery(this);
        // The sprite pass keeps only a non-Burst delegate because its body calls managed code:
        // GameManager, GetComponent and a MonoBehaviour method.
        UpdateSpriteJob.s_RunWithoutJobSystemDelegateFieldNoBurst = new InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(UpdateSpriteJob.RunWithoutJobSystem);
        _spriteJobMarker = new Unity.Profiling.ProfilerMarker("OnUpdate_LambdaJob0");
        _staleSpriteQuery = CreateStaleSpriteQuery(this);
        RemoveSpriteStateJob.s_RunWithoutJobSystemDelegateFieldNoBurst = new InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(RemoveSpriteStateJob.RunWithoutJobSystem);
        // The removal pass only touches an Entity and the command buffer, so OnUpdate runs it
        // through this Burst-compiled delegate.
        RemoveSpriteStateJob.s_RunWithoutJobSystemDelegateFieldBurst = InternalCompilerInterface.BurstCompile(RemoveSpriteStateJob.s_RunWithoutJobSystemDelegateFieldNoBurst);
        _staleSpriteJobMarker = new Unity.Profiling.ProfilerMarker("OnUpdate_LambdaJob1");
    }

    protected override void OnUpdate() {
        // TempJob allocation; one buffer is shared by both passes through DisplayClass and
        // disposed at the end of this method.
        var displayClass = new DisplayClass { ecb = new EntityCommandBuffer(Allocator.TempJob) };

        using (_spriteJobMarker.Auto())
        {
            var job = new UpdateSpriteJob();
            job.ScheduleTimeInitialize(this, ref displayClass);
            // The sprite pass runs synchronously on the main thread, so jobs still scheduled on
            // this system's dependency are completed before it reads component data.
            CompleteDependency();
            // Runs the job over every chunk matching _spriteQuery on the current thread rather
            // than scheduling it.
            UpdateSpriteJob.s_RunWithoutJobSystemDelegateFieldNoBurst(_spriteQuery, job);
        }

        using (_staleSpriteJobMarker.Auto())
        {
            var job = new RemoveSpriteStateJob();
            job.ScheduleTimeInitialize(this, ref displayClass);
            RemoveSpriteStateJob.s_RunWithoutJobSystemDelegateFieldBurst(_staleSpriteQuery, job);
        }

        // Structural changes are applied only here, after both passes. Neither pass changes which
        // entities its query matches while it iterates. For example, an entity refreshed this
        // frame gains GuidanceSignSpriteState only at playback and drops out of _spriteQuery on
        // the next update.
        displayClass.ecb.Playback(EntityManager);
        displayClass.ecb.Dispose();
    }

    /// <summary>
    /// An entity matches only until its GuidanceSignSpriteState marker is added, which is what
    /// limits the refresh to once per sign.
    /// </summary>
    public static EntityQuery CreateSpriteQuery(UpdateGuidanceSignSprites componentSystem) {
        return componentSystem.GetEntityQuery(new EntityQueryDesc[1]
        {
            new EntityQueryDesc
            {
                All = new ComponentType[2]
                {
                    ComponentType.ReadOnly<GuidanceSign>(),
                    ComponentType.ReadOnly<MonoPrefabState>()
                },
                None = new ComponentType[1]
                {
                    ComponentType.ReadWrite<GuidanceSignSpriteState>()
                }
            }
        });
    }

    /// <summary>
    /// The inverse of the sprite query: the marker without the sign means the entity was refreshed
    /// earlier and has since lost GuidanceSign.
    /// </summary>
    public static EntityQuery CreateStaleSpriteQuery(UpdateGuidanceSignSprites componentSystem) {
        return componentSystem.GetEntityQuery(new EntityQueryDesc[1]
        {
            new EntityQueryDesc
            {
                All = new ComponentType[1]
                {
                    ComponentType.ReadOnly<GuidanceSignSpriteState>()
                },
                None = new ComponentType[1]
                {
                    ComponentType.ReadWrite<GuidanceSign>()
                }
            }
        });
    }

    /// <summary>
    /// Carries the shared command buffer into each job through ReadFromDisplayClass. Its two
    /// methods only throw if called; the real per-entity bodies are the jobs' OriginalLambdaBody
    /// methods.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct DisplayClass
    {
        public EntityCommandBuffer ecb;

        internal void UpdateSpriteLambda(Entity entity, in GuidanceSign sign, in MonoPrefabState prefabState)
        {
            LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
        }

        internal void RemoveSpriteStateLambda(Entity entity)
        {
            LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
        }
    }

    [DOTSCompilerGenerated]
    private partial struct UpdateSpriteJob : IJobChunk
    {
        internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;

        public EntityCommandBuffer ecb;

        private LambdaParameterValueProviders _lambdaParameterValueProviders;

        [NativeDisableUnsafePtrRestriction]
        private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

        /// <summary>
        /// Looks up the spawned GameObject by SpawnIndex. If none is returned, the sprite update is
        /// skipped, but the marker is still queued, so the entity is not retried on later updates.
        /// </summary>
        internal void OriginalLambdaBody(Entity entity, in GuidanceSign sign, in MonoPrefabState prefabState)
        {
            var spawnedObject = GameManager.AssetManager.GetSpawnedObject(prefabState.SpawnIndex);
            if (spawnedObject != null)
            {
                spawnedObject.gameObject.GetComponent<GuidanceSignSprite>().UpdateSprite();
            }
            ecb.AddComponent<GuidanceSignSpriteState>(entity);
        }

        public void ReadFromDisplayClass(ref DisplayClass displayClass)
        {
            ecb = displayClass.ecb;
        }

        public void WriteToDisplayClass(ref DisplayClass displayClass)
        {
            displayClass.ecb = ecb;
        }

        /// <summary>
        /// Calls the body once per entity in the chunk, index 0 to chunk.Count - 1, reading entity
        /// and components from the prepared runtimes.
        /// </summary>
        private void IterateEntities(ref ArchetypeChunk chunk, ref LambdaParameterValueProviders.Runtimes runtimes)
        {
            int count = chunk.Count;
            for (int i = 0; i < count; i++)
            {
                OriginalLambdaBody(runtimes.runtime_entity.For(i), in runtimes.runtime_sign.For(i), in runtimes.runtime_prefabState.For(i));
            }
        }

        /// <summary>
        /// Must be called before running the job: it binds the read-only accessors to the system
        /// and copies the command buffer out of displayClass.
        /// </summary>
        public void ScheduleTimeInitialize(UpdateGuidanceSignSprites componentSystem, ref DisplayClass displayClass)
        {
            _lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
            ReadFromDisplayClass(ref displayClass);
        }

        /// <summary>
        /// Prepares per-chunk accessors, then walks every entity in the chunk.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
        {
            var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, firstEntityIndex, chunk.Count);
            IterateEntities(ref chunk, ref runtimes);
        }

        /// <summary>
        /// Unboxes the job copy passed as object and runs it over the query on the calling thread;
        /// OnUpdate reaches this through the stored delegate.
        /// </summary>
        public static void RunWithoutJobSystem(EntityQuery query, object jobData)
        {
            ((UpdateSpriteJob)jobData).Run(query);
        }

        /// <summary>
        /// All three accessors are read-only; the body reads components and makes changes only
        /// through the command buffer.
        /// </summary>
        private struct LambdaParameterValueProviders
        {
            [ReadOnly]
            private LambdaParameterValueProvider_Entity forParameter_entity;

            [ReadOnly]
            private LambdaParameterValueProvider_IComponentData<GuidanceSign> forParameter_sign;

            [ReadOnly]
            private LambdaParameterValueProvider_IComponentData<MonoPrefabState> forParameter_prefabState;

            public void ScheduleTimeInitialize(UpdateGuidanceSignSprites componentSystem)
            {
                forParameter_entity.ScheduleTimeInitialize(componentSystem, isReadOnly: true);
                forParameter_sign.ScheduleTimeInitialize(componentSystem, isReadOnly: true);
                forParameter_prefabState.ScheduleTimeInitialize(componentSystem, isReadOnly: true);
            }

            /// <summary>
            /// Builds accessors for the whole chunk; IterateEntities then indexes them from 0.
            /// </summary>
            public Runtimes PrepareToExecuteOnEntitiesInMethod(ref ArchetypeChunk batchInChunk, int batchStartEntityIndex, int maximumIterationCountToExecute)
            {
                Runtimes result = default(Runtimes);
                result.runtime_entity = forParameter_entity.PrepareToExecuteOnEntitiesIn(ref batchInChunk);
                result.runtime_sign = forParameter_sign.PrepareToExecuteOnEntitiesIn(ref batchInChunk);
                result.runtime_prefabState = forParameter_prefabState.PrepareToExecuteOnEntitiesIn(ref batchInChunk);
                return result;
            }

            public struct Runtimes
            {
                public LambdaParameterValueProvider_Entity.Runtime runtime_entity;

                public LambdaParameterValueProvider_IComponentData<GuidanceSign>.Runtime runtime_sign;

                public LambdaParameterValueProvider_IComponentData<MonoPrefabState>.Runtime runtime_prefabState;
            }
        }
    }


    [BurstCompile]
    [DOTSCompilerGenerated]
    [NoAlias]
    private partial struct RemoveSpriteStateJob : IJobChunk
    {
        internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;

        internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldBurst;

        public EntityCommandBuffer ecb;

        private LambdaParameterValueProviders _lambdaParameterValueProviders;
        
        [NativeDisableUnsafePtrRestriction]
        private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

        /// <summary>
        /// Only queues the removal; the entity loses the marker when OnUpdate plays the buffer
        /// back.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void OriginalLambdaBody(Entity entity)
        {
            ecb.RemoveComponent<GuidanceSignSpriteState>(entity);
        }

        public void ReadFromDisplayClass(ref DisplayClass displayClass)
        {
            ecb = displayClass.ecb;
        }

        public void WriteToDisplayClass(ref DisplayClass displayClass)
        {
            displayClass.ecb = ecb;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void IterateEntities(ref ArchetypeChunk chunk, [NoAlias] ref LambdaParameterValueProviders.Runtimes runtimes)
        {
            int count = chunk.Count;
            for (int i = 0; i < count; i++)
            {
                OriginalLambdaBody(runtimes.runtime_entity.For(i));
            }
        }

        /// <summary>
        /// Same contract as the sprite job: call before running so the entity accessor and the
        /// shared command buffer are in place.
        /// </summary>
        public void ScheduleTimeInitialize(UpdateGuidanceSignSprites componentSystem, ref DisplayClass displayClass)
        {
            _lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
            ReadFromDisplayClass(ref displayClass);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
        {
            var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, firstEntityIndex, chunk.Count);
            IterateEntities(ref chunk, ref runtimes);
        }

        public static void RunWithoutJobSystem(EntityQuery query, object jobData)
        {
            ((RemoveSpriteStateJob)jobData).Run(query);
        }

        /// <summary>
        /// Only the Entity is needed, so this is the sole accessor.
        /// </summary>
        private struct LambdaParameterValueProviders
        {
            [ReadOnly]
            [NoAlias]
            private LambdaParameterValueProvider_Entity forParameter_entity;

            public void ScheduleTimeInitialize(UpdateGuidanceSignSprites componentSystem)
            {
                forParameter_entity.ScheduleTimeInitialize(componentSystem, isReadOnly: true);
            }

            public Runtimes PrepareToExecuteOnEntitiesInMethod(ref ArchetypeChunk batchInChunk, int batchStartEntityIndex, int maximumIterationCountToExecute)
            {
                Runtimes result = default(Runtimes);
                result.runtime_entity = forParameter_entity.PrepareToExecuteOnEntitiesIn(ref batchInChunk);
                return result;
            }

            [NoAlias]
            public struct Runtimes
            {
                [NoAlias]
                public LambdaParameterValueProvider_Entity.Runtime runtime_entity;
            }
        }
    }
}
