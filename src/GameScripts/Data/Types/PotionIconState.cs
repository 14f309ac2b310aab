/// <summary>
/// Potion icon states Normal, Inactive, Active and Disabled, with Normal as zero.
/// </summary>
public enum PotionIconState
{
	Normal,
	Inactive,
	Active,
	Disabled
}
