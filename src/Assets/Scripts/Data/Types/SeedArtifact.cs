using System;
using Unity.Entities;

/// <summary>
/// Holds only the Guid of the matching result ingredient.
/// </summary>
public struct SeedArtifact : IComponentData
{
	/// <summary>
	/// Base ingredient matches the normal result ingredient's GUID (since these items are largely identical)
	/// </summary>
	public Guid ResultIngredient;
}
