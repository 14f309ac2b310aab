/*
 * Checks the audio manager's music states and parameters as the game moves to the main menu, a new
 * session and fast forward, reading the states and RTPCs that the sound engine holds.
 */
using UnityEngine;
using Xunit;

[Collection("Game")]
public class AudioTests
{
    [Fact]
    public void TheMusicFollowsTheMainMenuAndTheSessionItsTimeOfDayAndSpeed()
    {
        Assert.True(AudioManager.IsInitialized);
        Assert.Same(Camera.main.transform, AudioManager.SoundListener.parent);
        Assert.Contains("Background_music", AkSoundEngine.PlayingEvents);

        var menu = Object.FindObjectOfType<MainMenuPanel>(true);
        menu.Show();
        StartedGame.Frames(2);
        Assert.Equal("MainMenu", AkSoundEngine.HeldStates["GameMusic"]);
        Assert.Equal("MainMenuAmbience", AkSoundEngine.HeldStates["BackgroundAmbience"]);

        StartedGame.NewGame();
        Assert.Equal("MainSession", AkSoundEngine.HeldStates["GameMusic"]);
        var timeOfDay = GameTime.GetTimeOfDay(GameManager.Singletons.Get<GameTime>().GetWorldTime());
        Assert.Equal(timeOfDay, AudioManager.TimeOfDay);
        Assert.EndsWith("_Game_Load", AkSoundEngine.HeldStates["SubMusicState"]);

        Object.FindObjectOfType<TimePanel>().OnFastForwardButton();
        StartedGame.Frames(2);
        // One press of fast forward gives 2X, which the Time_speed RTPC holds as 2.
        Assert.Equal(2f, AkSoundEngine.HeldRtpcs["Time_speed"]);
    }
}
