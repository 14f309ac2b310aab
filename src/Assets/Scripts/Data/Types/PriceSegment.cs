public enum PriceSegment
{
	/// <summary>
	/// None is 0, so unset fields read as None, not Regular.
	/// </summary>
	None, // defaults to "Regular" in-game
	Bulk,
	Regular,
	Premium
}
