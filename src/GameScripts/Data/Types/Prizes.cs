/// <summary>
/// Prize kinds; TycoonPoints is 0, so an unset field reads as TycoonPoints.
/// </summary>
public enum Prizes
{
	TycoonPoints,
	Fame,
	CultFollowing,
	Win,
	Credits,
	Other
}
