using PixelCrushers.DialogueSystem;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class EndGameTests
{
    [Fact]
    public void TheEndSceneIsEnteredAndLeft()
    {
        StartedGame.NewGame();
        Lua.Run("LoadEndScene(\"\")");
        StartedGame.FramesUntil(() => Object.FindObjectOfType<EndSceneManager>() != null, 400);
        Assert.False(GameManager.IsGameRunning);
        Assert.Equal(2, UnityEngine.SceneManagement.SceneManager.sceneCount);

        Object.FindObjectOfType<EndSceneManager>().OnSkipButton();
        StartedGame.FramesUntil(() => GameManager.IsGameRunning, 400);
        StartedGame.Frames(2);
        Assert.Null(Object.FindObjectOfType<EndSceneManager>());
        Assert.Equal(1, UnityEngine.SceneManagement.SceneManager.sceneCount);
        Assert.NotNull(Object.FindObjectOfType<PostEndSceneBalloons>());
    }
}
