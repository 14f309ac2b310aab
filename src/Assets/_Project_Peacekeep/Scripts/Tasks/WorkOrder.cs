/*
 * Unity ECS component holding one work order's kind, item, target, source and destination
 * inventories, machine and notification state, with nested tag components that mark an order
 * cancelled or assigned to a worker.
 */
using Unity.Entities;

public struct WorkOrder : IComponentData
{
    public struct Cancel : IComponentData
    {
    }

    public float Timestamp;
    public float Priority;
    public OrderType Type;
    public InventoryUnit Item;
    public Entity Target;
    public NPCTaskDeliver.InventoryType DeliveryFromType;
    public NPCTaskDeliver.InventoryType DeliveryToType;
    public Entity FromInventory;
    public Entity ToInventory;
    public Entity Machine;
    public bool IsNotified;
    public int NotificationUserId;

    /// <summary>
    /// The score rises with waiting time plus scaled base priority; gameTime 100, Timestamp 90,
    /// Priority 2, hourMultiplier 5 gives 10 + 10 = 20.
    /// </summary>
    public float GetPriority(float gameTime, float hourMultiplier)
    {
        return gameTime - Timestamp + Priority * hourMultiplier;
    }

    public enum OrderType
    {
        None = 0,
        DeliverItems = 1,
        ProcessIngredients = 2,
        Construction = 3,
        Operate = 4,
        Banish = 5
    }

    public struct IsAssigned : IComponentData
    {
        public Entity Worker;
    }
}
