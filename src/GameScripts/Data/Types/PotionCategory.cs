/// <summary>
/// Potion categories, with None (0) as the unset value.
/// </summary>
public enum PotionCategory
{
	None,
	Health,
	HomeSupplies,
	Sorcery,
	Provisions,
	Novelties,
	Exquisites
}
