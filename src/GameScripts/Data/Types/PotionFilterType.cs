/// <summary>
/// Named presets for potion filters; None is 0 and is the value of unset fields.
/// </summary>
public enum PotionFilterType
{
	None,
	AnyPotion,
	ProvisionsOrHealth,
	MinionFilter,
	AnyGrade_1_6_OrHigher,
	SummoningConjuring,
	RepellentsFiveOrHigher,
	ProvisionsOrHealthGradeFive,
	StrengthSpeed,
	StrengthSummoningVitality,
	SleepSlow,
	SilentSpeed
}
