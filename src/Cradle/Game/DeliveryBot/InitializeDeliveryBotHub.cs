/*
 * Spawns the bots of each finished delivery-bot hub once. The query excludes hubs that are still
 * planned, under construction, removed or already initialized.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(InitializationSystemGroup))]
public partial class InitializeDeliveryBotHub : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        _query = GetEntityQuery(new EntityQueryDesc[]
        {
            new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<DeliveryBotHub>(), ComponentType.ReadOnly<Translation>() },
                None = new ComponentType[] {
                    ComponentType.ReadOnly<PlannedForConstruction>(), ComponentType.ReadOnly<UnderConstruction>(),
                    ComponentType.ReadOnly<RoomContent.Removed>(),
                    ComponentType.ReadOnly<DeliveryBotHub.Initialized>()
                } 
            }
        });
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var ecb = new EntityCommandBuffer(Allocator.Temp);
        // Without the "Bot_Delivery" prefab nothing is spawned and the hubs stay uninitialized, so
        // they are retried on the next update.
        var prefab = EntityPrefabManager.GetPrefab("Bot_Delivery");

        if (prefab == Entity.Null)
        {
            Debug.LogError("Delivery Bot prefab not found");
            
            return;
        }

        // The query results are copied out before bots are instantiated. Instantiation changes
        // entity structure directly through the EntityManager, while buffer additions and tags
        // wait in the command buffer.
        var entities = _query.ToEntityArray(Allocator.Temp);
        var hubs = _query.ToComponentDataArray<DeliveryBotHub>(Allocator.Temp);
        var positions = _query.ToComponentDataArray<Translation>(Allocator.Temp);

        for (var i = 0; i < entities.Length; i++)
        {
            for (var j = 0; j < hubs[i].NumBots; j++)
            {
                var worker = DeliveryBot.InstantiateBot(prefab, entities[i], positions[i].Value);

                ecb.AppendToBuffer(entities[i], new DeliveryBotHub.ActiveBot
                {
                    Bot = worker
                });
            }

            // A hub with NumBots 3 gets three bots and three ActiveBot entries, then the
            // Initialized tag that drops it from the query.
            ecb.AddComponent<DeliveryBotHub.Initialized>(entities[i]);
        }
        
        ecb.Playback(EntityManager);
    }
}
