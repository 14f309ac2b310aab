/*
 * Buffer element pairing a base recipe Guid with a PotionTag demand.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct ProductDemand : IBufferElementData
{
	[Unity.Properties.DontCreateProperty]
	public Guid BaseRecipeId;
	public PotionTag DemandTag;
}
