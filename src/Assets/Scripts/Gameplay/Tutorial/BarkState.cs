// Graphic states of a tutorial bark, as the int that TutorialManager.SetBarkGraphicState takes.
public static class BarkState
{
    // The bark has been acted on: its graphics move on from their first state.
    public const int Active = 1;
}
