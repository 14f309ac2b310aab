using UnityEngine;

/// <summary>
/// Describes general filter types for inventories
/// </summary>
public enum InventoryFilters
{
	/// <summary>
	/// Show all items.
	/// </summary>
	all,
	/// <summary>
	/// Hide all items.
	/// </summary>
	none,
	/// <summary>
	/// Show only the items that are fit for the current mouse usage.
	/// </summary>
	list,
}
