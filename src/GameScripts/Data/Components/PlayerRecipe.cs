using System;
using Unity.Collections;
using Unity.Entities;

/// <summary>
/// One entry per recipe and segment a player holds.
/// </summary>
public struct PlayerRecipe : IBufferElementData
{
	public Guid RecipeId;
	public MarketSegment Segment;
	public Entity Product; //entity created for the product (only generated on release)
}
