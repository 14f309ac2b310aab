/*
 * Spawns a delivery bot from a prefab and ties it to its hub. The bot gets its own inventory
 * entity and is placed in the room under its start position.
 */
using BovineLabs.Event.Systems;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

public struct DeliveryBot : IComponentData
{
    public struct Available : IComponentData
    {
    }

    public Entity Hub;
    public float MovementRate;

    public static Entity InstantiateBot(Entity prefab, Entity hub, float3 initialPosition)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var npc = em.Instantiate(prefab);
        
        em.AddComponentData(npc, new DebugName { Value = "Delivery Bot" });
        em.AddComponentData(npc, new DeliveryBot
        {
            Hub = hub,
            MovementRate = GameManager.Config.workers.deliveryBotMovementRate
        });
        em.AddBuffer<Inventory.InventoryEntities>(npc);

        // The prefab must already carry NPC.State. The state is read as a copy, so the inventory
        // and room set below only take effect through the SetComponentData call after them.
        var state = em.GetComponentData<NPC.State>(npc);

        (state.Inventory, _) = Inventory.CreateInventory(npc, false, "Bot Inventory");

        var invEntities = em.GetBuffer<Inventory.InventoryEntities>(npc);

        invEntities.Add(new Inventory.InventoryEntities
        {
            Value = state.Inventory
        });
        em.SetComponentData(npc, new Translation { Value = initialPosition });
        
        var pathFinder = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().PathFinder;
        state.CurrentRoom = House.RoomAtTilePosition(House.WorldToTile(initialPosition), pathFinder.Rooms);

        em.SetComponentData(npc, state);

        // Linking the inventory makes it get destroyed along with the bot when the bot is
        // destroyed through the EntityManager.
        var linkedEntityGroup = em.AddBuffer<LinkedEntityGroup>(npc);
        
        linkedEntityGroup.Add(new LinkedEntityGroup
        {
            Value = state.Inventory
        });
        
        return npc;
    }
}
