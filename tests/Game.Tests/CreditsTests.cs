using UnityEngine;
using Xunit;

[Collection("Game")]
public class CreditsTests
{
    [Fact]
    public void TheMainMenusCreditsButtonShowsTheCreditsUnderTheDimmer()
    {
        var menu = Object.FindObjectOfType<MainMenuPanel>(true);
        if (!menu.IsVisible)
            menu.Show();
        StartedGame.FramesUntil(() => GameManager.IsInitialized && menu.IsVisible);
        menu.OnCreditsButton();
        StartedGame.Frames(2);
        var credits = GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<GameCreditsPanel>();
        Assert.True(credits.IsVisible);
        Assert.True(GameManager.UIManager.IsModalDimmerActive());
        Assert.Contains("<align=left>The house of alchemy", credits.text.text);

        credits.Hide();
        StartedGame.Frames(30);
        Assert.Null(GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<GameCreditsPanel>());
        Assert.False(GameManager.UIManager.IsModalDimmerActive());
    }
}
