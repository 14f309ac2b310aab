/// <summary>
/// Enumerates equipment activity states, with None (0) as the unset default.
/// </summary>
public enum EquipmentState
{
    None = 0,
    Idle = 1,
    Working = 2,
    WaitingForInput = 3,
    WaitingForOperator = 4,
    Stalled = 5,
}
