/*
 * Drives the time panel's buttons frame by frame and checks GameTime: paused time stands still,
 * and each speed adds that many frame steps per frame, up to a cap of eight. HourTickProbe has
 * DisableAutoCreation, so the test creates it and adds it to the simulation group only while it
 * counts hour ticks. It runs before DestroySimulationGameEvents, so it sees each HourTickEvent
 * before the events are removed. A second test checks that the UI's BlockTimeControl flag makes
 * both buttons do nothing.
 */
using Unity.Entities;
using UnityEngine;
using Xunit;

// Counts the HourTickEvents that the simulation steps see (a test's own probe, made by the test).
[DisableAutoCreation]
[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateBefore(typeof(DestroySimulationGameEvents))]
public class HourTickProbe : SystemBase
{
    /// <summary>
    /// Ticks counts every HourTickEvent seen; Last keeps the time of the latest one.
    /// </summary>
    public int Ticks;
    public WorldTime Last;
    EntityQuery _query;

    protected override void OnCreate() => _query = GetEntityQuery(ComponentType.ReadOnly<HourTickEvent>());

    protected override void OnUpdate()
    {
        // An update that finds several events counts each one.
        foreach (var tick in _query.ToComponentDataArray<HourTickEvent>(Unity.Collections.Allocator.Temp))
        {
            Ticks++;
            Last = tick.Time;
        }
    }
}

[Collection("Game")]
public class GameTimeTests
{
    static GameTime Now => GameManager.Singletons.Get<GameTime>();

    [Fact]
    public void TimeStandsWhenPausedAndRunsFasterAtEachSpeedTickingOncePerGameHour()
    {
        StartedGame.NewGame();
        var panel = Object.FindObjectOfType<TimePanel>();
        var step = StandInEngine.FrameStep;

        panel.OnPauseButton();
        // The two frames before each baseline let the new speed take hold, so all ten measured
        // frames run at it.
        StartedGame.Frames(2);
        var paused = Now.Time;
        StartedGame.Frames(10);
        Assert.True(Now.IsPaused);
        Assert.Equal(paused, Now.Time);

        panel.OnPauseButton();
        StartedGame.Frames(2);
        var running = Now.Time;
        StartedGame.Frames(10);
        // At speed 1 each frame adds one FrameStep, so ten frames add 10 * step, compared to three
        // decimals.
        Assert.Equal(running + 10 * step, Now.Time, 3);

        panel.OnFastForwardButton();
        StartedGame.Frames(2);
        Assert.Equal(2, Now.CurrentGameSpeed);
        Assert.Equal("2X", panel.fastForwardLabel.text);
        var fast = Now.Time;
        StartedGame.Frames(10);
        Assert.Equal(fast + 20 * step, Now.Time, 3);
        foreach (var (speed, steps) in new[] { (4, 4), (8, 8), (16, 8) }) // the top speed is held to eight steps a frame
        {
            panel.OnFastForwardButton();
            StartedGame.Frames(2);
            Assert.Equal(speed, Now.CurrentGameSpeed);
            fast = Now.Time;
            StartedGame.Frames(10);
            // At 16X ten frames add 10 * 8 * step, not 10 * 16 * step.
            Assert.Equal(fast + 10 * steps * step, Now.Time, 3);
        }

        var group = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameSimulationGroup>();
        var probe = World.DefaultGameObjectInjectionWorld.CreateSystem<HourTickProbe>();
        group.AddSystemToUpdateList(probe);
        var hour = GameManager.Config.time.secondsPerGameHour;
        var start = (int)(Now.Time / hour);
        // Runs until three hour boundaries past the start, plus four steps of slack. For example,
        // a start of hour 5 runs past hour 8, so the ticks at 6, 7 and 8 are counted and Last.Hour
        // is 8 modulo the hours per day. The run stops at 10000 frames.
        StartedGame.FramesUntil(() => Now.Time >= (start + 3) * hour + step * 4, 10000);
        group.RemoveSystemFromUpdateList(probe);
        Assert.Equal(3, probe.Ticks);
        Assert.Equal((start + 3) % (int)GameManager.Config.time.gameHoursPerDay, probe.Last.Hour);
        var world = Now.GetWorldTime();
        // The panel's day is one-based: world day 0 shows "Day 1,".
        Assert.Equal($"Day {(int)world.Day + 1},", panel.dayText.text);
        Assert.Equal($"{(int)world.Hour:D2}:{(int)world.Minute:D2}", panel.timeText.text);
    }

    [Fact]
    public void BlockedTimeControlLeavesTheSpeedAlone()
    {
        StartedGame.NewGame();
        var panel = Object.FindObjectOfType<TimePanel>();
        // Both presses are ignored while the flag is set; it is cleared before the asserts so the
        // shared game is not left blocked.
        GameManager.UIManager.BlockTimeControl = true;
        panel.OnPauseButton();
        panel.OnFastForwardButton();
        StartedGame.Frames(2);
        GameManager.UIManager.BlockTimeControl = false;
        Assert.False(Now.IsPaused);
        Assert.Equal(1, Now.CurrentGameSpeed);
    }
}
