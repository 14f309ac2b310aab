/*
 * Turns a finished spooked task into rest. Once an active, idle, initialized spooked task has no
 * actions left, a scheduled job zeroes its owner's stamina and queues a WorkerTaskRest for that
 * owner. Both changes are recorded into NPCCommandBufferSystem's buffer and applied later.
 */
using Unity.Burst;
using Unity.Entities;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class WorkerSpooked : SystemBase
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
            .WithAll<NPCTask.Active, NPCTask.Idle, NPCTask.Initialized>()
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, ref WorkerTaskSpooked spooked, in NPCTask task) =>
            {
                if(actions.Length == 0)
                {
                    var staminaRef = GetComponentDataFromEntity<NPC.Stamina>(true);
                    var stamina = staminaRef[task.Owner];
                    stamina.CurrentStamina = 0;
                    ecb.SetComponent(task.Owner, stamina);
                    NPC.CreateTask<WorkerTaskRest>(ecb, task.Owner, Entity.Null, new WorkerTaskRest());
                }
            }).Schedule();

        // Registers the job so the buffer system waits for it to finish before playing back the
        // recorded commands.
        ecbSystem.AddJobHandleForProducer(Dependency);
    }
}
