/*
 * Checks the game as the player's start code leaves it, before any test starts a new game. The
 * Start collection is ordered first, so the game is initialized but not running. Each startup
 * singleton exists exactly once, and credits equal the normal config's starting credits. The
 * ingredient database is filled, and the main menu shows in the House scene with Continue
 * disabled, since there is no game to continue.
 */
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Start")]
public class StartTests
{
    [Fact]
    public void TheGameStartsAsUnityStartsItAndShowsTheMainMenu()
    {
        Assert.True(GameManager.IsInitialized);
        Assert.False(GameManager.IsGameRunning);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Assert.Equal(1, manager.CreateEntityQuery(typeof(GameInitialized)).CalculateEntityCount());
        Assert.Equal(1, manager.CreateEntityQuery(typeof(GameTime)).CalculateEntityCount());
        Assert.Equal(1, manager.CreateEntityQuery(typeof(House)).CalculateEntityCount());
        Assert.Equal(1, manager.CreateEntityQuery(typeof(Database.Initialized)).CalculateEntityCount());
        Assert.Equal(GameManager.Instance.normalConfig.economy.startingCredits, GameManager.Instance.GetGameState().Credits);
        Assert.NotEmpty(Database.GetItems<Database.Ingredient>());

        var mainMenu = Object.FindObjectOfType<MainMenuPanel>();
        Assert.True(mainMenu.IsVisible);
        Assert.False(mainMenu.continueButton.interactable);
        Assert.Equal("House", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }
}
