/*
 * Starts active play-animation tasks that lack the Initialized tag. It queues actions on the
 * task's buffer, points the owner at the task through NPC.CurrentTask, then tags the task. The
 * finish and cancel systems in this group later act on the actions queued here.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateAfter(typeof(NPCTaskNextAction))]
[UpdateInGroup(typeof(NPCSystemGroup))]
public class NPCPlayAnimationTask : SystemBase
{
    EntityQuery _query;

    protected override void OnCreate()
    {
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
        
        Entities
            .WithAll<NPCTask.Active>()
            .WithNone<NPCTask.Initialized>()
            .WithStoreEntityQueryInField(ref _query)
            .WithName("NPCPlayAnimationTask")
            .ForEach((Entity taskEntity, ref NPCTaskPlayAnimation play, ref DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
        {
            // A non-zero offset first queues a move along x only; for example, an owner at (2,0,5)
            // with offset -1 gets a target of (1,0,5).
            if (play.MoveOffset != 0)
            {
                var pos = GetComponent<Translation>(task.Owner).Value + new float3(play.MoveOffset, 0, 0);

                actions.Add(new NPC.Action
                {
                    Type = NPC.ActionType.Move,
                    TargetPosition = pos
                });
            }
            
            actions.Add(new NPC.Action
            {
                Type = NPC.ActionType.PlayAnimation,
                Text = play.AnimationName,
                Text2 = play.StartAnimationName,
                Flags = (int)play.Flags
            });
            
            ecb.AddComponent(task.Owner, new NPC.CurrentTask
            {
                Task = taskEntity
            });
            
            // Without this tag the task would match the query again next frame and queue its
            // actions a second time.
            ecb.AddComponent<NPCTask.Initialized>(taskEntity);

        }).Schedule();

        World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
    }
}
