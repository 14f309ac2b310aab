/*
 * Tests saving and loading through the pause menu, the main menu, the number-key shortcut and
 * autosaves. Results are checked both in the UI panels and through SaveManager.Backend's file
 * names and save headers. Saving and loading complete over several frames, and save files are read
 * on a worker thread, so tests poll with FramesUntil instead of asserting right after a click.
 * Files the tests write into Application.persistentDataPath are deleted at the end. Static
 * switches such as the test DLC flag and StandInEngine.FrameStep are restored in finally blocks,
 * so later tests in the "Game" collection run with the defaults.
 */
using System.IO;
using System.Linq;
using Galaxy.Api;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class SaveLoadTests
{
    /// <summary>
    /// Reads the game clock. A loaded game must resume at the time it was saved.
    /// </summary>
    static float Now => GameManager.Singletons.Get<GameTime>().Time;

    [Fact]
    public void AGameSavedFromThePauseMenuLoadsBackFromItsFile()
    {
        // The first callback makes the new game Easy and the second names the house. Both are
        // checked again after the load.
        StartedGame.NewGame(dialog =>
        {
            dialog.easyToggle.isOn = true;
            dialog.OnDifficultyToggle(true);
        }, banner => banner.nameInput.text = "Saved House");
        StartedGame.Frames(120);
        var pause = GameManager.UIManager.menuPanel;
        GameManager.UIManager.OnPauseKey(default);
        StartedGame.Frames(2);
        // The clock is read just before saving; after loading it must lie between this value and
        // 0.1 s later.
        var saved = Now;
        pause.OnSaveButton();
        StartedGame.Frames(2);
        // The file list is taken before the save, so Except leaves only the new file.
        // Assert.Single fails if no file or more than one appeared.
        var before = GameManager.SaveManager.Backend.GetAllSaveFileNames();
        pause.savePanel.OnNewSave();
        StartedGame.FramesUntil(() => !GameManager.SaveManager.IsSaveInProgress());
        Assert.False(pause.IsVisible);
        Assert.StartsWith("SavedGame_", Assert.Single(GameManager.SaveManager.Backend.GetAllSaveFileNames().Except(before)));

        // The second new game is Normal, so the Easy difficulty seen later can come only from the
        // loaded save.
        StartedGame.NewGame();
        Assert.Equal(GameDifficulty.Normal, GameManager.Difficulty);
        GameManager.UIManager.OnPauseKey(default);
        pause.OnLoadButton();
        StartedGame.Frames(2);
        // GetComponentInChildren takes the first entry in the load list, which is the save to be
        // loaded.
        pause.loadPanel.layoutContent.GetComponentInChildren<SavePrefab>().OnClick();
        StartedGame.FramesUntil(() => !pause.IsVisible && !GameManager.SaveManager.IsLoading);

        Assert.Equal(GameDifficulty.Easy, GameManager.Difficulty);
        // Assert.Same requires the easyConfig instance itself to be the active config, not just an
        // equal copy.
        Assert.Same(GameManager.Instance.easyConfig, GameManager.Config);
        Assert.Equal("Saved House", GameManager.Instance.PlayerHouseName);
        Assert.Equal(GameManager.Instance.easyConfig.economy.startingCredits, GameManager.Instance.GetGameState().Credits);
        Assert.InRange(Now, saved, saved + 0.1f);
        Assert.Equal("Default", GameManager.HouseSceneManager.CurrentSceneId);
    }

    [Fact]
    public void ASaveInTheSavePanelIsOverwrittenAndDeleted()
    {
        StartedGame.NewGame(name: banner => banner.nameInput.text = "Slot House");
        var pause = GameManager.UIManager.menuPanel;
        // Each call reopens the pause menu's save panel. It returns the entry whose title names
        // this house, or null if there is none.
        SavePrefab Slot()
        {
            GameManager.UIManager.OnPauseKey(default);
            pause.OnSaveButton();
            StartedGame.Frames(2);
            return pause.savePanel.layoutContent.GetComponentsInChildren<SavePrefab>().FirstOrDefault(s => s.title.text.Contains("Slot House"));
        }
        Assert.Null(Slot());
        pause.savePanel.OnNewSave();
        StartedGame.Frames(60);

        // Clicking an existing slot saves again over the same file. Its header's game time, past
        // half a second after 60 frames, is what the assertion below checks.
        Slot().OnClick();
        StartedGame.Frames(2);
        var file = GameManager.SaveManager.Backend.GetAllSaveFileNames()[0];
        Assert.True(GameManager.SaveManager.Backend.ReadSaveHeaderFromFile(file).GameTime > 0.5f);

        // Deleting goes through the confirm dialog, and the file is removed only once the dialog
        // is confirmed.
        Slot().OnDelete();
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        StartedGame.Frames(2);
        Assert.False(GameManager.SaveManager.Backend.FileExists(file));
        Assert.DoesNotContain(pause.savePanel.layoutContent.GetComponentsInChildren<SavePrefab>(), s => s.title.text.Contains("Slot House"));
        pause.Hide();
    }

    [Fact]
    public void NoGameIsSavedWhileSavingIsOffAndASaveNeedingADlcThatIsNotOwnedIsRefused()
    {
        var quickSave = Path.Combine(Application.persistentDataPath, "SavedGame_3.sav");
        File.Delete(quickSave); // a save panel's new save is named by the count of saves, so an earlier job's can have this name
        StartedGame.NewGame(name: banner =>
        {
            // Saving is off while the house is still being named: this save key must not create
            // the file.
            GameManager.UIManager.SaveOrLoadGame(3); // the 3 key while the house is being named
            StartedGame.Frames(2);
            Assert.False(File.Exists(quickSave));
            banner.nameInput.text = "DLC House";
        });

        // Marking the first DLC as installed makes the save record it as required. The finally
        // block clears the flag again, so loading below runs as if the DLC is not owned.
        GalaxyInstance.SetDlcInstalledForTests(GOGDLCManager.DLCIds[0], true);
        try
        {
            GameManager.UIManager.SaveOrLoadGame(3);
            StartedGame.FramesUntil(() => !GameManager.SaveManager.IsSaveInProgress());
            // The header lists DLC index 0 as required.
            Assert.Equal(new[] { 0 }, GameManager.SaveManager.Backend.ReadSaveHeaderFromFile(quickSave).DLCRequired);
        }
        finally
        {
            GalaxyInstance.SetDlcInstalledForTests(GOGDLCManager.DLCIds[0], false);
        }
        StartedGame.NewGame();

        var pause = GameManager.UIManager.menuPanel;
        GameManager.UIManager.OnPauseKey(default);
        pause.OnLoadButton();
        StartedGame.Frames(2);
        pause.loadPanel.layoutContent.GetComponentsInChildren<SavePrefab>().First(s => s.title.text.StartsWith("DLC House")).OnClick();
        // The dialog details are expected to be the localized heading followed by one
        // Bullet-styled line for each missing DLC name.
        var needed = Localize.GetText("UI/DLCRequired") + "\n<style=Bullet>" + Localize.GetText("DLC0/Name") + "</style>\n";
        StartedGame.FramesUntil(() => GameManager.UIManager.confirmDialog.Details == needed); // the save is read on a worker thread

        // The current house name is unchanged, so the refused save was not loaded.
        Assert.Equal("Test House", GameManager.Instance.PlayerHouseName);
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        pause.Hide();
        StartedGame.Frames(2); // the dimmer fades out
        File.Delete(quickSave);
    }

    [Fact]
    public void ASaveWithABadHeaderGivesTheLoadErrorDialog()
    {
        StartedGame.NewGame();
        GameManager.UIManager.OnPauseKey(default);
        GameManager.UIManager.menuPanel.OnMainMenuButton();
        var menu = GameManager.UIManager.menuPanel.mainMenuPanel;
        var autosave = GameManager.Instance.GetComponent<AutosaveManager>();
        // The test waits until the main menu shows and no default autosave is pending, so a late
        // autosave cannot become newer than the bad file written next.
        StartedGame.FramesUntil(() => menu.IsVisible && !autosave.DefaultAutosaveRequested);
        var bad = Path.Combine(Application.persistentDataPath, "SavedGame_Bad.sav");
        // The file is 300 zero bytes, so it has no readable save header.
        File.WriteAllBytes(bad, new byte[300]);
        menu.OnLoadButton(); // the list leaves it out, and the main menu's Continue now sees it as the newest
        StartedGame.Frames(2);
        menu.OnLoadButton();

        menu.OnContinueButton();
        StartedGame.FramesUntil(() => GameManager.UIManager.confirmDialog.Details == Localize.GetText("Error/LoadError")); // read on a worker thread

        // The failed load leaves the main menu open, behind the error dialog.
        Assert.True(menu.IsVisible);
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        StartedGame.Frames(2);
        File.Delete(bad);
    }

    [Fact]
    public void AutosavesComeAtTheSetIntervalAndTakeTurnsInTheirSlots()
    {
        StartedGame.NewGame();
        var names = GameManager.SaveManager.Backend;
        StandInEngine.FrameStep = 1f; // a second a frame: the interval is in minutes
        try
        {
            // Autosaves fill five slots, 000 to 004. With the game at one second per frame they
            // arrive within the frame limit.
            StartedGame.FramesUntil(() => names.GetAllSaveFileNames().Count(n => n.StartsWith("Autosave_")) == 5, 400);
            // The newest file is listed first, so after the fifth autosave the top entry is slot
            // 004.
            Assert.Equal("Autosave_004.sav", names.GetAllSaveFileNames()[0]);
            // The sixth autosave goes back to slot 000 and overwrites it, so the total stays at
            // five.
            StartedGame.FramesUntil(() => names.GetAllSaveFileNames()[0] == "Autosave_000.sav", 100);
        }
        finally
        {
            // Restores the usual frame step of 1/60 s even if the waits above fail.
            StandInEngine.FrameStep = 1f / 60f;
        }
        Assert.Equal(5, names.GetAllSaveFileNames().Count(n => n.StartsWith("Autosave_")));

        // the pause menu's load panel labels the autosaves; its save panel offers them not as slots to overwrite
        var autosaves = names.GetAllSaveFileNames().Count(n => n.StartsWith("Autosave"));
        var pause = GameManager.UIManager.menuPanel;
        GameManager.UIManager.OnPauseKey(default);
        pause.OnLoadButton();
        StartedGame.Frames(2);
        var listed = pause.loadPanel.layoutContent.GetComponentsInChildren<SavePrefab>();
        // Every autosave in the load list carries the localized autosave label in its title.
        Assert.Equal(autosaves, listed.Count(s => s.title.text.Contains(Localize.GetText("UI/IsAutosave"))));
        pause.OnSaveButton();
        StartedGame.Frames(2);
        // The save panel lists every entry from the load list except the autosaves.
        Assert.Equal(listed.Length - autosaves, pause.savePanel.layoutContent.GetComponentsInChildren<SavePrefab>().Length);
        pause.Hide();
    }
}
