/*
 * Cancels enter-shop tasks. Each task entity that has both the enter-shop task and the Cancel
 * marker loses the marker and its queued actions, and is then finished through NPCTask.FinishTask
 * with true. All changes are recorded in the NPC command buffer and take effect when it plays
 * back.
 */
using Unity.Entities;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(Customer.CustomerActionPlanner))]
public partial class CustomerCancelEnterShop : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        RequireSingletonForUpdate<GameInitialized>();
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var commandBufferSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
        var ecb = commandBufferSystem.CreateCommandBuffer();

        Entities
            .WithStoreEntityQueryInField(ref _query)
            .WithAll<CustomerTaskEnterShop, NPCTask.Cancel>()
            .ForEach((Entity taskEntity,
                ref DynamicBuffer<NPC.Action> actions,
                in NPCTask task) =>
        {
            ecb.RemoveComponent<NPCTask.Cancel>(taskEntity);
            actions.Clear();
            NPCTask.FinishTask(ecb, taskEntity, task.Owner, true);
        }).Schedule();

        // Registers the scheduled job with the buffer system so that playback waits for it to
        // finish.
        commandBufferSystem.AddJobHandleForProducer(Dependency);
    }
}
