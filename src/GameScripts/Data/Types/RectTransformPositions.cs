/// <summary>
/// Nine anchor positions in row order, from TopLeft (0) to BottomRight (8).
/// </summary>
public enum RectTransformPositions
{
	TopLeft,
	TopCenter,
	TopRight,
	MiddleLeft,
	MiddleCenter,
	MiddleRight,
	BottomLeft,
	BottomCenter,
	BottomRight
}
