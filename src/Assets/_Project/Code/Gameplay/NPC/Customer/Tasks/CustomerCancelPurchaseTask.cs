/*
 * Cancels customer purchase tasks that carry a Cancel tag. Each update builds a command buffer,
 * prepares CancelPurchaseJob with component and buffer lookups, waits on pending jobs, and runs
 * the job on the main thread over every matching task entity. The job may remove the task owner
 * from a cash register's queue. It then queues component removals and task completion, or queues
 * destruction of a task with no customer. Those queued changes are applied only after iteration
 * ends, when OnUpdate plays back and disposes the buffer.
 */
using Unity.Entities;

using static Customer;
#region Usings

using Unity.Profiling;

using static NPCTask;
using static NPC;

using CustomerQueueEntry = Shop.CustomerQueueEntry;
using CashRegister = Shop.CashRegister;
using CodeGeneratedJobForEach = Unity.Entities.CodeGeneratedJobForEach;
#endregion


[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(CustomerActionPlanner))]
public partial class CustomerCancelPurchaseTask : SystemBase
{
    /// <summary>
    /// Holds the same query as _lambdaQuery; it is assigned in OnCreateForCompiler.
    /// </summary>
    private EntityQuery _query;
    protected override void OnCreate()
    {
        // The system skips its update whenever no entity matches this query.
        RequireForUpdate(_query);
    }

