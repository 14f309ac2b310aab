/*
 * Checks info mode toggling through the panel button and the input actions, and the clamping of
 * camera zoom and position. Turning info mode on sets UIManager.BlockPopups and shows the panel.
 * BlockInfoMode makes the toggle do nothing until it is cleared. The Esc test wraps its key
 * presses in QuestTests.ErrorsLogged and resumes from the pause menu so the shared game keeps
 * running.
 */
using UnityEngine;
using Xunit;

[Collection("Game")]
public class InfoModeAndCameraTests
{
    [Fact]
    public void TheInfoModeButtonTogglesInfoModeUnlessItIsBlocked()
    {
        StartedGame.NewGame();
        var infoMode = GameManager.InfoMode;

        infoMode.infoModePanel.OnToggleInfoMode();
        Assert.True(infoMode.InfoModeActive);
        Assert.True(GameManager.UIManager.BlockPopups);
        Assert.True(infoMode.infoModePanel.showPanel.activeSelf);

        infoMode.infoModePanel.OnToggleInfoMode();
        Assert.False(infoMode.InfoModeActive);
        Assert.False(GameManager.UIManager.BlockPopups);
        Assert.False(infoMode.infoModePanel.showPanel.activeSelf);

        // While blocked, the toggle leaves info mode off; the block is cleared so later tests in
        // the collection can toggle.
        infoMode.BlockInfoMode(true);
        infoMode.infoModePanel.OnToggleInfoMode();
        Assert.False(infoMode.InfoModeActive);
        infoMode.BlockInfoMode(false);
    }

    // Info mode opened by its key and closed by the cancel key: Esc then opens the pause menu, not info mode again.
    [Fact]
    public void AfterInfoModeIsCancelledEscOpensThePauseMenu()
    {
        StartedGame.NewGame();
        var infoMode = GameManager.InfoMode;
        var keys = GameManager.Input.Actions.MainView;

        // Errors logged during the key sequence are collected, and the asserts inside run as it
        // goes.
        var errors = QuestTests.ErrorsLogged(() =>
        {
            keys.InfoModeToggle.Perform();
            StartedGame.Frames(2);
            Assert.True(infoMode.InfoModeActive);
            keys.Cancel.Perform();
            StartedGame.Frames(2);
            Assert.False(infoMode.InfoModeActive);

            keys.PauseMenu.Perform();
            StartedGame.Frames(2);
        });
        Assert.Empty(errors);
        Assert.False(infoMode.InfoModeActive);
        Assert.True(GameManager.UIManager.menuPanel.IsVisible);
        // Closes the pause menu this test opened, so the game runs on for the next test.
        GameManager.UIManager.menuPanel.OnResumeButton();
        StartedGame.Frames(2);
    }

    [Fact]
    public void TheCameraZoomsAndMovesWithinTheScenesBounds()
    {
        StartedGame.NewGame();
        var ui = GameManager.UIManager;
        var camera = ui.MainCamera;

        // A zoom of 100 gives cameraSizeMax and a zoom of 0 gives cameraSizeMin.
        ui.SetCameraZoom(100);
        Assert.Equal(GameManager.Config.camera.cameraSizeMax, camera.orthographicSize);
        ui.SetCameraZoom(0);
        Assert.Equal(GameManager.Config.camera.cameraSizeMin, camera.orthographicSize);

        var bounds = GameManager.HouseSceneManager.Scene.cameraWorldBounds;
        // A point far outside the scene's bounds is clamped to xMax and yMin, while (2, 3) inside
        // them is kept as is.
        ui.SetCameraPosition(new Vector3(1000, -1000, camera.transform.position.z), 1f);
        Assert.Equal(bounds.xMax, camera.transform.position.x);
        Assert.Equal(bounds.yMin, camera.transform.position.y);
        ui.SetCameraPosition(new Vector3(2, 3, camera.transform.position.z), 1f);
        Assert.Equal(new Vector2(2, 3), (Vector2)camera.transform.position);
    }
}
