/*
 * Advances multi-phase equipment every update: entities with MultiPhaseEquipment.Operating,
 * MultiPhaseEquipment and a ProcessingBlock buffer, and not planned for or under construction,
 * gain progress from game delta time divided by seconds per production block, scaled up while
 * their operator worker has boost time left. When progress runs past the last processing block,
 * the machine's cycle resets and the matching entry in the shared WorkPhaseStatus buffer on the
 * WorkPhaseContainer singleton records one more completed phase. A WorkPhaseReady component is
 * then left on the machine. Each block crossed raises a WorkBlockFinishedEvent. The job runs
 * immediately on the main thread, and all structural changes go to an EntityCommandBuffer that is
 * played back once the job has finished.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using CodeGeneratedJobForEach = Unity.Entities.CodeGeneratedJobForEach;

[UpdateInGroup(typeof(EquipmentSystemGroup))]
public partial class UpdateMultiPhaseTasks : SystemBase
{
    protected override void OnCreate()
    {
        // The system only updates once the GameInitialized singleton exists and the query below
        // matches at least one entity.
        RequireSingletonForUpdate<GameInitialized>();
        RequireForUpdate(_query);
    }

    private EntityQuery _query;
    private EntityQuery __query;
    private ProfilerMarker _ProfilerMarker_NotConvertedLambdaToScheduleInvoke;
    [ReadOnly]
    private EntityQuery _SingletonEntityQuery_WorkPhaseContainer_159;
    [ReadOnly]
    private EntityQuery _SingletonEntityQuery_GameTime_160;

    /// <summary>
    /// Public and static so that other systems can build the same query from their own
    /// ComponentSystemBase.
    /// </summary>
    public static EntityQuery GetQuery(ComponentSystemBase componentSystem)
    {
        return componentSystem.GetEntityQuery(new EntityQueryDesc[] { new EntityQueryDesc {
            All = new ComponentType[] {
                ComponentType.ReadOnly<MultiPhaseEquipment.Operating>(),
                ComponentType.ReadWrite<MultiPhaseEquipment>(),
                ComponentType.ReadWrite<Equipment.ProcessingBlock>()
            },
            None = new ComponentType[] {
                ComponentType.ReadWrite<PlannedForConstruction>(),
                ComponentType.ReadWrite<UnderConstruction>(),
            }
            }});
    }

    /// <summary>
    /// Prepares everything OnUpdate relies on: the equipment query, a non-Burst delegate and a
    /// Burst-compiled delegate that run the job over that query, a profiler marker, and the queries
    /// for the WorkPhaseContainer and GameTime singletons.
    /// </summary>
    protected override void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();
        __query     = GetQuery(this);
        _query      = __query;
        LambdaJob0.s_RunWithoutJobSystemDelegateFieldNoBurst = new Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(LambdaJob0.RunWithoutJobSystem);
        LambdaJob0.s_RunWithoutJobSystemDelegateFieldBurst = Unity.Entities.InternalCompilerInterface.BurstCompile(LambdaJob0.s_RunWithoutJobSystemDelegateFieldNoBurst);
        _ProfilerMarker_NotConvertedLambdaToScheduleInvoke = new ProfilerMarker("OnUpdate_LambdaJob0");
        _SingletonEntityQuery_WorkPhaseContainer_159 = GetEntityQuery(new ComponentType[]{ ComponentType.ReadOnly<WorkPhaseContainer>() });
        _SingletonEntityQuery_GameTime_160 = GetEntityQuery(new ComponentType[]{ ComponentType.ReadOnly<GameTime>() });
    }

    /// <summary>
    /// Collects config values, this frame's delta time and the singleton phase buffer into one
    /// struct, and creates the command buffer. Seeds the job from that struct, then runs it, then
    /// replays the recorded structural changes.
    /// </summary>
    protected override void OnUpdate()
    {
        var displayClass = new LambdaDisplayClass
        {
            ownerSystem = this,
            progressBoostBonus = GameManager.Config.workers.workerBoostWorkSpeedBonusPercentage / 100f,
            deltaTime = _SingletonEntityQuery_GameTime_160.GetSingleton<GameTime>().DeltaTime,
            secondsPerBlock = GameManager.Config.time.secondsPerProductionBlock,
            phaseBuffer = GetBuffer<WorkPhaseStatus>(_SingletonEntityQuery_WorkPhaseContainer_159.GetSingletonEntity()),
            emptyGuid = System.Guid.Empty,
            ecb = new EntityCommandBuffer(Allocator.TempJob)
        };

        using (_ProfilerMarker_NotConvertedLambdaToScheduleInvoke.Auto())
        {
            var job = new LambdaJob0();
            job.ScheduleTimeInitialize(this, ref displayClass);
            // Waits for any scheduled job that touches these components before the job runs on the
            // main thread.
            CompleteDependency();
            LambdaJob0.s_RunWithoutJobSystemDelegateFieldBurst(_query, job);
        }

        // Structural changes are deferred until after iteration, so that adding or removing
        // components does not move entities or invalidate the phase buffer while the job is still
        // walking the chunks.
        displayClass.ecb.Playback(EntityManager);
        displayClass.ecb.Dispose();
    }

    /// <summary>
    /// Carries the per-frame inputs from OnUpdate into the job. LambdaBody only throws; the
    /// per-entity work is done in LambdaJob0.OriginalLambdaBody.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct LambdaDisplayClass
    {
        public UpdateMultiPhaseTasks ownerSystem;
        public float progressBoostBonus;
        public float deltaTime;
        public float secondsPerBlock;
        public DynamicBuffer<WorkPhaseStatus> phaseBuffer;
        public System.Guid emptyGuid;
        public EntityCommandBuffer ecb;

        internal void LambdaBody(Entity entity, ref MultiPhaseEquipment equipment, ref DynamicBuffer<Equipment.ProcessingBlock> blocks)
        {
            LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
        }
    }

    [NoAlias, BurstCompile, Unity.Entities.DOTSCompilerGeneratedAttribute]
    private partial struct LambdaJob0 : IJobChunk
    {
        public float progressBoostBonus;
        public float deltaTime;
        public float secondsPerBlock;
        public DynamicBuffer<WorkPhaseStatus> phaseBuffer;
        public System.Guid emptyGuid;
        public EntityCommandBuffer ecb;

        [NoAlias, ReadOnly]
        private Unity.Entities.ComponentDataFromEntity<Equipment.NeedsOperator> _ComponentDataFromEntity_NeedsOperator_0;
        [NoAlias, ReadOnly]
        private Unity.Entities.ComponentDataFromEntity<Equipment.HasOperator> _ComponentDataFromEntity_HasOperator_1;
        [NoAlias, ReadOnly]
        private Unity.Entities.ComponentDataFromEntity<Worker.State> _ComponentDataFromEntity_State_2;

        private LambdaParameterValueProviders _lambdaParameterValueProviders;

        [Unity.Collections.LowLevel.Unsafe.NativeDisableUnsafePtrRestriction] private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;
        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldBurst;

        /// <summary>
        /// Updates one machine. It first returns without progress or events if the machine needs an
        /// operator and has none. It then applies the time-based progress, handles the cycle wrap
        /// or the block advance, and finally raises a block-finished event whenever the block index
        /// went up.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal void OriginalLambdaBody(Entity entity, ref MultiPhaseEquipment equipment, ref DynamicBuffer<Equipment.ProcessingBlock> blocks)
        {
            if (_ComponentDataFromEntity_NeedsOperator_0.HasComponent(entity) && !_ComponentDataFromEntity_HasOperator_1.HasComponent(entity))
            {
                return;
            }

            float multiplier = 1;

            // Boost applies only when an operator is attached. The operator entity's Worker.State
            // is read to check its remaining boost time.
            if (_ComponentDataFromEntity_HasOperator_1.HasComponent(entity))
            {
                var operatorEntity = _ComponentDataFromEntity_HasOperator_1[entity].Worker;

                if (_ComponentDataFromEntity_State_2[operatorEntity].BoostTimeRemaining > 0)
                {
                    multiplier += progressBoostBonus;
                }
            }

            // PreviousBlockIndex is resynced every frame, so it differs from CurrentBlockIndex
            // only on frames where a block was crossed.
            equipment.PreviousBlockIndex = equipment.CurrentBlockIndex;
            int finishedBlockIndex       = equipment.PreviousBlockIndex;
            // Worked example: a delta time of 0.5, 2 seconds per block and a multiplier of 1.25
            // add 0.3125. Progress 2.9 then becomes 3.2125, which floors to block 3.
            equipment.Progress          += deltaTime / secondsPerBlock * multiplier;
            int blockIndex              = (int)math.floor(equipment.Progress);

            // If there are 3 blocks, block 3 is past the end. The cycle is then complete: progress
            // and both indices reset to 0, and the phase bookkeeping runs.
            if (blockIndex >= blocks.Length)
            {
                equipment.Progress = 0;
                equipment.PreviousBlockIndex = 0;
                equipment.CurrentBlockIndex = 0;

                // Only the first matching entry is updated, because of the break. If no entry has
                // this item, the progress is reset but no WorkPhaseReady is added.
                for (int i = 0; i < phaseBuffer.Length; ++i)
                {
                    // Find the phase that corresponds to this item
                    if (phaseBuffer[i].ItemId == equipment.ItemId)
                    {
                        // Update the number of phases that are complete.
                        if (phaseBuffer[i].Machine == entity || (equipment.CanSplitWork && phaseBuffer[i].Machine == Entity.Null))
                        {
                            var phaseStatus = phaseBuffer[i];
                            phaseStatus.NumCompletedPhases++;
                            // Written back here because the release branch below does not always
                            // run.
                            phaseBuffer[i] = phaseStatus;

                            var workPhaseReady = new WorkPhaseReady { ItemId = phaseBuffer[i].ItemId };
                            workPhaseReady.NumCompletedPhases = phaseStatus.NumCompletedPhases;

                            if (phaseStatus.NumCompletedPhases >= phaseStatus.NumPhases)
                            {
                                workPhaseReady.AllPhasesComplete = true;
                            }
                            else if (phaseStatus.NumCompletedPhases + (phaseStatus.PhasesInProgress - 1) >= phaseStatus.NumPhases)
                            {
                                phaseStatus.PhasesInProgress--;

                                equipment.ItemId = emptyGuid;

                                ecb.RemoveComponent<Equipment.NeedsOperator>(entity);
                                ecb.RemoveComponent<MultiPhaseEquipment.Operating>(entity);

                                phaseBuffer[i] = phaseStatus;
                            }

                            // Leave a component on the machine indicating that work is ready.
                            ecb.AddComponent(entity, workPhaseReady);
                            break;
                        }
                    }
                }
            }
            else
            {
                // CurrentBlockIndex only advances here; in the wrap case it stays at the 0 set
                // above.
                equipment.CurrentBlockIndex = blockIndex;
            }

            // This also fires on the wrapping frame, because blockIndex is then at least
            // blocks.Length while finishedBlockIndex is a valid last index. If progress jumps more
            // than one block in a frame, only the block it started from is reported.
            if (blockIndex > finishedBlockIndex)
            {
                GameEvent.Create<Equipment.WorkBlockFinishedEvent>(ecb, new Equipment.WorkBlockFinishedEvent
                {
                    MachineEntity = entity,
                    BlockIndex = (blockIndex >= blocks.Length) ? finishedBlockIndex | 0x10000 : finishedBlockIndex,
                    IsActiveBlock = blocks[finishedBlockIndex].NeedsOperator
                }, false);
            }
        }

        /// <summary>
        /// Copies the frame inputs from the struct built in OnUpdate. WriteToDisplayClass copies
        /// them back the other way.
        /// </summary>
        public void ReadFromDisplayClass(ref LambdaDisplayClass displayClass)
        {
            progressBoostBonus = displayClass.progressBoostBonus;
            deltaTime = displayClass.deltaTime;
            secondsPerBlock = displayClass.secondsPerBlock;
            phaseBuffer = displayClass.phaseBuffer;
            emptyGuid = displayClass.emptyGuid;
            ecb = displayClass.ecb;
        }

        public void WriteToDisplayClass(ref LambdaDisplayClass displayClass)
        {
            displayClass.progressBoostBonus = progressBoostBonus;
            displayClass.deltaTime = deltaTime;
            displayClass.secondsPerBlock = secondsPerBlock;
            displayClass.phaseBuffer = phaseBuffer;
            displayClass.emptyGuid = emptyGuid;
            displayClass.ecb = ecb;
        }

        /// <summary>
        /// Walks every entity in the chunk. It passes the equipment by reference, so that progress
        /// and index changes are written into the chunk.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void IterateEntities(ref ArchetypeChunk chunk, [NoAlias] ref LambdaParameterValueProviders.Runtimes runtimes)
        {
            int count = chunk.Count;

            for (int i = 0; i < count; ++i)
            {
                ref var _this = ref this;

                var runtime_entity      = runtimes.runtime_entity.For(i);
                ref var runtime_equipment = ref runtimes.runtime_equipment.For(i);
                var runtime_blocks      = runtimes.runtime_blocks.For(i);

                _this.OriginalLambdaBody(runtime_entity, ref runtime_equipment, ref runtime_blocks);
            }
        }

        /// <summary>
        /// Must be called before the job runs. It binds the parameter accessors, copies the frame
        /// inputs and creates the three read-only component lookups.
        /// </summary>
        public void ScheduleTimeInitialize(UpdateMultiPhaseTasks componentSystem, ref LambdaDisplayClass displayClass)
        {
            _lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);

            ReadFromDisplayClass(ref displayClass);

            _ComponentDataFromEntity_NeedsOperator_0 = componentSystem.GetComponentDataFromEntity<Equipment.NeedsOperator>(true);
            _ComponentDataFromEntity_HasOperator_1 = componentSystem.GetComponentDataFromEntity<Equipment.HasOperator>(true);
            _ComponentDataFromEntity_State_2 = componentSystem.GetComponentDataFromEntity<Worker.State>(true);
        }

        /// <summary>
        /// Called once per chunk. It prepares the accessors from the start of the chunk (offset 0)
        /// and then processes its entities.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
        {
            var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunkIndex, 0);
            IterateEntities(ref chunk, ref runtimes);
        }

        /// <summary>
        /// Entry point behind both delegates: it unboxes the job data and runs it over the query on
        /// the calling thread.
        /// </summary>
        public static void RunWithoutJobSystem(EntityQuery query, object jobData)
        {
            ((LambdaJob0)jobData).Run(query);
        }

        private struct LambdaParameterValueProviders
        {
            [NoAlias, ReadOnly]
            private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity forParameter_entity;
            [NoAlias]
            private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<MultiPhaseEquipment> forParameter_equipment;
            [NoAlias]
            private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_DynamicBuffer<Equipment.ProcessingBlock> forParameter_blocks;

            /// <summary>
            /// The entity accessor is read-only (true); the equipment component and the block
            /// buffer are read-write (false).
            /// </summary>
            public void ScheduleTimeInitialize(UpdateMultiPhaseTasks componentSystem)
            {
                forParameter_entity.ScheduleTimeInitialize(componentSystem, true);
                forParameter_equipment.ScheduleTimeInitialize(componentSystem, false);
                forParameter_blocks.ScheduleTimeInitialize(componentSystem, false);
            }

            [NoAlias]
            public struct Runtimes
            {
                [NoAlias]
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime runtime_entity;
                [NoAlias]
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<MultiPhaseEquipment>.Runtime runtime_equipment;
                [NoAlias]
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_DynamicBuffer<Equipment.ProcessingBlock>.Runtime runtime_blocks;
            }

            /// <summary>
            /// Builds the per-chunk accessors that IterateEntities indexes by entity position.
            /// </summary>
            public Runtimes PrepareToExecuteOnEntitiesInMethod(ref ArchetypeChunk archetypeChunk, int unfilteredChunkIndex, int entityOffsetInChunk)
            {
                Runtimes runtimes = new Runtimes();
                runtimes.runtime_entity = forParameter_entity.PrepareToExecuteOnEntitiesIn(ref archetypeChunk);
                runtimes.runtime_equipment = forParameter_equipment.PrepareToExecuteOnEntitiesIn(ref archetypeChunk);
                runtimes.runtime_blocks = forParameter_blocks.PrepareToExecuteOnEntitiesIn(ref archetypeChunk);
                return runtimes;
            }
        }
    }
}
