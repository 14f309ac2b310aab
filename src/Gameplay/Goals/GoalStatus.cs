/// <summary>
/// Holds the status, progress count, value and halted flag for one goal or subgoal.
/// </summary>
public class GoalStatus
{
    public Database.Goal.Status Status;
    public int Progress;
    public float Value;
    public bool ProgressHalted;
}
