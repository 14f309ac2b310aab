/// <summary>
/// Kinds of tutorial highlight, with Arrow as the zero default.
/// </summary>
public enum TutorialShowItems
{
	Arrow,
	Circle,
	Dimming,
	DimmingAlternate,
	Square
}
