using static Database;
using UnityEngine;

/// <summary>
/// Contains the result of a processing step for an ingredient
/// </summary>
public enum IngredientProcessResult
{
	/// <summary>
	/// The processing step couldn't be executed.
	/// </summary>
	None,
	/// <summary>
	/// The processing step split the ingredient in 2 to the Top side.
	/// </summary>
	SplitTop,
	/// <summary>
	/// The processing step split the ingredient in 2 to the Bottom side.
	/// </summary>
	SplitBottom,
	/// <summary>
	/// The processing step split the ingredient in 2 to the Left side.
	/// </summary>
	SplitLeft,
	/// <summary>
	/// The processing step split the ingredient in 2 to the Right side.
	/// </summary>
	SplitRight,
	/// <summary>
	/// The processing step rotated the ingredient.
	/// </summary>
	Rotate,
	/// <summary>
	/// The processing step infused the ingredient.
	/// </summary>
	Infuse,
	/// <summary>
	/// The processing step converted impurities into stimulants.
	/// </summary>
	ImpuritiesToStimulants,
	/// <summary>
	/// The processing step converted stimulants into catalysts.
	/// </summary>
	StimulantsToCatalysts,
	/// <summary>
	/// The processing step refined the ingredient.
	/// </summary>
	Refine,
	/// <summary>
	/// The alchemy lab's divination step.
	/// </summary>
	Divination,
	/// <summary>
	/// The alchemy lab brewed a restorative potion.
	/// </summary>
	BrewRestorative,
	/// <summary>
	/// The alchemy lab brewed a powerful potion.
	/// </summary>
	BrewPowerful,
	/// <summary>
	/// The alchemy lab brewed a widespread potion.
	/// </summary>
	BrewWidespread,
	/// <summary>
	/// The processing step cut the ingredient with copper.
	/// </summary>
	CutCopper,
	/// <summary>
	/// The processing step split the ingredient in 2 through the middle.
	/// </summary>
	SplitMiddle,
	/// <summary>
	/// The processing step duplicated the ingredient's left/top half.
	/// </summary>
	DuplicateLeftTop
}
