/// <summary>
/// Inventory filter group kinds, with none as the zero default.
/// </summary>
public enum InventoryFilterGroupType
{
	none,
	separator,
	mixture,
	potion,
	raw,
	processed,
	all,
	roomcontent,
	adjacentcontent
}
