using UnityEngine;

public enum InventoryItemType
{
	/// <summary>
	/// None is 0; later values follow the order Recipe, Mixture, Potion.
	/// </summary>
	None,
	/// <summary>
	/// base recipe, no specific phase yet
	/// </summary>
	Recipe,
	/// <summary>
	/// step A is done and type is known, might need to be refined / stabilized / diluted / boosted
	/// </summary>
	Mixture,
	/// <summary>
	/// a completed potion (same as final mixture, but can't be built up or be diluted/boosted anymore)
	/// </summary>
	Potion,
}
