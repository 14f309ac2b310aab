/*
 * Destroys each entity that has both Worker.Dismissed and NPC.Idle, running last in the NPC group
 * after its command buffer system.
 */
using Unity.Collections;
using Unity.Entities;

[UpdateInGroup(typeof(NPCSystemGroup), OrderLast = true)]
[UpdateAfter(typeof(NPCCommandBufferSystem))]
public class DismissWorkers : SystemBase
{
    EntityQuery _dismissQuery;

    protected override void OnCreate()
    {
        _dismissQuery = GetEntityQuery(
            ComponentType.ReadOnly<Worker.Dismissed>(),
            ComponentType.ReadOnly<NPC.Idle>());
        RequireForUpdate(_dismissQuery);
    }

    protected override void OnUpdate()
    {
        // Destroys are recorded and played back after the loop, since ForEach may not change
        // entity structure while it iterates.
        var ecb = new EntityCommandBuffer(Allocator.TempJob);
        Entities
        .WithStoreEntityQueryInField(ref _dismissQuery)
        .ForEach((Entity entity) =>
        {
            ecb.DestroyEntity(entity);
        })
        .WithAll<Worker.Dismissed, NPC.Idle>()
        .Run();
        ecb.Playback(EntityManager);
        ecb.Dispose();
    }
}
