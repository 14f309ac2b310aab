using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Profiling;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public partial class NPCHandleMoveTask : SystemBase
{
    private EntityQuery _initializedMoveTaskQuery;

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

            if (move.TargetEntity != Entity.Null)
            {
                action.Target1 = move.TargetEntity;
            }
            else
            {
                action.TargetPosition = move.TargetPosition;
            }

            actions.Add(action);
            ecb.AddComponent<NPCTask.Initialized>(taskEntity);
        }
    }

    [BurstCompile]
    partial struct FinishMoveTaskJob : IJobEntity
    {
        public EntityCommandBuffer ecb;

        void OriginalLambdaBody(in Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, in NPCTaskMove move, in NPCTask task)
        {
            if (actions.Length == 0)
            {
                NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, true);
            }
        }
    }
    
    [BurstCompile]
    partial struct CancelMoveTaskJob : IJobEntity
    {
        public EntityCommandBuffer ecb;

        void OriginalLambdaBody(in Entity taskEntity, in NPCTask task)
        {
            ecb.RemoveComponent<NPCTask.Cancel>(taskEntity);
            NPCTask.FinishTask(ecb, taskEntity, task.Owner, true, true);
        }
    }
}
