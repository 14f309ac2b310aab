/*
 * For cancelled NPC tasks that still have a move action, resets a move caught on stairs to None
 * and fades the owner into the Idle animation. It runs after NPC.SwitchTasks and before
 * NPCTaskNextAction, and sends its events through NPCCommandBufferSystem.
 */
using System;
using Unity.Entities;


[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPC.SwitchTasks))]
[UpdateBefore(typeof(NPCTaskNextAction))]
public class NPCCleanupCanceledMove : SystemBase
{
    NPCCommandBufferSystem _ecbSystem;

    protected override void OnCreate()
    {
        _ecbSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
    }

    protected override void OnUpdate()
    {
        var ecb = _ecbSystem.CreateCommandBuffer();

        Entities
            .WithAll<NPCTask.Cancel>()
            .ForEach((Entity taskEntity, ref NPCActionMove moving, in NPCTask task) =>
            {
                // Only the StairsIn and StairsOut states are reset; any other move state is left
                // as it is.
                if (moving.MoveState == NPCMovingState.StairsIn
                    || moving.MoveState == NPCMovingState.StairsOut)
                {
                    moving.MoveState = NPCMovingState.None;

                    GameEvent.Create(ecb, new AnimationChange
                    {
                        Entity = task.Owner,
                        Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.FadeIn,
                        Animation = "Idle",
                    }, true);
                }
            })
            .Schedule();

        _ecbSystem.AddJobHandleForProducer(Dependency);
    }
}
