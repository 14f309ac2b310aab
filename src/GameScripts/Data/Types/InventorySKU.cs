using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct InventorySKU : IComponentData
{
	/// <summary>
	/// DontCreateProperty keeps Name and Id out of Unity.Properties.
	/// </summary>
	[Unity.Properties.DontCreateProperty]
	public FixedString128 Name;
	[Unity.Properties.DontCreateProperty]
	public Guid Id; //id used by potions and ingredients to identify monetary values by description data
}
