/// <summary>
/// Tutorial circle sizes and variants, with CircleSmall as the zero default.
/// </summary>
public enum TutorialCircles
{
	CircleSmall,
	CircleMedium,
	CircleBig,
	CircleContinue,
	CircleTargetHalf,
	CircleTargetBig
}
