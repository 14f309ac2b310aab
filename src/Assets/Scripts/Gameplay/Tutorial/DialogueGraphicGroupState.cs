// The graphic states of a tutorial bark's graphic group (indices into TutorialGraphicState.barkGraphicState).
public enum DialogueGraphicGroupState
{
    Hide,
    Show,
    Highlight,
}
