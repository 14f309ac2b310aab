/*
 * NPCTaskDeliver holds the data of a delivery task: source and destination inventories with their
 * kinds, a processing order, a machine and the item. State records progress as combinable flags.
 * GetDescription turns the destination into localized text by resolving the destination
 * inventory's owner and that owner's prefab name.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Random = System.Random;

public struct NPCTaskDeliver : IComponentData, INPCTask
{
    public DeliveryState State;
    public InventoryType FromType;
    public InventoryType ToType;
    public Entity FromInventory;
    public Entity ToInventory;
    public Entity ProcessingOrder;
    public Entity Machine;
    public InventoryUnit Item;

    /// <summary>
    /// Returns null whenever any link in the chain is absent: the destination, its InventoryHolder,
    /// the holder's owner or that owner's EntityPrefab.
    /// </summary>
    public string GetDescription()
    {
        if (ToInventory == Entity.Null)
        {
            return null;
        }
        // Reads through the default world's EntityManager, so this is meant for main-thread use
        // such as UI.
        var world = World.DefaultGameObjectInjectionWorld;
        var entityManager = world.EntityManager;
        var itemDescription = Item.GetDescription();
        if (!entityManager.HasComponent<Inventory.InventoryHolder>(ToInventory)) return null;
        var toInventory = entityManager.GetComponentData<Inventory.InventoryHolder>(ToInventory);
        if (toInventory.Owner == Entity.Null) return null;
        if (!entityManager.HasComponent<EntityPrefab>(toInventory.Owner)) return null;
        var entityPrefab = entityManager.GetComponentData<EntityPrefab>(toInventory.Owner);

        // The name key is the prefab name plus "/Name"; a prefab named Shelf looks up
        // "Shelf/Name".
        var name = Localize.GetText($"{entityPrefab.PrefabName}/Name");
        return Localize.FormatText("Worker/DeliverItemTo", itemDescription, name);
    }

    /// <summary>
    /// Values are bits and combine; HasItem plus HasDestination gives 3.
    /// </summary>
    [Flags]
    public enum DeliveryState
    {
        None = 0,
        HasItem = 1 << 0,
        HasDestination = 1 << 1,
        PreResolved = 1 << 2,
    };
    public enum InventoryType
    {
        Fixed,
        Warehouse,
        Shop,
        WarehouseAndOutputs,
    };
}
