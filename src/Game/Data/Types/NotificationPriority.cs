/// <summary>
/// Notification priority levels: Normal is 0, Important is 1 and High is 2.
/// </summary>
public enum NotificationPriority
{
	Normal,
    Important,
    High
}
