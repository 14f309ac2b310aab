/*
 * Sets up the rest action for worker tasks. Each update it takes every task entity that has
 * WorkerActionRest and NPCTask but no WorkerActionRest.Started, tags it as started through the
 * end-of-simulation command buffer, and decides where the owning worker goes and how fast.
 * OnUpdate fills the lambda field struct with a command buffer and a freshly seeded Random. It
 * copies these and the component and buffer lookups into Job_Run_0, completes pending jobs, and
 * runs the job on the calling thread through a Burst-compiled delegate. The job walks each chunk
 * and calls OriginalLambdaBody for each entity. That method reserves a free interaction item or
 * picks a point in the room, sets the move speed, and queues animation events.
 */
using BovineLabs.Event;
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using CodeGeneratedJobForEach = Unity.Entities.CodeGeneratedJobForEach;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public partial class WorkerInitRestAction : SystemBase {
    /// <summary>
    /// Its playback applies the Started tag and the animation events queued by the job. OnUpdate
    /// registers the system's dependency with it, so playback waits for that work.
    /// </summary>
    private EntityCommandBufferSystem _endSimulationEcbSystem;

    /// <summary>
    /// Built in OnCreateForCompiler. It gates updates and is also the set of entities the job
    /// iterates over.
    /// </summary>
    private EntityQuery _query;

    private Unity.Profiling.ProfilerMarker _mCodeRegion;

    protected override void OnCreate() {
        _endSimulationEcbSystem = World.GetExistingSystem<EndGameSimulationCommandBufferSystem>();

        // The system stays idle until a GameInitialized singleton exists and the query matches at
        // least one entity.
        RequireSingletonForUpdate<GameInitialized>();
        // Depends on _query already being assigned, which happens in OnCreateForCompiler; Entities
        // calls that before OnCreate.
        RequireForUpdate(_query);
    }

    /// <summary>
    /// Excluding WorkerActionRest.Started means a rest action stops matching once the command
    /// buffer plays back the tag, so each task is set up once.
    /// </summary>
    public static EntityQuery GetEntityQuery(ComponentSystemBase componentSystem) {
        var queryDesc = new[] {
            new EntityQueryDesc {
                All = new ComponentType[] {
                    ComponentType.ReadWrite<WorkerActionRest>(),
                    ComponentType.ReadOnly<NPCTask>()
                },

                None = new ComponentType[] {
                    ComponentType.ReadWrite<WorkerActionRest.Started>()
                }
            }
        };

        var query = componentSystem.GetEntityQuery(queryDesc);

        return query;
    }

    protected override void OnCreateForCompiler() {
        base.OnCreateForCompiler();
        _query = GetEntityQuery(this);
        // The non-Burst delegate wraps RunWithoutJobSystem. The Burst-compiled copy built from it
        // is the one OnUpdate calls.
        Job_Run_0.s_RunWithoutJobSystemDelegateFieldNoBurst =
            new Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(Job_Run_0.RunWithoutJobSystem);
        Job_Run_0.s_RunWithoutJobSystemDelegateFieldBurst = Unity.Entities.InternalCompilerInterface.BurstCompile(
            Job_Run_0.s_RunWithoutJobSystemDelegateFieldNoBurst);
        _mCodeRegion = new Unity.Profiling.ProfilerMarker("Worker_Init_Action_Rest");
    }

    protected override void OnUpdate() {
        // The seed comes from the range 1 to int.MaxValue with an exclusive upper bound, so it is
        // never zero. Unity.Mathematics Random does not accept a zero seed.
        var fields = new Execute_17__Lambda__1 {
            ecb = _endSimulationEcbSystem.CreateCommandBuffer(),
            @this = this,
            random = new Random((uint)UnityEngine.Random.Range(1, int.MaxValue))
        };

        using (_mCodeRegion.Auto()) {
            var job = new Job_Run_0();
            job.ScheduleTimeInitialize(this, ref fields);
            // The job runs synchronously on this thread and reads and writes components and
            // buffers directly, so earlier jobs touching them must finish first.
            CompleteDependency();
            Job_Run_0.s_RunWithoutJobSystemDelegateFieldBurst(_query, job);
        }

        _endSimulationEcbSystem.AddJobHandleForProducer(Dependency);
    }

    private struct Execute_17__Lambda__1 {
        public EntityCommandBuffer ecb;

        public WorkerInitRestAction @this;

        public Random random;

        internal void __Apply__(Entity taskEntity, ref WorkerActionRest rest, in NPCTask task) {
            LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
        }
    }

    [BurstCompile]
    [NoAlias]
    [DOTSCompilerGenerated]
    private partial struct Job_Run_0 : IJobChunk {
        public EntityCommandBuffer ecb;
        public Random random;
        [ReadOnly]
        [NoAlias]
        private ComponentDataFromEntity<Worker.State> _ComponentDataFromEntity_State_0;

        [NoAlias]
        private BufferFromEntity<RoomContentEntry> _BufferFromEntity_RoomContentEntry_1;

        [ReadOnly]
        [NoAlias]
        private ComponentDataFromEntity<NPCInteractAnimations> _ComponentDataFromEntity_NPCInteractAnimations_2;

        [ReadOnly]
        [NoAlias]
        private ComponentDataFromEntity<PlannedForConstruction>
            _ComponentDataFromEntity_PlannedForConstruction_3;

        [ReadOnly]
        [NoAlias]
        private ComponentDataFromEntity<UnderConstruction> _ComponentDataFromEntity_UnderConstruction_4;

        /// <summary>
        /// Writable because OriginalLambdaBody appends the worker's reservation to the chosen
        /// item's buffer.
        /// </summary>
        [NoAlias]
        private BufferFromEntity<NPCInteraction.Reserved> _BufferFromEntity_Reserved_5;

        [ReadOnly]
        [NoAlias]
        private ComponentDataFromEntity<Translation> _ComponentDataFromEntity_Translation_6;

        [ReadOnly]
        [NoAlias]
        private ComponentDataFromEntity<AnimationAnchor> _ComponentDataFromEntity_AnimationAnchor_7;

        [ReadOnly]
        [NoAlias]
        private ComponentDataFromEntity<Room> _ComponentDataFromEntity_Room_8;

        [ReadOnly]
        [NoAlias]
        private ComponentDataFromEntity<NPC.Stamina> _ComponentDataFromEntity_Stamina_9;

        private LambdaParameterValueProviders _lambdaParameterValueProviders;

        [NativeDisableUnsafePtrRestriction]
        private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;

        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldBurst;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal void OriginalLambdaBody(Entity taskEntity, ref WorkerActionRest rest, in NPCTask task) {
            UnityEngine.Debug.Log($"*** START REST {task.Owner} {rest.Room}");
            ecb.AddComponent<WorkerActionRest.Started>(taskEntity);

            // Read once. It decides whether an indoor item is searched for and later picks the
            // panic speed and animation.
            bool isPanicking = _ComponentDataFromEntity_State_0[task.Owner].Shocked;

            // Try to find an inside place to rest if possible
            if (rest.Room != Entity.Null && !isPanicking) {
                // Cleared so that a target left from an earlier value does not survive when no
                // item in the room qualifies.
                rest.TargetItem = Entity.Null;

                var content = _BufferFromEntity_RoomContentEntry_1[rest.Room];

                var interactions = new NativeList<Entity>(32, Allocator.Temp);

                // Add all of the objects offering interactions that are in the room, aren't planned or under construction and have room for more users
                foreach (var entry in content) {
                    if (_ComponentDataFromEntity_NPCInteractAnimations_2.HasComponent(entry.Value)
                        && !_ComponentDataFromEntity_PlannedForConstruction_3.HasComponent(entry.Value)
                        && !_ComponentDataFromEntity_UnderConstruction_4.HasComponent(entry.Value)) {
                        var animations = _ComponentDataFromEntity_NPCInteractAnimations_2[entry.Value];
                        var reservations = _BufferFromEntity_Reserved_5[entry.Value];
                        // An item with MaxUsers 2 and one reservation still qualifies.
                        // Reservations are added straight to the buffer further down rather than
                        // through the command buffer, so later entities in the same run see them
                        // and cannot overfill an item.
                        if (reservations.Length < animations.MaxUsers) {
                            interactions.Add(entry.Value);
                        }
                    }
                }

                if (interactions.Length > 0) {
                    // NextInt's upper bound is exclusive, so any index from 0 to Length - 1 can be
                    // picked with equal chance.
                    rest.TargetItem = interactions[random.NextInt(0, interactions.Length)];
                }
            }

            // If there is no room to stay in then we're done - play the sleeping animation and leave the worker there
            if (rest.Room == Entity.Null) {
                // With no room, the worker rests where it stands. The state goes straight to
                // Active, and no target position or move speed is set.
                rest.State = WorkerActionRest.RestState.Active;

                var change = new AnimationChange {
                    Entity = task.Owner,
                    Flags = AnimationUpdateFlags.Animation,
                    Animation = "Sleep"
                };

                GameEvent.Create(ecb, change, true);

                return;
            }

            // A non-null TargetItem here means an item was chosen above, so the worker heads to it
            // instead of a free spot.
            if (rest.TargetItem != Entity.Null) {
                // Claim that item
                var reserved = _BufferFromEntity_Reserved_5[rest.TargetItem];
                reserved.Add(new NPCInteraction.Reserved {
                    NPC = task.Owner
                });

                // Go to that item
                var targetPosition = _ComponentDataFromEntity_Translation_6[rest.TargetItem].Value;
                // The anchor offset moves the target from the item's origin to the point where the
                // interaction animation should play.
                if (_ComponentDataFromEntity_AnimationAnchor_7.HasComponent(rest.TargetItem)) {
                    targetPosition += _ComponentDataFromEntity_AnimationAnchor_7[rest.TargetItem].AnchorOffset;
                }

                rest.TargetPosition = targetPosition;
            } else {
                // Select a random position inside the room
                var bounds = _ComponentDataFromEntity_Room_8[rest.Room].Bounds;

                // With xMin 0, xMax 10 and yMin 0, x lies in [2, 8) and y is 1. This keeps the
                // worker 2 units from each side wall and 1 above the floor, with z fixed at 0.
                rest.TargetPosition =
                    new float3(random.NextFloat(bounds.xMin + 2, bounds.xMax - 2), bounds.yMin + 1, 0);
            }

            // Set up move speed
            var state = _ComponentDataFromEntity_State_0[task.Owner];
            var stamina = _ComponentDataFromEntity_Stamina_9[task.Owner];

            rest.State = WorkerActionRest.RestState.Moving;

            // Move faster if they're shocked
            if (isPanicking) {
                // A panicking worker moves at 4.5 times its movement rate, and stamina is ignored.
                rest.MoveSpeed = 4.5f * state.MovementRate;

                GameEvent.Create(ecb, new AnimationChange {
                    Entity = task.Owner,
                    Flags = AnimationUpdateFlags.Animation,
                    Animation = "Panic Run*"
                }, true);
            } else {
                rest.MoveSpeed = 3 * state.MovementRate;

                // Checked from most to least severe so only one multiplier applies. With
                // MaxStamina 100 and CurrentStamina -25, the first test fails (-25 is not below
                // -30) and the second passes. At movement rate 1 that gives 3 * 0.7 = 2.1. Stamina
                // at or above -10 leaves the speed at 3.
                if (stamina.CurrentStamina < -0.3f * stamina.MaxStamina) {
                    rest.MoveSpeed *= 0.5f;
                } else if (stamina.CurrentStamina < -0.2f * stamina.MaxStamina) {
                    rest.MoveSpeed *= 0.7f;
                } else if (stamina.CurrentStamina < -0.1f * stamina.MaxStamina) {
                    rest.MoveSpeed *= 0.8f;
                }

                GameEvent.Create(ecb, new AnimationChange {
                    Entity = task.Owner,
                    Flags = AnimationUpdateFlags.Animation,
                    Animation = "Walk"
                }, true);
            }
        }

        /// <summary>
        /// Pulls the command buffer and the seeded Random from the field struct into the job before
        /// it runs.
        /// </summary>
        public void ReadFromDisplayClass(ref Execute_17__Lambda__1 fields) {
            ecb = fields.ecb;
            random = fields.random;
        }

        public void WriteToDisplayClass(ref Execute_17__Lambda__1 fields) {
            fields.ecb = ecb;
            fields.random = random;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void IterateEntities(ref ArchetypeChunk chunk,
            [NoAlias] ref LambdaParameterValueProviders.Runtimes runtimes) {
            var count = chunk.Count;
            for (var i = 0; i < count; ++i) {
                // Index i addresses the same chunk slot for entity, rest and task. Rest is passed
                // by ref, so writes to TargetItem, TargetPosition, State and MoveSpeed land in the
                // chunk.
                OriginalLambdaBody(runtimes.runtime_taskEntity.For(i),
                    ref runtimes.runtime_rest.For(i),
                    in runtimes.runtime_task.For(i));
            }
        }

        /// <summary>
        /// Must run before the job executes. The lookups are fetched here with read-only flags
        /// matching the field attributes; RoomContentEntry and Reserved buffers are opened
        /// writable.
        /// </summary>
        public void ScheduleTimeInitialize(WorkerInitRestAction componentSystem,
            ref Execute_17__Lambda__1 fields) {
            _lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
            ReadFromDisplayClass(ref fields);
            _ComponentDataFromEntity_State_0 = componentSystem.GetComponentDataFromEntity<Worker.State>(true);
            _BufferFromEntity_RoomContentEntry_1 =
                componentSystem.GetBufferFromEntity<RoomContentEntry>(false);
            _ComponentDataFromEntity_NPCInteractAnimations_2 =
                componentSystem.GetComponentDataFromEntity<NPCInteractAnimations>(true);
            _ComponentDataFromEntity_PlannedForConstruction_3 =
                componentSystem.GetComponentDataFromEntity<PlannedForConstruction>(true);
            _ComponentDataFromEntity_UnderConstruction_4 =
                componentSystem.GetComponentDataFromEntity<UnderConstruction>(true);
            _BufferFromEntity_Reserved_5 = componentSystem.GetBufferFromEntity<NPCInteraction.Reserved>(false);
            _ComponentDataFromEntity_Translation_6 = componentSystem.GetComponentDataFromEntity<Translation>(true);
            _ComponentDataFromEntity_AnimationAnchor_7 = componentSystem.GetComponentDataFromEntity<AnimationAnchor>(true);
            _ComponentDataFromEntity_Room_8 = componentSystem.GetComponentDataFromEntity<Room>(true);
            _ComponentDataFromEntity_Stamina_9 = componentSystem.GetComponentDataFromEntity<NPC.Stamina>(true);
        }

        /// <summary>
        /// Prepares the per-chunk parameter accessors, then processes every entity in the chunk.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex) {
            var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunk.Count, chunk.Count);
            IterateEntities(ref chunk, ref runtimes);
        }

        /// <summary>
        /// Unboxes the job data and runs it over every chunk the query matches, on the current
        /// thread.
        /// </summary>
        public static void RunWithoutJobSystem(EntityQuery query, object jobData) {
            ((Job_Run_0)jobData).Run(query);
        }

        /// <summary>
        /// Holds one accessor per lambda parameter. Only the WorkerActionRest accessor is
        /// initialized writable, because the lambda modifies rest.
        /// </summary>
        private struct LambdaParameterValueProviders {
            [ReadOnly]
            [NoAlias]
            private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity
                forParameter_taskEntity;

            [NoAlias]
            private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<
                WorkerActionRest> forParameter_rest;

            [ReadOnly]
            [NoAlias]
            private Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCTask>
                forParameter_task;

            public void ScheduleTimeInitialize(WorkerInitRestAction componentSystem) {
                forParameter_taskEntity.ScheduleTimeInitialize(componentSystem, true);
                forParameter_rest.ScheduleTimeInitialize(componentSystem, false);
                forParameter_task.ScheduleTimeInitialize(componentSystem, true);
            }

            /// <summary>
            /// Binds each accessor to the given chunk. The returned Runtimes give IterateEntities
            /// indexed access to entities, rest data and task data.
            /// </summary>
            public Runtimes PrepareToExecuteOnEntitiesInMethod(ref ArchetypeChunk chunk, int iterationCount,
                int fastLoopCount) {
                Runtimes runtimes = default;
                runtimes.runtime_taskEntity = forParameter_taskEntity.PrepareToExecuteOnEntitiesIn(ref chunk);
                runtimes.runtime_rest = forParameter_rest.PrepareToExecuteOnEntitiesIn(ref chunk);
                runtimes.runtime_task = forParameter_task.PrepareToExecuteOnEntitiesIn(ref chunk);
                return runtimes;
            }

            [NoAlias]
            public struct Runtimes {
                [NoAlias]
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime
                    runtime_taskEntity;

                [NoAlias]
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<
                    WorkerActionRest>.Runtime runtime_rest;

                [NoAlias]
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCTask>
                    .Runtime runtime_task;
            }
        }
    }
}
