// Stand-in for Unity's UnityEngine.Experimental.Video namespace: the game only names the namespace; VideoClipPlayable gives it a type.
namespace UnityEngine.Experimental.Video
{
    public partial struct VideoClipPlayable
    {
    }
}
