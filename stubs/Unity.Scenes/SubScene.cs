// Stand-in for Unity.Scenes' SubScene: the namespace the game imports; a scene-holder component with no content.
namespace Unity.Scenes
{
    public class SubScene : UnityEngine.MonoBehaviour
    {
    }
}
