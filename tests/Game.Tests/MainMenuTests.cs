/*
 * Walks between the running game, the pause menu and the main menu. ToMainMenu opens the pause
 * menu with the pause key, chooses Main Menu, and waits until the menu shows and the default
 * autosave request has cleared. The tests check that the game stops with time paused, and that
 * Continue reloads the autosave with its house name. They also check that each menu button opens
 * one dialog or toggles its panel, and that the pause key is refused outside a running game or
 * while the house banner is up.
 */
using Unity.Entities;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[Collection("Game")]
public class MainMenuTests
{
    static PauseMenuPanel Pause => GameManager.UIManager.menuPanel;
    static MainMenuPanel Menu => Pause.mainMenuPanel;
    static GameTimeSystem TimeSystem => World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();

    static void ToMainMenu()
    {
        GameManager.UIManager.OnPauseKey(default);
        Pause.OnMainMenuButton();
        var autosave = GameManager.Instance.GetComponent<AutosaveManager>();
        // Waiting for the autosave flag to clear ensures the save exists before a test uses
        // Continue.
        StartedGame.FramesUntil(() => Menu.IsVisible && !autosave.DefaultAutosaveRequested);
    }

    [Fact]
    public void TheMainMenuAutosavesAndPausesTheGameAndContinueLoadsTheNewestSave()
    {
        // The house name is set on the banner so the reload can be checked against it.
        StartedGame.NewGame(name: banner => banner.nameInput.text = "Continued House");
        ToMainMenu();
        StartedGame.Frames(60);

        Assert.False(Pause.IsVisible);
        Assert.False(GameManager.IsGameRunning);
        Assert.True(TimeSystem.IsPaused);
        Assert.True(GameManager.SaveManager.EnableSaveLoad);
        Assert.Equal("1.0.6", Menu.versionText.text);
        Assert.True(Menu.continueButton.interactable);

        Menu.OnContinueButton();
        // Continue loads the newest save, the default autosave written by ToMainMenu, as the
        // header's filename shows.
        StartedGame.FramesUntil(() => !Menu.IsVisible && GameManager.IsGameRunning);
        StartedGame.Frames(2);
        Assert.EndsWith(GameConfiguration.DefaultAutosaveName, GameManager.SaveManager.Header.Filename);
        Assert.Equal("Continued House", GameManager.Instance.PlayerHouseName);
        Assert.False(TimeSystem.IsPaused);
    }

    [Fact]
    public void TheMainMenuOpensOneNewGameDialogAndItsLoadSettingsAndCreditsPanels()
    {
        StartedGame.NewGame();
        ToMainMenu();
        GameManager.UIManager.OnPauseKey(default); // refused: the game isn't running
        Assert.False(Pause.IsVisible);

        Menu.OnNewGameButton();
        Menu.OnNewGameButton();
        // The second press adds no second dialog; Assert.Single proves there is exactly one,
        // placed under modalDialogCanvas.
        var dialog = Assert.Single(Object.FindObjectsOfType<NewGameOptionsDialog>());
        Assert.Same(GameManager.UIManager.modalDialogCanvas, dialog.transform.parent);
        dialog.ClickedOutside();
        StartedGame.Frames(2);
        Assert.Null(Object.FindObjectOfType<NewGameOptionsDialog>());

        // The Load button toggles the load panel: the first press shows it, the second hides it.
        Menu.OnLoadButton();
        Assert.True(Menu.loadPanel.IsVisible);
        Menu.OnLoadButton();
        Assert.False(Menu.loadPanel.IsVisible);

        Menu.OnSettingsButton();
        Assert.True(Menu.settingsPanel.IsVisible);
        Menu.OnNewGameButton(); // refused while the settings are up
        Assert.Null(Object.FindObjectOfType<NewGameOptionsDialog>());
        Menu.settingsPanel.OnCancelButton();
        StartedGame.Frames(2);
        Assert.False(Menu.settingsPanel.IsVisible);

        Menu.OnCreditsButton();
        var credits = GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<GameCreditsPanel>();
        Assert.True(credits.IsVisible);
        StartedGame.Frames(30);
        Assert.True(credits.gameObject.activeInHierarchy); // faded in, not out
        Assert.Contains("Credits", credits.text.text);
        credits.Hide();
        StartedGame.Frames(30);
        // Unity's == treats a destroyed object as null, which proves the panel was destroyed.
        Assert.True(credits == null); // faded out and destroyed
    }

    [Fact]
    public void ThePauseKeyPausesAndResumesTheRunningGameAndItsSigilButtonRenamesTheHouse()
    {
        StartedGame.NewGame(name: banner =>
        {
            GameManager.UIManager.OnPauseKey(default); // refused while the banner is up
            Assert.False(Pause.IsVisible);
        });

        GameManager.UIManager.OnPauseKey(default);
        StartedGame.Frames(2);
        Assert.True(Pause.IsVisible);
        Assert.True(TimeSystem.IsPaused);
        Assert.True(Pause.saveButton.interactable);
        Pause.OnResumeButton();
        StartedGame.Frames(2);
        Assert.False(Pause.IsVisible);
        Assert.False(TimeSystem.IsPaused);

        GameManager.UIManager.OnPauseKey(default);
        Pause.OnHouseSigilButton();
        StartedGame.Frames(2);
        var banner = Object.FindObjectOfType<HouseBannerPanel>();
        // NewGame's default name for the house.
        Assert.Equal("Test House", banner.nameInput.text);
        banner.nameInput.text = "Renamed House";
        banner.OnAcceptButton();
        // Relies on the same Unity null comparison, waiting until the banner is destroyed after
        // Accept.
        StartedGame.FramesUntil(() => banner == null);
        Assert.Equal("Renamed House", GameManager.Instance.PlayerHouseName);
        Pause.OnResumeButton();
    }
}
