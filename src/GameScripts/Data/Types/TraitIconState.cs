/// <summary>
/// Trait icon states Normal, Active and Hover, with Normal as zero.
/// </summary>
public enum TraitIconState
{
	Normal,
	Active,
	Hover
}
