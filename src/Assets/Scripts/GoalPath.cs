/// <summary>
/// Enumerates goal paths, with None (0) as the value before one is chosen.
/// </summary>
public enum GoalPath
{
    None = 0,
    Fame = 1,
    Service = 2,
    Knowledge = 3,
}
