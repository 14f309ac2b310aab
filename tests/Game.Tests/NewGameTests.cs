using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class NewGameTests
{
    [Fact]
    public void ANewGameStartsFromTheMainMenuWithTheChosenDifficulty()
    {
        StartedGame.NewGame(dialog =>
        {
            dialog.easyToggle.isOn = true;
            dialog.OnDifficultyToggle(true);
        });

        Assert.Equal(GameDifficulty.Easy, GameManager.Difficulty);
        Assert.Same(GameManager.Instance.easyConfig, GameManager.Config);
        Assert.Equal(GameManager.Instance.easyConfig.economy.startingCredits, GameManager.Instance.GetGameState().Credits);
        Assert.Equal("Default", GameManager.HouseSceneManager.CurrentSceneId);
        Assert.Equal("Test House", GameManager.Instance.PlayerHouseName);
        Assert.False(Object.FindObjectOfType<MainMenuPanel>(true).IsVisible);
        Assert.False(World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().IsPaused);
    }
}
