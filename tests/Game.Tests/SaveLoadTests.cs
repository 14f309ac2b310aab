using UnityEngine;
using Xunit;

[Collection("Game")]
public class SaveLoadTests
{
    static float Now => GameManager.Singletons.Get<GameTime>().Time;

    [Fact]
    public void AGameSavedFromThePauseMenuLoadsBackFromItsFile()
    {
        StartedGame.NewGame(dialog =>
        {
            dialog.easyToggle.isOn = true;
            dialog.OnDifficultyToggle(true);
        }, banner => banner.nameInput.text = "Saved House");
        StartedGame.Frames(120);
        var pause = GameManager.UIManager.menuPanel;
        GameManager.UIManager.OnPauseKey(default);
        StartedGame.Frames(2);
        var saved = Now;
        pause.OnSaveButton();
        StartedGame.Frames(2);
        pause.savePanel.OnNewSave();
        StartedGame.FramesUntil(() => !GameManager.SaveManager.IsSaveInProgress());
        Assert.False(pause.IsVisible);
        Assert.Contains("SavedGame_1.sav", GameManager.SaveManager.Backend.GetAllSaveFileNames());

        StartedGame.NewGame();
        Assert.Equal(GameDifficulty.Normal, GameManager.Difficulty);
        GameManager.UIManager.OnPauseKey(default);
        pause.OnLoadButton();
        StartedGame.Frames(2);
        pause.loadPanel.layoutContent.GetComponentInChildren<SavePrefab>().OnClick();
        StartedGame.FramesUntil(() => !pause.IsVisible && !GameManager.SaveManager.IsLoading);

        Assert.Equal(GameDifficulty.Easy, GameManager.Difficulty);
        Assert.Same(GameManager.Instance.easyConfig, GameManager.Config);
        Assert.Equal("Saved House", GameManager.Instance.PlayerHouseName);
        Assert.Equal(GameManager.Instance.easyConfig.economy.startingCredits, GameManager.Instance.GetGameState().Credits);
        Assert.InRange(Now, saved, saved + 0.1f);
        Assert.Equal("Default", GameManager.HouseSceneManager.CurrentSceneId);
    }
}
