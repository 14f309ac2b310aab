/*
 * Keeps the Equipment.NeedsOperator marker on built sales booths in step with their customer
 * reservations, and only runs once the GameInitialized singleton exists. The first job adds the
 * marker, stamped with the game time and the booth's priority, as soon as any slot holds a
 * customer. The second job removes it from booths where no slot refers to a live customer entity.
 * Both jobs record into a command buffer from EquipmentCommandBufferSystem, so a marker added in
 * this update is not seen by the second job until that buffer plays back.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

[UpdateInGroup(typeof(EquipmentSystemGroup))]
public class UpdateSalesBoothNeedsOperator : SystemBase
{
    private EquipmentCommandBufferSystem _ecbSystem;

    protected override void OnCreate()
    {
        _ecbSystem = World.GetExistingSystem<EquipmentCommandBufferSystem>();

        RequireSingletonForUpdate<GameInitialized>();
    }

    protected override void OnUpdate()
    {
        var ecb = _ecbSystem.CreateCommandBuffer();
        var time = GetSingleton<GameTime>().Time;

        Entities
            .WithAll<SalesBooth, SalesBooth.Reserved>()
            .WithNone<Equipment.NeedsOperator, PlannedForConstruction, UnderConstruction, RoomContent.Removed>()
            .ForEach((Entity entity, in SalesBooth booth, in DynamicBuffer<SalesBooth.Reserved> reserved) =>
                {
                    for (var i = 0; i < reserved.Length; i++)
                        if (reserved[i].Customer != Entity.Null)
                        {
                            ecb.AddComponent(entity, new Equipment.NeedsOperator
                            {
                                Timestamp = time,
                                Priority = booth.TaskPriority
                            });

                            // Leaving the lambda after the first occupied slot queues at most one
                            // AddComponent per booth per update.
                            return;
                        }
                }).Schedule();

        // A customer reference counts only if this mask over every entity matches it, so slots
        // still holding an entity that no longer exists are not counted.
        var entityExists = EntityManager.UniversalQuery.GetEntityQueryMask();

        Entities
            .WithAll<Equipment.NeedsOperator, SalesBooth.Reserved>()
            .WithNone<PlannedForConstruction, UnderConstruction, RoomContent.Removed>()
            .ForEach((Entity entity, in DynamicBuffer<SalesBooth.Reserved> reserved) =>
            {
                var count = 0;
                
                for (var i = 0; i < reserved.Length; i++)
                    if (reserved[i].Customer != Entity.Null && entityExists.Matches(reserved[i].Customer))
                        count++;

                // For example, slots {Null, destroyed customer} give a count of 0 and the marker
                // is removed.
                if (count == 0) ecb.RemoveComponent<Equipment.NeedsOperator>(entity);
            }).Schedule();

        // Registers both scheduled jobs so that the command buffer system waits for them before it
        // plays back.
        _ecbSystem.AddJobHandleForProducer(Dependency);
    }
}
