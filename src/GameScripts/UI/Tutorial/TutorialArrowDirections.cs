/// <summary>
/// Four tutorial arrow directions, with Up as the zero default.
/// </summary>
public enum TutorialArrowDirections
{
	Up,
	Down,
	Left,
	Right
}
