/*
 * Drops workers' assignments to rooms that are being removed. For each entity tagged Room.Removed,
 * it scans the WorkerAssignments cache for entries targeting that room. It then deletes the first
 * matching assignment from each such worker's Worker.Assignment buffer and queues removal of the
 * worker's WorkerAssignments.Cached tag. OnCreateForCompiler prepares the query and runner
 * delegates, and OnUpdate copies the shared assignment data and a command buffer into
 * DisplayClass_OnUpdate, runs ForEach_ADF1877D on the main thread, and plays back the tag removals
 * afterwards.
 */
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Entities;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Profiling;
using CodeGeneratedJobForEach = Unity.Entities.CodeGeneratedJobForEach;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateBefore(typeof(CleanupRemovedRoomContent))]
public partial class CleanupRemovedRoomAssignments : SystemBase
{
    /// <summary>
    /// _query gates updates and _generatedQuery is walked by the job; both are set to the same
    /// query.
    /// </summary>
    private EntityQuery _query;
    private EntityQuery _generatedQuery;
    private ProfilerMarker _profilerMarker;

    protected override void OnCreate()
    {
        // Updates are skipped while no entity carries Room.Removed; OnCreateForCompiler has
        // already set _query by this point.
        RequireForUpdate(_query);
    }

    protected override unsafe void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();
        _generatedQuery = CodeGeneratedQuery_0(this);
        _query = _generatedQuery;
        // Wraps RunWithoutJobSystem in a delegate; the Burst-compiled copy made next is the one
        // OnUpdate invokes.
        ForEach_ADF1877D.s_RunWithoutJobSystemDelegateFieldNoBurst = new Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(ForEach_ADF1877D.RunWithoutJobSystem);
        ForEach_ADF1877D.s_RunWithoutJobSystemDelegateFieldBurst = Unity.Entities.InternalCompilerInterface.BurstCompile(ForEach_ADF1877D.s_RunWithoutJobSystemDelegateFieldNoBurst);
        _profilerMarker = new ProfilerMarker("CleanupRemovedRoomAssignments");
    }

    protected override void OnUpdate()
    {
        // TempJob allocation lets the job carry the command buffer, which is disposed after
        // playback at the end.
        var displayClass = new DisplayClass_OnUpdate
        {
            assignmentData = World.GetExistingSystem<WorkerAssignments>().GetAssignmentData(),
            system = this,
            ecb = new EntityCommandBuffer(Allocator.TempJob)
        };

        using (_profilerMarker.Auto())
        {
            var job = new ForEach_ADF1877D();
            job.ScheduleTimeInitialize(this, ref displayClass);
            // Outstanding jobs must finish first, since the job edits assignment buffers in place
            // on the main thread.
            CompleteDependency();
            ForEach_ADF1877D.s_RunWithoutJobSystemDelegateFieldBurst(_generatedQuery, job);
        }

        // Tag removals are deferred to this point, so entities change archetype only after
        // iteration ends.
        displayClass.ecb.Playback(EntityManager);
        displayClass.ecb.Dispose();
    }

    public static EntityQuery CodeGeneratedQuery_0(ComponentSystemBase componentSystem)
    {
        var _filter_0 = new EntityQueryDesc[] {
        new EntityQueryDesc
        {
        // Matches any entity tagged Room.Removed, whatever else it has; the body uses only the
        // entity itself.
        All = new ComponentType[]{
        ComponentType.ReadOnly<Room.Removed>()}
        }
        };
        return componentSystem.GetEntityQuery(_filter_0);
    }

    /// <summary>
    /// Holds what OnUpdate passes to the job. Its OriginalLambdaBody throws when called, because
    /// the real body is in ForEach_ADF1877D.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct DisplayClass_OnUpdate
    {
        public WorkerAssignments.AssignmentData assignmentData;
        public CleanupRemovedRoomAssignments system;
        public EntityCommandBuffer ecb;

        internal void OriginalLambdaBody(Entity entity)
        {
            LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
        }
    }

    [Unity.Entities.DOTSCompilerGeneratedAttribute]
    [Unity.Burst.NoAliasAttribute]
    [Unity.Burst.BurstCompileAttribute]
    private partial struct ForEach_ADF1877D : IJobChunk
    {
        public WorkerAssignments.AssignmentData assignmentData;
        public EntityCommandBuffer ecb;

        /// <summary>
        /// Writable lookup of worker assignment buffers, taken in ScheduleTimeInitialize.
        /// </summary>
        [NoAlias]
        private BufferFromEntity<Worker.Assignment> _BufferFromEntity_Assignment_0;

        private LambdaParameterValueProviders _valueProviders;

        [NativeDisableUnsafePtrRestriction]
        private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;
        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldBurst;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal void OriginalLambdaBody(Entity entity)
        {
            // Every cache entry targeting the removed room identifies a worker to clean up; the
            // cache itself is left unchanged here.
            foreach (var entry in assignmentData.assignmentCache)
            {
                if (entry.Target == entity)
                {
                    var buffer = _BufferFromEntity_Assignment_0[entry.Worker];
                    // Deletes only the first assignment to the room; any later duplicate stays in
                    // the buffer.
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        if (buffer[i].Target == entity)
                        {
                            buffer.RemoveAt(i);
                            break;
                        }
                    }
                    // Queued even when the buffer held no matching assignment, so the Cached tag
                    // is dropped in every matched case.
                    ecb.RemoveComponent<WorkerAssignments.Cached>(entry.Worker);
                }
            }
        }

        public void ReadFromDisplayClass(ref DisplayClass_OnUpdate displayClass)
        {
            assignmentData = displayClass.assignmentData;
            ecb = displayClass.ecb;
        }

        public void WriteToDisplayClass(ref DisplayClass_OnUpdate displayClass)
        {
            displayClass.assignmentData = assignmentData;
            displayClass.ecb = ecb;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void IterateEntities(ref ArchetypeChunk chunk, [NoAlias] ref LambdaParameterValueProviders.Runtimes runtimes)
        {
            // One call per entity in the chunk, passing only the entity.
            var entityCount = chunk.Count;
            int i = 0;

        while (i != entityCount)
        {
            OriginalLambdaBody(runtimes.runtime_entity.For(i));
            ++i;
        }
        }

        /// <summary>
        /// Prepares the entity provider, copies in the captured values and acquires the buffer
        /// lookup; all three must be set before Run.
        /// </summary>
        public void ScheduleTimeInitialize(CleanupRemovedRoomAssignments componentSystem, ref DisplayClass_OnUpdate displayClass)
        {
            _valueProviders.ScheduleTimeInitialize(componentSystem);
            ReadFromDisplayClass(ref displayClass);
            _BufferFromEntity_Assignment_0 = componentSystem.GetBufferFromEntity<Worker.Assignment>();
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
        {
            // The per-chunk entity accessor is built first; chunkIndex and firstEntityIndex are
            // passed along but not used.
            var runtimes = _valueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunkIndex, firstEntityIndex);
            IterateEntities(ref chunk, ref runtimes);
        }

        /// <summary>
        /// Called through the delegates: unboxes the job and runs it over the query synchronously.
        /// </summary>
        public static void RunWithoutJobSystem(EntityQuery query, object jobData)
        {
            ((ForEach_ADF1877D)jobData).Run(query);
        }

        private struct LambdaParameterValueProviders
        {
            /// <summary>
            /// This is the only provider, since the body takes just the entity, and it is marked
            /// read-only.
            /// </summary>
            [Unity.Collections.ReadOnlyAttribute]
            [NoAliasAttribute] private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity forParameter_entity;

            public void ScheduleTimeInitialize(CleanupRemovedRoomAssignments componentSystem)
            {
                forParameter_entity.ScheduleTimeInitialize(componentSystem, true);
            }

            public Runtimes PrepareToExecuteOnEntitiesInMethod(ref ArchetypeChunk chunk, int chunkBaseIndex, int firstEntityIndex)
            {
                Runtimes runtimes;
                runtimes = default;
                runtimes.runtime_entity = forParameter_entity.PrepareToExecuteOnEntitiesIn(ref chunk);
                return runtimes;
            }

            [NoAliasAttribute]
            public struct Runtimes
            {
                [NoAliasAttribute] public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime runtime_entity;
            }
        }
    }
}
