/// <summary>
/// Modifier kinds for ingredient supply: None, Supply or Price.
/// </summary>
public enum IngredientSupplyModifierType
{
	None,
	Supply,
	Price
}
