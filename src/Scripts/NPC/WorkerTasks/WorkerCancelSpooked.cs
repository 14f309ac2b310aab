/*
 * Cancels spooked worker tasks. For each task entity that has the Cancel tag and a
 * WorkerTaskSpooked component, a scheduled job empties its action buffer. The job also records a
 * FinishTask call into a buffer from NPCCommandBufferSystem, which applies it later.
 */
using Unity.Burst;
using Unity.Entities;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class WorkerCancelSpooked : SystemBase
{
    EntityQuery _query;
    
    protected override void OnCreate()
    {
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var ecbSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
        var ecb = ecbSystem.CreateCommandBuffer();

        Entities
            .WithStoreEntityQueryInField(ref _query)
            .WithAll<NPCTask.Cancel>()
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, ref WorkerTaskSpooked spooked, in NPCTask task) =>
            {
                actions.Clear();
                NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, true);
            }).Schedule();

        ecbSystem.AddJobHandleForProducer(Dependency);
    }
}
