// Stand-in for Unity's UnityEngine.SocialPlatforms namespace: the game only names the namespace; UserState gives it a type.
namespace UnityEngine.SocialPlatforms
{
    public enum UserState
    {
        Online = 0,
        OnlineAndAway = 1,
        OnlineAndBusy = 2,
        Offline = 3,
        Playing = 4
    }
}
