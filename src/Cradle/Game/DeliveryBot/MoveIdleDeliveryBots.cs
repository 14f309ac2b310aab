/*
 * Sends delivery bots that have been idle for over one unit of game time back to their hub and
 * marks them available. It runs after order assignment in the planning group.
 */
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Entities;
using Unity.Collections;
using Unity.Profiling;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(PlanningSystemGroup))]
[UpdateAfter(typeof(WorkManager.AssignOrders))]
public partial class MoveIdleDeliveryBots : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        float gameTime = GetSingleton<GameTime>().Time;
        var ecb = new EntityCommandBuffer(Allocator.TempJob);

        Entities
            .WithAll<DeliveryBot>()
            .WithNone<NPC.CurrentTask, NPC.SwitchTask, Worker.Dismissed>()
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((Entity entity, ref NPC.Idle idle, in DeliveryBot bot) =>
            {
                // The wait must be strictly over one unit of game time: with Timestamp 10, a bot
                // moves at time 11.2 but not at 11.0.
                if (gameTime > idle.Timestamp + 1.0f)
                {
                    var translation = GetComponent<Translation>(bot.Hub);
                    var task = new NPCTaskMove
                    {
                        TargetPosition = translation.Value
                    };

                    NPC.CreateTask<NPCTaskMove>(ecb, entity, Entity.Null, task);
                    ecb.AddComponent<DeliveryBot.Available>(entity);
                }
            })
            .Run();

        // Tasks and tags are queued during the main-thread ForEach and applied afterwards, then
        // the buffer is freed.
        ecb.Playback(EntityManager);
        ecb.Dispose();
    }
}
