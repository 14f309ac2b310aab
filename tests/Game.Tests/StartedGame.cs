using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("StartFirst", "Game.Tests")]

// One game started by the player's own start code for the whole test run; the tests that need it share it.
public sealed class StartedGame
{
    /// <summary>
    /// Each collection gets its own fixture instance; this static flag starts the game only once.
    /// </summary>
    static bool _started;

    public StartedGame()
    {
        if (_started)
            return;
        _started = true;
        PlayerStart.Start();
        PlayerStart.RunUntilInitialized();
        Frames(60); // the main menu fades in
    }

    public static void Frames(int count) => StandInEngine.RunFrames(count);

    // Runs frames until the condition holds (at most the given number).
    public static void FramesUntil(Func<bool> condition, int max = 600)
    {
        // The condition is checked before each frame and once more after the loop. One that
        // already holds runs no frame.
        for (int i = 0; i < max && !condition(); i++)
            StandInEngine.Frame();
        Assert.True(condition(), "the game never got there");
    }

    // The player points the mouse at a world position: the stand-in mouse's position, written as the device would.
    public static void PointAt(float x, float y)
    {
        var screen = Camera.main.WorldToScreenPoint(new Vector3(x, y, 0));
        // Writes the mouse position control's private State field by reflection; the two frames
        // after let the game read it.
        typeof(UnityEngine.InputSystem.InputControl<Vector2>).GetField("State", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(UnityEngine.InputSystem.Mouse.current.position, new Vector2(screen.x, screen.y));
        Frames(2);
    }

    // The popup trigger of a content's object.
    public static MonoPrefabPopupTrigger Trigger(Unity.Entities.Entity content) =>
        Object.FindObjectsOfType<MonoPrefabPopupTrigger>().Single(t => GameManager.AssetManager.GetEntity(t.gameObject) == content);

    // The player hovers a content's object: its trigger shows the content's panel after the popup delay.
    public static T Hover<T>(Unity.Entities.Entity content) where T : EntityUIPanel
    {
        Trigger(content).OnHover(true);
        // Up to 120 frames for the popup delay.
        FramesUntil(() => Object.FindObjectOfType<T>() != null, 120);
        return Object.FindObjectOfType<T>();
    }

    // A new game as the player starts one: the main menu's New button, the options dialog's Ok, the house banner's Accept,
    // and No to the tutorial (or the given answer: 0 is Yes, -1 leaves the question open).
    public static void NewGame(Action<NewGameOptionsDialog> choose = null, Action<HouseBannerPanel> name = null, int tutorialAnswer = 1)
    {
        // true includes inactive objects, so the menu is found while hidden.
        var menu = Object.FindObjectOfType<MainMenuPanel>(true);
        foreach (var report in Object.FindObjectsOfType<DailyReportPanel>(true)) // a day that passed in the last job left its report open
            report.Hide();
        Frames(5); // the last job's frame ends, as it would before a player reaches the menu
        if (!menu.IsVisible)
            menu.Show();
        FramesUntil(() => GameManager.IsInitialized && menu.IsVisible);
        menu.OnNewGameButton();
        var dialog = Object.FindObjectOfType<NewGameOptionsDialog>();
        choose?.Invoke(dialog);
        dialog.OnOkButton();
        FramesUntil(() => Object.FindObjectOfType<HouseBannerPanel>() != null);
        var banner = Object.FindObjectOfType<HouseBannerPanel>();
        banner.nameInput.text = "Test House";
        name?.Invoke(banner);
        banner.OnAcceptButton();
        // A destroyed Unity object compares equal to null, so this waits for the banner to be
        // destroyed.
        FramesUntil(() => banner == null);
        // A negative answer leaves the tutorial's question unanswered.
        if (tutorialAnswer >= 0)
            GameManager.Tutorial.OnDialogue(tutorialAnswer); // the tutorial's first question
        Frames(3); // the startup scripts, a frame apart
    }
}

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<StartedGame>
{
}

// The start's own test sees the game as it starts: its collection (sharing the one started game) runs before the others.
[CollectionDefinition("Start")]
public class StartCollection : ICollectionFixture<StartedGame>
{
}

public class StartFirst : ITestCollectionOrderer
{
    public System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
        System.Linq.Enumerable.OrderBy(collections, c => c.DisplayName != "Start");
}
