// Stand-in for Unity's UnityEngine.Playables namespace: the game only names the namespace; PlayState gives it a type.
namespace UnityEngine.Playables
{
    public enum PlayState
    {
        Paused = 0,
        Playing = 1
    }
}
