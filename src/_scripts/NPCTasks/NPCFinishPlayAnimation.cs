/*
 * Finishes a play-animation task that is active, idle, tagged with the finished-animation marker
 * and not already finished, but only once its action buffer is empty. NPCTask.FinishTask is called
 * with false and true, and its changes go through the shared command buffer.
 */
using Unity.Entities;
using Unity.Transforms;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class NPCFinishPlayAnimationTask : SystemBase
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
            .WithAll<NPCTask.Active, NPCTask.Idle, NPCActionPlayAnimation.Finished, NPCTaskPlayAnimation>()
            .WithNone<NPCTask.Finished>()
            .WithStoreEntityQueryInField(ref _query)
            .WithName("NPCFinishPlayAnimationTask")
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
        {
            // A non-empty buffer means actions are still queued, so the task is checked again on a
            // later frame.
            if (actions.Length == 0)
                NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, true);

        }).Schedule();

        World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
    }
}
