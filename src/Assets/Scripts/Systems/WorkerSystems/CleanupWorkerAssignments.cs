/*
 * Purges cached assignment entries for entities that still carry the WorkerAssignments.Cached tag
 * but no longer have a Worker.State. The system runs after WorkerAssignments, and only once a
 * GameInitialized singleton exists and such entities are present. For each match, the
 * ForEach_D549DFBB job removes every entry naming that entity as worker from the WorkerAssignments
 * _assignmentCache set, then queues removal of the Cached tag. OnUpdate plays that removal back
 * after the job, so the entity drops out of the query. Unlike the room and content cleanups, it
 * needs no buffer lookup, only the set and a command buffer.
 */
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Entities;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Profiling;
using CodeGeneratedJobForEach = Unity.Entities.CodeGeneratedJobForEach;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(WorkerAssignments))]
public partial class CleanupWorkerAssignments : SystemBase
{
    private EntityQuery _query;
    private EntityQuery _generatedQuery;
    private ProfilerMarker _profilerMarker;

    protected override void OnCreate()
    {
        // Updates need both a GameInitialized singleton and at least one entity matching _query.
        RequireSingletonForUpdate<GameInitialized>();
        RequireForUpdate(_query);
    }

    protected override unsafe void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();
        _generatedQuery = CodeGeneratedQuery_0(this);
        _query = _generatedQuery;
        ForEach_D549DFBB.s_RunWithoutJobSystemDelegateFieldNoBurst = new Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(ForEach_D549DFBB.RunWithoutJobSystem);
        ForEach_D549DFBB.s_RunWithoutJobSystemDelegateFieldBurst = Unity.Entities.InternalCompilerInterface.BurstCompile(ForEach_D549DFBB.s_RunWithoutJobSystemDelegateFieldNoBurst);
        _profilerMarker = new ProfilerMarker("CleanupWorkerAssignments");
    }

    protected override void OnUpdate()
    {
        // Takes the WorkerAssignments system's _assignmentCache set itself, so removals made in
        // the job change the shared cache.
        var displayClass = new DisplayClass_OnUpdate
        {
            cache = World.GetExistingSystem<WorkerAssignments>()._assignmentCache,
            ecb = new EntityCommandBuffer(Allocator.TempJob)
        };

        using (_profilerMarker.Auto())
        {
            var job = new ForEach_D549DFBB();
            job.ScheduleTimeInitialize(this, ref displayClass);
            // Completes pending jobs before the job touches the cache and chunks on the main
            // thread.
            CompleteDependency();
            ForEach_D549DFBB.s_RunWithoutJobSystemDelegateFieldBurst(_generatedQuery, job);
        }

        // Playback drops the Cached tags, so the same entities do not match the query on the next
        // update.
        displayClass.ecb.Playback(EntityManager);
        displayClass.ecb.Dispose();
    }

    public static EntityQuery CodeGeneratedQuery_0(ComponentSystemBase componentSystem)
    {
        var _filter_0 = new EntityQueryDesc[] {
        new EntityQueryDesc()
        {
        // Listing Worker.State under None excludes active workers; only entities lacking that
        // component are purged.
        All = new ComponentType[]{
        ComponentType.ReadOnly<WorkerAssignments.Cached>()},
        None = new ComponentType[]{
        ComponentType.ReadWrite<Worker.State>()},
        }
        };
        return componentSystem.GetEntityQuery(_filter_0);
    }

    [StructLayout(LayoutKind.Auto)]
    private struct DisplayClass_OnUpdate
    {
        public NativeHashSet<WorkerAssignments.WorkerEntry> cache;
        public EntityCommandBuffer ecb;

        internal void OriginalLambdaBody(Entity worker)
        {
            LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
        }
    }

    [Unity.Burst.NoAliasAttribute]
    [Unity.Burst.BurstCompileAttribute]
    [Unity.Entities.DOTSCompilerGeneratedAttribute]
    private partial struct ForEach_D549DFBB : IJobChunk
    {
        public NativeHashSet<WorkerAssignments.WorkerEntry> cache;
        public EntityCommandBuffer ecb;

        private LambdaParameterValueProviders _lambdaParameterValueProviders;

        [NativeDisableUnsafePtrRestriction]
        private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;
        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldBurst;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal void OriginalLambdaBody(Entity worker)
        {
            // Entries are first copied into a temporary array, so removal never happens on the set
            // being enumerated; each matched entity costs a full copy of the cache.
            var cacheArray = cache.ToNativeArray(Allocator.Temp);
            foreach (var entry in cacheArray)
            {
                // Every entry naming this worker is removed, whatever its target.
                if (entry.Worker == worker)
                {
                    cache.Remove(entry);
                }
            }
            // Queued rather than applied, because removing a component immediately would change
            // the chunk being iterated.
            ecb.RemoveComponent<WorkerAssignments.Cached>(worker);
        }

        public void ReadFromDisplayClass(ref DisplayClass_OnUpdate displayClass)
        {
            cache = displayClass.cache;
            ecb = displayClass.ecb;
        }

        public void WriteToDisplayClass(ref DisplayClass_OnUpdate displayClass)
        {
            displayClass.cache = cache;
            displayClass.ecb = ecb;
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void IterateEntities(ref ArchetypeChunk chunk, [NoAlias] ref LambdaParameterValueProviders.Runtimes runtimes)
        {
            var entityCount = chunk.Count;
            int i = 0;

            while (i != entityCount)
            {
                OriginalLambdaBody(runtimes.runtime_worker.For(i));
                ++i;
            }
        }

        /// <summary>
        /// Only the providers and captured values are set up; this job needs no buffer lookup.
        /// </summary>
        public void ScheduleTimeInitialize(CleanupWorkerAssignments componentSystem, ref DisplayClass_OnUpdate displayClass)
        {
            _lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
            ReadFromDisplayClass(ref displayClass);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
        {
            // Builds the per-chunk accessor for the entity before iterating its entities.
            var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunkIndex, firstEntityIndex);
            IterateEntities(ref chunk, ref runtimes);
        }

        /// <summary>
        /// Delegate target that unboxes the job and runs it over the query on the calling thread.
        /// </summary>
        public static void RunWithoutJobSystem(EntityQuery query, object jobData)
        {
            ((ForEach_D549DFBB)jobData).Run(query);
        }

        private struct LambdaParameterValueProviders
        {
            /// <summary>
            /// Read-only entity provider; the body takes nothing else.
            /// </summary>
            [Unity.Collections.ReadOnlyAttribute]
            [NoAliasAttribute] private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity forParameter_worker;

            public void ScheduleTimeInitialize(CleanupWorkerAssignments componentSystem)
            {
                forParameter_worker.ScheduleTimeInitialize(componentSystem, true);
            }

            /// <summary>
            /// Fills a fresh Runtimes for the chunk; the index arguments are unused.
            /// </summary>
            public Runtimes PrepareToExecuteOnEntitiesInMethod(ref ArchetypeChunk chunk, int chunkBaseIndex, int firstEntityIndex)
            {
                Runtimes runtimes;
                runtimes = default;
                runtimes.runtime_worker = forParameter_worker.PrepareToExecuteOnEntitiesIn(ref chunk);
                return runtimes;
            }

            [NoAliasAttribute]
            public struct Runtimes
            {
                [NoAliasAttribute] public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime runtime_worker;
            }
        }
    }
}
