using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Both fields carry DontCreateProperty, so Unity.Properties builds no property bags for them.
/// </summary>
public struct MonoPrefab : IComponentData
{
	/// <summary>
	/// Matches the Database.ItemState Id
	/// </summary>
	[Unity.Properties.DontCreateProperty]
	public FixedString128 AssetId;
	/// <summary>
	/// Matches the ItemStateEntry Id, identifies which variant of the ItemState is equipped
	/// </summary>
	[Unity.Properties.DontCreateProperty]
	public Guid VariantId;
}
