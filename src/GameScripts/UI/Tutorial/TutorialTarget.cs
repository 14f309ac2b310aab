/// <summary>
/// Ways a tutorial locates its target, with TargetObject as the zero default.
/// </summary>
public enum TutorialTarget
{
	TargetObject,
	FindByName,
	FindChildByName,
	RandomChild,
	SpecialRect,
	GetProcessName,
	AllChildren,
	FindTextByLocalization,
	FindWorkerPromotion,
	FindUnusedCultivators
}
