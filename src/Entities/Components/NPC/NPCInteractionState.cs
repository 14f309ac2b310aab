/// <summary>
/// NPC interaction states; None is 0, so a zeroed field reads as None.
/// </summary>
public enum NPCInteractionState
{
	None,
	Starting,
	Active,
	Stopping,
	Stopped,
	Canceled
}
