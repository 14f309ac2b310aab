/*
 * Moves NPC move tasks through three passes on each update. First, tasks not yet initialized get a
 * Move action pushed into their action buffer. Second, idle active tasks whose action buffer has
 * emptied are finished. Third, tasks flagged for cancellation are finished as cancelled. The
 * passes run in that order on the main thread, each over a snapshot of matching entities. They
 * share one command buffer that is played back only after all three, so a component added or
 * removed in one pass is not seen by later passes in the same update.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Profiling;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public partial class NPCHandleMoveTask : SystemBase
{
    /// <summary>
    /// Selects tasks that are active but lack Initialized; the Initialized tag added during init
    /// keeps an entity out of this query from the next update on.
    /// </summary>
    private EntityQuery _initializedMoveTaskQuery;

    /// <summary>
    /// Static and taking any system as a parameter, so another system can build the same query
    /// against itself.
    /// </summary>
    public static EntityQuery InitializedMoveTaskQuery(ComponentSystemBase componentSystem)
    {
        return componentSystem.GetEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<NPCTask.Active>(),
                ComponentType.ReadWrite<NPC.Action>(),
                ComponentType.ReadWrite<NPCTaskMove>(),
                ComponentType.ReadOnly<NPCTask>()
            },
            None = new ComponentType[]
            {
                ComponentType.ReadWrite<NPCTask.Initialized>()
            }
        });
    }

    private ProfilerMarker _initMarker;
    
    /// <summary>
    /// Selects tasks that are active and idle but not yet Finished; these are checked for an empty
    /// action buffer.
    /// </summary>
    private EntityQuery _activeMoveTaskQuery;

    public static EntityQuery ActiveMoveTaskQuery(ComponentSystemBase componentSystem)
    {
        return componentSystem.GetEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<NPCTask.Active>(),
                ComponentType.ReadOnly<NPCTask.Idle>(),
                ComponentType.ReadWrite<NPC.Action>(),
                ComponentType.ReadOnly<NPCTaskMove>(),
                ComponentType.ReadOnly<NPCTask>()
            },
            None = new ComponentType[]
            {
                ComponentType.ReadWrite<NPCTask.Finished>()
            }
        });
    }
    private ProfilerMarker _finish1Marker;
    
    /// <summary>
    /// Selects any move task carrying Cancel, whether or not it is active or initialized.
    /// </summary>
    private EntityQuery _cancelMoveTaskQuery;

    public static EntityQuery _CancelMoveTaskQuery(ComponentSystemBase componentSystem)
    {
        return componentSystem.GetEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<NPCTaskMove>(),
                ComponentType.ReadOnly<NPCTask.Cancel>(),
                ComponentType.ReadOnly<NPCTask>()
            }
        });
    }
    private ProfilerMarker _cancelMarker;
    
    protected override void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();
        _initializedMoveTaskQuery = InitializedMoveTaskQuery(this);
        _initMarker = new ProfilerMarker("NPCTask_Init_Move");
        _activeMoveTaskQuery = ActiveMoveTaskQuery(this);
        _finish1Marker = new ProfilerMarker("NPCTask_Finish_Move");
        _cancelMoveTaskQuery = _CancelMoveTaskQuery(this);
        _cancelMarker = new ProfilerMarker("NPCTask_Cancel_Move");
    }

    protected override void OnUpdate()
    {
        // One buffer collects the structural changes of all three passes, so the entity arrays and
        // buffers read in the loops stay valid while iterating. It is played back and disposed at
        // the end.
        var ecb = new EntityCommandBuffer(Allocator.TempJob);

        using (_initMarker.Auto())
        {
            new InitializeTaskMoveJob { ecb = ecb }.RunOn(_initializedMoveTaskQuery, EntityManager);
        }

        using (_finish1Marker.Auto())
        {
            new FinishMoveTaskJob { ecb = ecb }.RunOn(_activeMoveTaskQuery, EntityManager);
        }

        using (_cancelMarker.Auto())
        {
            new CancelMoveTaskJob { ecb = ecb }.RunOn(_cancelMoveTaskQuery, EntityManager);
        }

        ecb.Playback(EntityManager);
        ecb.Dispose();
    }

    [BurstCompile]
    partial struct InitializeTaskMoveJob : IJobEntity
    {
        public EntityCommandBuffer ecb;
        

        void OriginalLambdaBody(in Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, ref NPCTaskMove move, in NPCTask task)
        {
            NPC.Action action = new NPC.Action
            {
                Type = NPC.ActionType.Move,
            };

            // An entity target takes priority: when TargetEntity is set, TargetPosition is not
            // copied and stays at its default on the action.
            if (move.TargetEntity != Entity.Null)
            {
                action.Target1 = move.TargetEntity;
            }
            else
            {
                action.TargetPosition = move.TargetPosition;
            }

            // The action is written straight into the buffer, not through the command buffer, so
            // the finish pass later in this same update already sees a non-empty buffer for this
            // task.
            actions.Add(action);
            ecb.AddComponent<NPCTask.Initialized>(taskEntity);
        }

        public void RunOn(EntityQuery query, EntityManager entityManager)
        {
            using (var entities = query.ToEntityArray(Allocator.Temp))
            {
                foreach (var taskEntity in entities)
                {
                    var actions = entityManager.GetBuffer<NPC.Action>(taskEntity);
                    var move = entityManager.GetComponentData<NPCTaskMove>(taskEntity);
                    OriginalLambdaBody(taskEntity, ref actions, ref move, entityManager.GetComponentData<NPCTask>(taskEntity));
                    entityManager.SetComponentData(taskEntity, move);
                }
            }
        }
    }

    [BurstCompile]
    partial struct FinishMoveTaskJob : IJobEntity
    {
        public EntityCommandBuffer ecb;

        void OriginalLambdaBody(in Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, in NPCTaskMove move, in NPCTask task)
        {
            // An empty buffer means the pushed Move action has been consumed, so the task is
            // finished with the first flag false, unlike the cancel path.
            if (actions.Length == 0)
            {
                NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, true);
            }
        }

        public void RunOn(EntityQuery query, EntityManager entityManager)
        {
            using (var entities = query.ToEntityArray(Allocator.Temp))
            {
                foreach (var taskEntity in entities)
                {
                    var actions = entityManager.GetBuffer<NPC.Action>(taskEntity);
                    OriginalLambdaBody(taskEntity, ref actions, entityManager.GetComponentData<NPCTaskMove>(taskEntity), entityManager.GetComponentData<NPCTask>(taskEntity));
                }
            }
        }
    }
    
    [BurstCompile]
    partial struct CancelMoveTaskJob : IJobEntity
    {
        public EntityCommandBuffer ecb;

        void OriginalLambdaBody(in Entity taskEntity, in NPCTask task)
        {
            // Removing Cancel keeps the task out of this query on later updates. Finishing passes
            // true as the first flag, which is the only difference from the normal finish.
            ecb.RemoveComponent<NPCTask.Cancel>(taskEntity);
            NPCTask.FinishTask(ecb, taskEntity, task.Owner, true, true);
        }

        public void RunOn(EntityQuery query, EntityManager entityManager)
        {
            using (var entities = query.ToEntityArray(Allocator.Temp))
            {
                foreach (var taskEntity in entities)
                {
                    OriginalLambdaBody(taskEntity, entityManager.GetComponentData<NPCTask>(taskEntity));
                }
            }
        }
    }
}
