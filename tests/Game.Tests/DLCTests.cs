/*
 * Checks that a DLC counts as enabled only while the Galaxy test hook marks it installed and its
 * "DLC/DLCn" setting is on, asking both the Lua function IsDLCAvailable and the manager's
 * GetEnabledDLCs. It also checks that a save written with the DLC on reports it missing once it is
 * gone. Any test that switches a DLC on restores the installed flag, and the setting, in a finally
 * block, so later tests in the shared "Game" collection start without it.
 */
using Galaxy.Api;
using PixelCrushers.DialogueSystem;
using Xunit;

[Collection("Game")]
public class DLCTests
{
    /// <summary>
    /// Goes through the Lua registration rather than the manager, with the index put straight into
    /// the script text.
    /// </summary>
    static bool Available(int dlc) => Lua.Run($"return IsDLCAvailable({dlc})").AsBool;

    [Fact]
    public void ADLCIsEnabledOnlyWhenOwnedAndSwitchedOnInTheSettings()
    {
        StartedGame.NewGame();
        Assert.IsType<GOGDLCManager>(GameManager.DLCManager);
        Assert.False(Available(0));
        Assert.Empty(GameManager.DLCManager.GetEnabledDLCs());

        GalaxyInstance.SetDlcInstalledForTests(GOGDLCManager.DLCIds[0], true);
        try
        {
            Assert.True(Available(0));
            Assert.Equal(new[] { 0 }, GameManager.DLCManager.GetEnabledDLCs());
            GameManager.Settings.SetValue("DLC/DLC0", false);
            Assert.False(Available(0));
        }
        finally
        {
            GameManager.Settings.SetValue("DLC/DLC0", true);
            GalaxyInstance.SetDlcInstalledForTests(GOGDLCManager.DLCIds[0], false);
        }
    }

    [Fact]
    public void ASaveMadeWithADLCNeedsItToLoad()
    {
        StartedGame.NewGame();
        var path = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "dlc-save.sav");
        GalaxyInstance.SetDlcInstalledForTests(GOGDLCManager.DLCIds[0], true);
        try
        {
            // The save is written while DLC 0 is installed, so it records the DLC; the flag is
            // cleared before DeserializeSaveData, so the load finds index 0 missing.
            GameManager.SaveManager.Save(path, false, true, true);
            StartedGame.Frames(5);
        }
        finally
        {
            GalaxyInstance.SetDlcInstalledForTests(GOGDLCManager.DLCIds[0], false);
        }
        var result = GameManager.SaveManager.DeserializeSaveData(path);
        Assert.Equal(SaveManager.Result.DLCRequired, result.Result);
        Assert.Equal(new[] { 0 }, result.MissingDLC);
    }

    [Fact]
    public void AnOutOfRangeDLCIndexIsNotEnabled()
    {
        StartedGame.NewGame();
        // Indexes 1 and -1 both lie outside the DLC list here, and each gives false.
        Assert.False(Available(1));
        Assert.False(Available(-1));
    }
}
