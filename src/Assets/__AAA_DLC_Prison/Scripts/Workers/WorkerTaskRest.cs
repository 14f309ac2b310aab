/*
 * Defines the spooked task component and a system that starts it. On an active task with
 * WorkerTaskSpooked that is not yet Initialized, the system queues a "Shock" animation action. It
 * then tags the task Initialized through the command buffer, so the animation is added only once
 * per task.
 */
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

public struct WorkerTaskSpooked: IComponentData, INPCTask
{
    public enum SpookState {None, Running, Resting}
    public SpookState State;

    public string GetDescription()
    {
        return Localize.GetText("NPC/Mood/Shocked");
    }
}

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public partial class WorkerInitSpooked : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        // The system skips its update entirely when no entity matches the query stored by the
        // ForEach below.
        RequireForUpdate(_query);
    }
    
    protected override void OnUpdate()
    {
        var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();

        Entities.WithAll<NPCTask.Active>().WithNone<NPCTask.Initialized>()
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((Entity taskEntity, 
                ref DynamicBuffer<NPC.Action> actions, ref WorkerTaskSpooked spooked,
                in NPCTask task) =>
            {
                var translation = GetComponentDataFromEntity<Translation>(true)[task.Owner];
                
                actions.Add(new NPC.Action()
                {
                    Type = NPC.ActionType.PlayAnimation,
                    Text = "Shock"
                });
                
                // The Initialized tag appears only after command buffer playback, which removes
                // the task from the query on later updates.
                ecb.AddComponent<NPCTask.Initialized>(taskEntity);
            }).Schedule();
        
        // Playback of the Initialized tag waits for this job through the registered handle.
        World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
    }
}
