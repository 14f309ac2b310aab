/*
 * Exercises the notification list kept as a buffer on the NotificationList singleton and the panel
 * lines that draw it. List copies the buffer out and Lines reads the text of every
 * NotificationLine, inactive ones included. Notifications are raised through Lua and
 * NotificationEvent and counted against the count taken before the test's own events, then removed
 * by user id or left to expire at 8X, while the last tests check the panel's show, hide, minimize
 * and maximize states and that banners queue one after another.
 */
using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class NotificationTests
{
    static Notification[] List()
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // ToArray copies the buffer, so the result is a snapshot unaffected by later frames.
        return manager.GetBuffer<Notification>(GameManager.Singletons.GetEntity<NotificationList>()).AsNativeArray().ToArray();
    }

    internal static string[] Lines() =>
        GameManager.UIManager.notificationPanel.layout.GetComponentsInChildren<NotificationLine>(true).Select(l => l.notificationText.text).ToArray();

    [Fact]
    public void ANotificationShowsItsTextIsReplacedByUserIdRemovedAndExpires()
    {
        StartedGame.NewGame();
        var before = List().Length;
        Lua.Run("UnlockGoal(\"GetNoticed\")"); // Goals.SetGoalStatus raises "Goals/GoalUnlocked"
        StartedGame.Frames(2);
        Assert.Equal(before + 1, List().Length);
        Assert.Contains(Lines(), l => l.Contains("A new goal is unlocked."));

        // Both events carry user id 1701, so the second replaces the first: the count goes from
        // before+1 to before+2 and stays there.
        GameEvent.Create(new NotificationEvent { TextKey = "Goals/GoalUnlocked", UserId = 1701 });
        StartedGame.Frames(2);
        GameEvent.Create(new NotificationEvent { TextKey = "Goal/Completed", UserId = 1701 });
        StartedGame.Frames(2);
        Assert.Equal(before + 2, List().Length);
        Assert.Contains(Lines(), l => l.Contains("Goal completed"));

        // A removal for an id that no notification has leaves the list as it was.
        GameEvent.Create(new NotificationEvent { RemoveNotification = true, UserId = 1799 }); // no such notification
        StartedGame.Frames(2);
        Assert.Equal(before + 2, List().Length);
        GameEvent.Create(new NotificationEvent { RemoveNotification = true, UserId = 1701 });
        StartedGame.Frames(2);
        Assert.Equal(before + 1, List().Length);
        Assert.DoesNotContain(Lines(), l => l.Contains("Goal completed"));

        var time = Object.FindObjectOfType<TimePanel>();
        for (int i = 0; i < 3; i++) // 8X
        {
            time.OnFastForwardButton();
            StartedGame.Frames(1);
        }
        // The deadline is the current game time plus the configured notification duration
        // converted to game time; waiting past it, up to 1000 frames at 8X, lets the Lua-raised
        // notification expire.
        var end = GameManager.Singletons.Get<GameTime>().Time + GameTime.WorldSecondsToTime(GameManager.Config.ui.notificationDuration);
        StartedGame.FramesUntil(() => GameManager.Singletons.Get<GameTime>().Time > end, 1000);
        time.OnNormalSpeedButton();
        StartedGame.Frames(2);
        Assert.DoesNotContain(List(), n => n.TextKey.ToString() == "Goals/GoalUnlocked");
        Assert.DoesNotContain(Lines(), l => l.Contains("A new goal is unlocked."));
    }

    [Fact]
    public void ThePanelHidesShowsMinimizesAndMaximizes()
    {
        StartedGame.NewGame();
        var manager = GameManager.UIManager.notificationPanel.panelManager;
        // Hidden, shown, minimized and maximized are exclusive states; each call switches which
        // panel object is active.
        manager.HidePanel();
        Assert.True(manager.hiddenPanel.activeSelf);
        Assert.False(manager.notificationPanel.activeSelf);
        manager.ShowPanel();
        Assert.True(manager.notificationPanel.activeSelf);
        manager.MinimizePanel();
        Assert.True(manager.minimizedPanel.activeSelf);
        Assert.False(manager.notificationPanel.activeSelf);
        manager.MaximizePanel();
        Assert.True(manager.notificationPanel.activeSelf);
        Assert.False(manager.minimizedPanel.activeSelf);
    }

    [Fact]
    public void ABannerShowsUnderThePopupCanvasThenTheNextOne()
    {
        StartedGame.NewGame();
        // Looked up anew on each call, since the shown banner changes from one to the next.
        NoticeBanner Shown() => GameManager.UIManager.popupCanvas.GetComponentInChildren<NoticeBanner>();
        NoticeBannerSystem.ShowBanner(new PendingNoticeBanner { TitleKey = "Goals/GoalUnlocked" });
        // Two banners are queued at once; only the first is shown until it goes.
        NoticeBannerSystem.ShowBanner(new PendingNoticeBanner { TitleKey = "Goal/Completed" });
        StartedGame.Frames(2);
        var first = Shown();
        Assert.StartsWith("A new goal is unlocked.", first.text.text);

        // The first banner's object must be destroyed, which Unity's == reports as null, and the
        // next one shown, within 700 frames.
        StartedGame.FramesUntil(() => first == null && Shown() != null, 700);
        Assert.StartsWith("Goal completed", Shown().text.text);
    }
}
