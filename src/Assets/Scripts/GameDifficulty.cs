/// <summary>
/// Enumerates difficulty levels; Normal is 0, so it is the default value.
/// </summary>
public enum GameDifficulty
{
    Normal = 0,
    Easy = 1,
    Veteran = 2,
    Custom = 3,
}
