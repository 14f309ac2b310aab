/// <summary>
/// Tutorial actions that enable or disable selectables or game objects.
/// </summary>
public enum TutorialDisable
{
	DisableSelectable,
	EnableSelectable,
	DisableGameObject,
	EnableGameObject
}
