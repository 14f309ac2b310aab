/// <summary>
/// Five price tiers with ascending values, from VeryLow (0) to VeryHigh (4).
/// </summary>
public enum WholesalePriceTier
{
	VeryLow,
	Low,
	Normal,
	High,
	VeryHigh
}
