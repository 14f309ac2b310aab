using System.Globalization;
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;

public enum SpeedState : int {
    Paused = 0,
    Normal = 1,
    Speed1 = 2,
    Speed2 = 3,
    Speed3 = 4
}

public struct WorldTime {
    // Day of epoch
    public float Day;

    // Hours in day
    public float Hour;

    // Minutes in hour
    public float Minute;

    /// <summary>
    /// With 24 hours per day, 93,780 world seconds is 26 hours and 3 minutes, giving Day 1, Hour 2,
    /// Minute 3. Leftover seconds are dropped.
    /// </summary>
    public WorldTime(float worldSeconds) {
        // 3600 seconds in a real hour, use GetWorldTime to convert internal game time to world seconds
        int worldHours = (int)math.floor(worldSeconds / 3600);

        // Get minutes from seconds
        Minute = (int)math.floor((worldSeconds - worldHours * 60 * 60) / 60);

        // Get day and hour from hours
        int days = (int)math.floor(worldHours / (float)GameManager.Config.time.gameHoursPerDay);
        Hour = (int)(worldHours - days * GameManager.Config.time.gameHoursPerDay);
        Day = days;
    }

    public float ToWorldSeconds() {
        // Inverse of the constructor. Seconds below a minute are lost, so a round trip snaps down
        // to the minute.
        return Day * (GameManager.Config.time.gameHoursPerDay * 60 * 60) + (Hour * 3600) + (Minute * 60);
    }

    public float ToSeconds() { return Day * (GameManager.Config.time.gameHoursPerDay * GameManager.Config.time.secondsPerGameHour) + (Hour * GameManager.Config.time.secondsPerGameHour) + (Minute * (GameManager.Config.time.secondsPerGameHour / 3600) * 60); }
}

public struct GameTime : IComponentData {
    public enum TimeOfDay
    {
        None,
        Morning,
        Day,
        Evening,
        Night,
    }

    // The current amount of time the game has experienced
    public float Time;

    // The speeds the time panel sets (1, 2, 4, 8, 16); the top one runs eight steps a frame
    public static class GameSpeed
    {
        public const int Max = 16;
    }

    // How fast time is passing
    public int CurrentGameSpeed;

    // The amount of time that has passed since the last frame
    public float DeltaTime;

    // Is the simulation paused?
    public bool IsPaused;

    public WorldTime GetWorldTime() { return GetWorldTime(Time); }

    /// <summary>
    /// Game time at 00:00 of the current day.
    /// </summary>
    public float GetStartOfDay() {
        var time = this.GetWorldTime();
        time.Hour = 0;
        time.Minute = 0;
        return time.ToSeconds();
    }

    public bool WasSpeedChanged;

    // Was this frame's speed change asked for by the player?
    public bool IsUserInput;

    /// <summary>
    /// Night runs from 0:00 to 5:44 and Morning from 5:45 until dayStartHour. After
    /// eveningStartHour it stays Evening until the hour wraps. None is never returned.
    /// </summary>
    public static TimeOfDay GetTimeOfDay(WorldTime time) {
        var cfg = GameManager.Config.time;
        
        if (time.Hour < 5) {
            return TimeOfDay.Night;
        }
        
        if (time.Hour == 5) {
            if (time.Minute < 45) {
                return TimeOfDay.Night;
            }
            return TimeOfDay.Morning;
        }
        
        if (time.Hour < cfg.dayStartHour) {
            return TimeOfDay.Morning;
        }
        
        if (time.Hour < cfg.eveningStartHour) {
            return TimeOfDay.Day;
        }
        
        return TimeOfDay.Evening;
    }

    public static void Initialize(Entity clock) {
        // Starts at speed 1, unpaused, with Time at 0.
        var gameTime = new GameTime { CurrentGameSpeed = 1 };
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        manager.AddComponentData(clock, gameTime);
        manager.AddComponentData(clock, new DebugName {
            Value = "Game Time"
        });
    }

    /// <summary>
    /// With secondsPerGameHour 60 and 24 hours per day, time 1530 is 25 hours and 30 minutes,
    /// giving Day 1, Hour 1, Minute 30.
    /// </summary>
    public static WorldTime GetWorldTime(float time) {
        WorldTime worldTime = new WorldTime();
        int worldHours = (int)math.floor(time / GameManager.Config.time.secondsPerGameHour);
        worldTime.Minute = (int)math.floor((time - worldHours * GameManager.Config.time.secondsPerGameHour) / (GameManager.Config.time.secondsPerGameHour / 60.0f));
        int days = (int)math.floor(worldHours / (float)GameManager.Config.time.gameHoursPerDay);
        worldTime.Hour = (int)(worldHours - days * GameManager.Config.time.gameHoursPerDay);
        worldTime.Day = days;
        return worldTime;
    }

    public static float WorldTimeToSeconds(WorldTime world) {
        return world.Day * GameManager.Config.time.gameHoursPerDay * GameManager.Config.time.secondsPerGameHour + (world.Hour * GameManager.Config.time.secondsPerGameHour) + (world.Minute * (GameManager.Config.time.secondsPerGameHour / 3600) * 60);
    }

    // Takes a value of world seconds and gets the game seconds aka game time
    public static float WorldSecondsToTime(float worldSeconds) {
        // With secondsPerGameHour 60, 3600 world seconds become 60 seconds of game time.
        return worldSeconds * (GameManager.Config.time.secondsPerGameHour / 3600.0f);
    }

    // Takes a value of game time and converts it to world seconds
    public static float GameTimeToWorldSeconds(float time) {
        return time / GameManager.Config.time.secondsPerGameHour * 3600;
    }

    public static string GetDayHourString(WorldTime time)
    {
        var dayStringPlural = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Localize.GetText("Plural/day/0"));
        // Day is zero-based internally and shown one-based: Day 0 at 7:05 is shown as day 1 with
        // "07:05".
        return string.Format("{0} {1}, {2:D2}:{3:D2}", dayStringPlural, (int)(time.Day + 1), (int)time.Hour, (int)time.Minute);
    }
}

[UpdateInGroup(typeof(InitializationSystemGroup))]
public partial class ClearGameTimeChanges : SystemBase {
    /// <summary>
    /// Runs in the initialization group, so flags set during the previous frame are cleared before
    /// this frame's systems read them. Needs exactly one GameTime, or GetSingleton throws.
    /// </summary>
    protected override void OnUpdate()
    {
        var gameTime = GetSingleton<GameTime>();
        gameTime.WasSpeedChanged = false;
        gameTime.IsUserInput = false;
        SetSingleton(gameTime);
    }
}
