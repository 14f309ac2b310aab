using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class EndGameTests
{
    [Fact]
    public void TheEndSceneIsEnteredAndLeft()
    {
        StartedGame.NewGame();
        // Loading the end scene stops the game.
        Lua.Run("LoadEndScene(\"\")");
        StartedGame.FramesUntil(() => Object.FindObjectOfType<EndSceneManager>() != null, 400);
        Assert.False(GameManager.IsGameRunning);
        // The end scene is loaded beside the game's scene; after skipping only one scene remains.
        Assert.Equal(2, UnityEngine.SceneManagement.SceneManager.sceneCount);

        Object.FindObjectOfType<EndSceneManager>().OnSkipButton();
        StartedGame.FramesUntil(() => GameManager.IsGameRunning, 400);
        StartedGame.Frames(2);
        Assert.Null(Object.FindObjectOfType<EndSceneManager>());
        Assert.Equal(1, UnityEngine.SceneManagement.SceneManager.sceneCount);
        // The balloons are shown once back from the end scene.
        Assert.NotNull(Object.FindObjectOfType<PostEndSceneBalloons>());
    }

    [Fact]
    public void TheEndgameSequenceShowsTheArtifactThenItsScriptEntersTheEndScene()
    {
        StartedGame.NewGame();
        // Achievements are reset so the unlock checked below is this sequence's own.
        Lua.Run("ResetAchievements()");
        Lua.Run("StartBuild() BuildContent(\"EndgameArtifact\", 13, -6) EndBuild()");
        StartedGame.Frames(5);
        // The second argument is Lua that runs when the sequence ends.
        Lua.Run("PlayEndgameSequence(\"EndgameArtifact\", \"LoadEndScene('')\")");
        StartedGame.Frames(2);
        // While the sequence plays, time is paused, time control is blocked and saving and loading
        // are off.
        Assert.True(Lua.Run("return IsAchievementUnlocked(\"ACH_FINISH_GAME_NORMAL\")").AsBool);
        Assert.True(World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().IsPaused);
        Assert.True(GameManager.UIManager.BlockTimeControl);
        Assert.False(GameManager.SaveManager.EnableSaveLoad);

        // the artifact's moment over, the sequence ends and its script loads the end scene
        StartedGame.FramesUntil(() => GameManager.UIManager.GetComponent<EndGameSequence>() == null, 400);
        Assert.False(GameManager.IsGameRunning);
        StartedGame.FramesUntil(() => Object.FindObjectOfType<EndSceneManager>() != null, 400);
        Object.FindObjectOfType<EndSceneManager>().OnSkipButton();
        StartedGame.FramesUntil(() => GameManager.IsGameRunning, 400);
    }
}
