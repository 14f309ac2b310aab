using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct NPCActionGetItem : IComponentData
{
	public Entity FromInventory;
	public InventoryUnit Item;
	public State ActionState;
	public float AnimationTime;
	public bool CopyItem; //whether the item in the source inventory is just reused/moved to the NPC...
	//... alternatively the source can stay and the the item be copied, which consumes inventory slots
	public enum State
	{
		/// <summary>
		/// Starting is 0, so a freshly added component begins in Starting.
		/// </summary>
		Starting,
		Waiting,
		Working
	}
}
