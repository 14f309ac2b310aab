/*
 * Scopes for selecting a storage target, from Single to AllPotions, with None as zero.
 */
using System;

public enum StorageTargetSelectionMode
{
	None,
	Single,
	AllSelected,
	Ingredient,
	RawIngredients,
	ProcessedIngredients,
	PotionCategory,
	AllIngredients,
	AllPotions
}
