using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Describes a single production item
/// </summary>
public struct WorkOrderEntry : IBufferElementData
{
	/// <summary>
	/// Completed entries are marked by a null Entity, so consumers must skip those.
	/// </summary>
	public WorkOrder.OrderType Type;
	public Entity Entity; //will be set to null if processing of the item is completed
	public Entity Machine;
	public InventoryUnit Item; //particularly used for ingredients and items
	public int SerialNumber; // each order entity receives a super incremental serial number for output & debugging readability
	public Entity TargetInventory;
}
