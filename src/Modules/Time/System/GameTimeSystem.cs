using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Properties;

[UpdateInGroup(typeof(EarlySimulationGroup))]
[UpdateBefore(typeof(SimulationEventSystem))]
public class GameTimeSystem : SystemBase
{
    private EntityQuery _timeQuery;
    private EntityQuery _changeSpeedQuery;
    private EntityQuery _eventAudioQuery;

    private int _currentHour;

    public bool IsPaused;
    public bool WasPaused;
    public float CurrentTime;
    public GameTime.TimeOfDay TimeOfDay;

    public void PauseGame(bool isPaused, int newGameSpeed = 0)
    {
        if (!GameManager.IsGameRunning && !isPaused)
            return;

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var gameTime = _timeQuery.GetSingleton<GameTime>();

        // Store state before shifting to the main menu
        WasPaused = gameTime.IsPaused;

        // If current play state is different
        if (isPaused != gameTime.IsPaused)
            GameEvent.Create(new ChangeGameSpeed
            {
                NewGameSpeed = newGameSpeed == 0 ? gameTime.CurrentGameSpeed : newGameSpeed,
                IsPaused = isPaused
            }, false);
    }

    /// <summary>
    ///     Basically unpause the game, but only if the game was already unpaused prior
    /// </summary>
    public void Resume(int newGameSpeed = 0)
    {
        // If the game has not started or the construction was still running, return
        if (!GameManager.IsGameRunning || GameManager.ConstructionManager.IsActive)
            return;

        // If the event dialogue was minimized and return
        var dialogueUi = DialogueManager.DialogueUI as EventDialogueUI;
        if (dialogueUi.WasMinimized || DialogueManager.IsConversationActive)
            return;
        
        if (!WasPaused)
            PauseGame(false, newGameSpeed);
    }

    public void ResetTime()
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var gameTime = _timeQuery.GetSingleton<GameTime>();

        gameTime.Time = 0;
        TimeOfDay = GameTime.TimeOfDay.None;

        _timeQuery.SetSingleton(gameTime);
    }

    protected override void OnCreate()
    {
        _timeQuery = GetEntityQuery(typeof(GameTime));
        _changeSpeedQuery = GetEntityQuery(typeof(ChangeGameSpeed));
        _eventAudioQuery = GetEntityQuery(typeof(ActiveRandomEvent.OverrideAudioState));

        RequireSingletonForUpdate<GameInitialized>();
        
        // Add load hook
        GameManager.Instance.OnInitialized += AddLoadHook;
    }


    // Hacky but this anything that calls updates marks this system to be ran before entities scene
    // awake. This allows us to hook into a post world load callback, which triggers after entities
    // starts
    private void AddLoadHook()
    {
        GameManager.Instance.OnInitialized -= AddLoadHook;
        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
    }

    private void OnAfterLoad(EntityManager manager)
    {
        // Handle partial loads
        if (GameManager.SaveManager.PartialLoad)
            return;

        var gameTime = GetSingleton<GameTime>();
        _currentHour = (int)math.floor(gameTime.Time / GameManager.Config.time.secondsPerGameHour);

        if (!_eventAudioQuery.IsEmpty)
        {
            var eventStates = _eventAudioQuery.ToComponentDataArray<ActiveRandomEvent.OverrideAudioState>(Allocator.Temp);
            var eventState = eventStates[0];
            AudioManager.SetSubMusicState(eventState.OnLoadState.ToString());
            return;
        }
        
        // Send the current time of day to the audio manager
        AudioManager.SetTimeOfDay(GameTime.GetTimeOfDay(gameTime.GetWorldTime()), true, false);
    }

    protected override void OnUpdate()
    {
        var gameTime = GetSingleton<GameTime>();
        var isUserInput = false;

        Entities
            .WithoutBurst()
            .ForEach((in ChangeGameSpeed change) =>
            {
                if (!change.IsPaused)
                {
                    gameTime.CurrentGameSpeed = change.NewGameSpeed;
                    gameTime.IsPaused = change.IsPaused;
                    gameTime.WasSpeedChanged = true;
                }
                else
                {
                    gameTime.CurrentGameSpeed = change.NewGameSpeed;
                    gameTime.IsPaused = change.IsPaused;
                    gameTime.WasSpeedChanged = true;
                }

                AudioManager.SetGameSpeed(gameTime.IsPaused ? 0 : gameTime.CurrentGameSpeed);

                if (change.IsUserInput)
                    isUserInput = true;
            }).Run();

        if (isUserInput)
            gameTime.IsUserInput = true;

        // Advance the clock by the frame's step while the game runs (SimulationGroup runs this once a step, speed steps a frame)
        gameTime.DeltaTime = gameTime.IsPaused ? 0f : UnityEngine.Time.deltaTime;
        gameTime.Time += gameTime.DeltaTime;
        IsPaused = gameTime.IsPaused;
        CurrentTime = gameTime.Time;

        // One HourTickEvent a game hour
        var hour = (int)math.floor(gameTime.Time / GameManager.Config.time.secondsPerGameHour);
        if (hour != _currentHour)
        {
            var ranInto = hour > _currentHour; // the clock ran into this hour (a new game starts its count afresh)
            _currentHour = hour;
            var worldTime = gameTime.GetWorldTime();
            GameEvent.Create(new HourTickEvent { Time = worldTime });
            TimeOfDay = GameTime.GetTimeOfDay(worldTime);
            AudioManager.SetTimeOfDay(TimeOfDay, false);
            if (ranInto && worldTime.Hour == 0) // a new day, as the systems that wait for the tick read it
            {
                World.GetExistingSystem<UpdateGameTimeUISystem>().timePanel?.PlayNewDayAnimation();
                GameManager.Goals.NewDayGoalReset();
                Lua.Run("ShowDailyReport()");
            }
        }

        // Update the time singleton
        SetSingleton(gameTime);
    }
}
