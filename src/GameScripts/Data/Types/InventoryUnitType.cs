using System;
using UnityEngine;

/// <summary>
/// Describes the type of an inventory unit's content
/// </summary>
public enum InventoryUnitType
{
	/// <summary>
	/// Type is none.
	/// </summary>
	None,
	/// <summary>
	/// Type is ingredient.
	/// </summary>
	Ingredient,
	/// <summary>
	/// Type is ingredient group.
	/// </summary>
	IngredientGroup,
	/// <summary>
	/// Type is item.
	/// </summary>
	Item
}
