/// <summary>
/// Anchor positions for tutorial videos; None is zero, the unset default.
/// </summary>
public enum TutorialVideoPositions
{
	None,
	TopLeft,
	TopCenter,
	TopRight,
	BottomLeft,
	BottomCenter,
	BottomRight,
	LeftTop,
	LeftCenter,
	LeftBottom,
	RightTop,
	RightCenter,
	RightBottom
}
