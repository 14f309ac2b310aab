/*
 * ECS component holding the target inventory, the item to put there and an animation timer.
 */
using Unity.Entities;

public struct NPCActionPutItem : IComponentData
{
	public Entity ToInventory;
	public InventoryUnit Item;
	public float AnimationTime;
}