    private EntityQuery _lambdaQuery;
    private ProfilerMarker _profilerMarker;
    protected override void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();
        // The query built here drives both the update requirement and the job run.
        _lambdaQuery = CreateEntityQueryForLambdaRef0(this);
        _query = _lambdaQuery;
        CancelPurchaseJob.s_RunWithoutJobSystemDelegateFieldNoBurst = CancelPurchaseJob.RunWithoutJobSystem;
        // OnUpdate calls this Burst-compiled delegate; the non-Burst delegate is its input.
        CancelPurchaseJob.s_RunWithoutJobSystemDelegateFieldBurst = Unity.Entities.InternalCompilerInterface.BurstCompile(CancelPurchaseJob.s_RunWithoutJobSystemDelegateFieldNoBurst);
        _profilerMarker = new ProfilerMarker("Customer_Cancel_Purchase_Task");
    }

    protected override void OnUpdate()
    {
        // The command buffer is created fresh each update and handed to the job through
        // DisplayClass.
        var displayClass = new DisplayClass
        {
            ecb = new EntityCommandBuffer(Unity.Collections.Allocator.TempJob),
            system = this
        };

        using (_profilerMarker.Auto())
        {
            var job = new CancelPurchaseJob();
            job.ScheduleTimeInitialize(this, ref displayClass);
            // Waits for scheduled jobs that touch these components, because the job below reads
            // and writes them directly on the main thread.
            CompleteDependency();
            // Runs the job synchronously across all chunks of the query.
            CancelPurchaseJob.s_RunWithoutJobSystemDelegateFieldBurst(_lambdaQuery, job);
        }

        // Destroy, remove and FinishTask commands take effect only here, after iteration, so
        // entities are not restructured while chunks are walked.
        displayClass.ecb.Playback(EntityManager);
        displayClass.ecb.Dispose();
    }

    public static EntityQuery CreateEntityQueryForLambdaRef0(Unity.Entities.ComponentSystemBase componentSystem)
    {
        // An entity must have all four types: Cancel, NPCTask and CustomerTaskPurchase are
        // read-only, and the Action buffer is writable.
        EntityQuery query = componentSystem.GetEntityQuery(new EntityQueryDesc[1] { new EntityQueryDesc()
        { All = new ComponentType[4] { ComponentType.ReadOnly<Cancel>(), ComponentType.ReadWrite<NPC.Action>(), ComponentType.ReadOnly<NPCTask>(), ComponentType.ReadOnly<CustomerTaskPurchase>() } } });
        return query;
    }

    /// <summary>
    /// Carries the command buffer between OnUpdate and the job via ReadFromDisplayClass and
    /// WriteToDisplayClass.
    /// </summary>
    private struct DisplayClass
    {
        public EntityCommandBuffer ecb;
        public CustomerCancelPurchaseTask system;
        internal void ExecuteLambda(Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, in NPCTask task, in CustomerTaskPurchase purchase)
        {
            // Calling this throws; per-entity work runs in CancelPurchaseJob.OriginalLambdaBody.
            Unity.Entities.LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
        }

    }

    [Unity.Burst.BurstCompileAttribute]
    [Unity.Entities.DOTSCompilerGeneratedAttribute]
    [Unity.Burst.NoAliasAttribute]
    private partial struct CancelPurchaseJob : Unity.Entities.IJobChunk
    {
        public Unity.Entities.EntityCommandBuffer ecb;
        [Unity.Burst.NoAliasAttribute]
        [Unity.Collections.ReadOnlyAttribute]
        private Unity.Entities.ComponentDataFromEntity<CustomerActionPurchase> _ComponentDataFromEntity_CustomerActionPurchase_0;
        [Unity.Burst.NoAliasAttribute]
        [Unity.Collections.ReadOnlyAttribute]
        private Unity.Entities.ComponentDataFromEntity<Shop.CashRegister> _ComponentDataFromEntity_CashRegister_1;
        [Unity.Burst.NoAliasAttribute]
        private Unity.Entities.BufferFromEntity<Shop.CustomerQueueEntry> _BufferFromEntity_CustomerQueueEntry_2;
        private LambdaParameterValueProviders _lambdaParameterValueProviders;
        [Unity.Collections.LowLevel.Unsafe.NativeDisableUnsafePtrRestrictionAttribute]
        private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;
        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;
        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldBurst;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal void OriginalLambdaBody(Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, in NPCTask task, in CustomerTaskPurchase purchase)
        {
            // A task with no customer is destroyed outright, so it skips queue cleanup, the
            // ExitingShop removal and FinishTask.
            if (purchase.Customer == Entity.Null)
            {
                ecb.DestroyEntity(taskEntity);
                return;
            }
            // Queue cleanup applies only to task entities that also have CustomerActionPurchase.
            if (_ComponentDataFromEntity_CustomerActionPurchase_0.HasComponent(taskEntity))
            {
                var customerActionPurchase = _ComponentDataFromEntity_CustomerActionPurchase_0[taskEntity];
                // Only states other than None and Done trigger queue removal; with State None,
                // control falls through directly to the cleanup below.
                if (customerActionPurchase.State != CustomerActionPurchase.ActionState.None && customerActionPurchase.State != CustomerActionPurchase.ActionState.Done)
                {
                    // Confirms the register entity has CashRegister before indexing; the buffer
                    // lookup also expects a CustomerQueueEntry buffer on it.
                    if (purchase.CashRegister != Entity.Null && _ComponentDataFromEntity_CashRegister_1.HasComponent(purchase.CashRegister))
                    {
                        // Unlike the command-buffer calls, this edit takes effect immediately.
                        DynamicBuffer<CustomerQueueEntry> buffer = _BufferFromEntity_CustomerQueueEntry_2[purchase.CashRegister];
                        // Linear scan that removes only the first entry matching the owner.
                        // RemoveAt shifts later entries, so order is kept: a queue [A, Owner, B]
                        // becomes [A, B].
                        for (int j = 0; j < buffer.Length; j++)
                        {
                            if (buffer[j].Customer == task.Owner)
                            {
                                buffer.RemoveAt(j);
                                break;
                            }
                        }
                    }
                }
            }
            // Queued for playback; it applies to the owner whether or not a queue entry was
            // removed.
            ecb.RemoveComponent<Customer.ExitingShop>(task.Owner);
            // Once played back, the task no longer matches this system's query, so it is not
            // cancelled again.
            ecb.RemoveComponent<NPCTask.Cancel>(taskEntity);
            // Cleared immediately through the writable buffer, not through the command buffer.
            actions.Clear();
            // Completion commands are recorded in the same buffer and played back with the
            // removals above.
            NPCTask.FinishTask(ecb, taskEntity, task.Owner, true, true);
        }
        public void ReadFromDisplayClass(ref CustomerCancelPurchaseTask.DisplayClass displayClass)
        {
            // Copies the buffer in before the run; WriteToDisplayClass copies it back.
            ecb = displayClass.ecb;
        }
        public void WriteToDisplayClass(ref CustomerCancelPurchaseTask.DisplayClass displayClass)
        {
            displayClass.ecb = ecb;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void IterateEntities(ref ArchetypeChunk chunk, [Unity.Burst.NoAliasAttribute]ref LambdaParameterValueProviders.Runtimes runtimes)
        {
            // Walks each entity in the chunk, fetching its task entity, actions, NPCTask and
            // purchase by index.
            int count = chunk.Count;
            for (
            int i = 0;
            i < count; i++)
            {
                // The buffer is held in a local so it can be passed by ref.
                var actions = runtimes.runtime_actions.For(i);
                OriginalLambdaBody(runtimes.runtime_taskEntity.For(i), ref actions, runtimes.runtime_task.For(i), runtimes.runtime_purchase.For(i));
            }

        }

        /// <summary>
        /// Must run before each run so the lookups reflect current data. The true flag makes a
        /// lookup read-only and false makes it writable, matching how OriginalLambdaBody uses each
        /// one.
        /// </summary>
        public void ScheduleTimeInitialize(CustomerCancelPurchaseTask componentSystem, ref CustomerCancelPurchaseTask.DisplayClass displayClass)
        {
            _lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
            ReadFromDisplayClass(ref displayClass);
            _ComponentDataFromEntity_CustomerActionPurchase_0 = ((ComponentSystemBase)componentSystem).GetComponentDataFromEntity<CustomerActionPurchase>(true);
            _ComponentDataFromEntity_CashRegister_1 = ((ComponentSystemBase)componentSystem).GetComponentDataFromEntity<Shop.CashRegister>(true);
            _BufferFromEntity_CustomerQueueEntry_2 = ((ComponentSystemBase)componentSystem).GetBufferFromEntity<Shop.CustomerQueueEntry>(false);
        }

        /// <summary>
        /// Per-chunk entry point: binds the parameter accessors to this chunk, then iterates its
        /// entities.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
        {
            var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunkIndex, firstEntityIndex);
            IterateEntities(ref chunk, ref runtimes);
        }

        /// <summary>
        /// Unboxes the job data and runs it over the query; this is the body behind both delegates.
        /// </summary>
        public static void RunWithoutJobSystem(EntityQuery query, object jobData)
        {
            ((CancelPurchaseJob)jobData).Run(query);
        }

        /// <summary>
        /// Per-parameter accessors; their read-only flags match the query's access modes.
        /// </summary>
        private struct LambdaParameterValueProviders
        {
            [Unity.Burst.NoAliasAttribute]
            [Unity.Collections.ReadOnlyAttribute]
            private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity forParameter_taskEntity;
            [Unity.Burst.NoAliasAttribute]
            private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_DynamicBuffer<NPC.Action> forParameter_actions;
            [Unity.Burst.NoAliasAttribute]
            [Unity.Collections.ReadOnlyAttribute]
            private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCTask> forParameter_task;
            [Unity.Collections.ReadOnlyAttribute]
            [Unity.Burst.NoAliasAttribute]
            private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<CustomerTaskPurchase> forParameter_purchase;
            public void ScheduleTimeInitialize(CustomerCancelPurchaseTask componentSystem)
            {
                forParameter_taskEntity.ScheduleTimeInitialize(componentSystem, true);
                forParameter_actions.ScheduleTimeInitialize(componentSystem, false);
                forParameter_task.ScheduleTimeInitialize(componentSystem, true);
                forParameter_purchase.ScheduleTimeInitialize(componentSystem, true);
            }

            /// <summary>
            /// Resolves each accessor against one chunk and returns them together for indexed
            /// access.
            /// </summary>
            public LambdaParameterValueProviders.Runtimes PrepareToExecuteOnEntitiesInMethod(ref ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
            {
                Runtimes runtimes;
                runtimes = default (Runtimes);
                runtimes.runtime_taskEntity = forParameter_taskEntity.PrepareToExecuteOnEntitiesIn(ref chunk);
                runtimes.runtime_actions = forParameter_actions.PrepareToExecuteOnEntitiesIn(ref chunk);
                runtimes.runtime_task = forParameter_task.PrepareToExecuteOnEntitiesIn(ref chunk);
                runtimes.runtime_purchase = forParameter_purchase.PrepareToExecuteOnEntitiesIn(ref chunk);

                return runtimes;
            }

            /// <summary>
            /// Chunk-bound accessors used by IterateEntities for one chunk.
            /// </summary>
            [Unity.Burst.NoAliasAttribute]
            public struct Runtimes
            {
                [Unity.Burst.NoAliasAttribute]
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime runtime_taskEntity;
                [Unity.Burst.NoAliasAttribute]
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_DynamicBuffer<NPC.Action>.Runtime runtime_actions;
                [Unity.Burst.NoAliasAttribute]
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCTask>.Runtime runtime_task;
                [Unity.Burst.NoAliasAttribute]
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<CustomerTaskPurchase>.Runtime runtime_purchase;
            }

        }

    }

}
