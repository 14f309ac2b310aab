using UnityEngine;

/// <summary>
/// Describes the main category of a research entity.
/// </summary>
public enum ResearchCategory
{
	/// <summary>
	/// None is 0, the default for uninitialized fields, not a real category.
	/// </summary>
	None,
	/// <summary>
	/// Research category is bottles.
	/// </summary>
	Bottles,
	/// <summary>
	/// Research category is alchemy and production.
	/// </summary>
	AlchemyAndProduction,
	/// <summary>
	/// Research category is shop and office.
	/// </summary>
	ShopAndOffice
}
