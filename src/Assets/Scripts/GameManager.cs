/*
 * Bootstraps and holds the game's managers from one scene object that stays alive across scene
 * loads, and exposes them through static properties. Start (or the first use of Instance) runs
 * Initialize, which finds the scene managers and creates the plain ones. It then starts the
 * Bootstrap coroutine, which brings up the systems in a fixed order: config, platform wait, DLC,
 * localization, assets, the ECS database, quests, entities, saving, achievements and UI. The
 * platform callback and Bootstrap share flags: Bootstrap polls _isPlatformInitialized, and
 * IsInitialized reports _isGameInitialized. Later calls cover new-game setup, the house banner
 * dialog, and an autosave that holds back application quit until the save ends.
 */
using UnityEngine;
using System.Collections;
using Unity.Entities;
using System;
using PixelCrushers.DialogueSystem;

public class GameManager : MonoBehaviour
{

    public DatabaseConverter DatabasePrefab;

    /// <summary>
    /// The three presets ChangeConfiguration picks from by difficulty; normalConfig also serves
    /// Custom games, unknown difficulties, and Config before any choice has been made.
    /// </summary>
    public GameConfiguration normalConfig;
    public GameConfiguration easyConfig;
    public GameConfiguration veteranConfig;

    // -----------------------------
    #region Singletons
    // -----------------------------
    private static GameManager _instance;
    /// <summary>
    /// Resolves lazily: if this is read before Awake has run, it finds the scene object and runs
    /// Initialize on it. Initialize's _isInitialized guard then makes the later Start call return
    /// early.
    /// </summary>
    public static GameManager Instance
    {
        get
        {
            if (_instance == null)
            {                
                Debug.Log("GameManager.Instance");
                _instance = FindObjectOfType<GameManager>();
                _instance.Initialize();
            }

            return _instance;
        }
    }

    /// <summary>
    /// Unlike Instance, this never triggers the scene lookup or Initialize, so it is the way to
    /// probe during startup or teardown.
    /// </summary>
    public static bool HasInstance
    {
        get { return _instance != null; }
    }

    /// <summary>
    /// Turns true partway through Bootstrap, once entities, saving, achievements and the day cycle
    /// exist. Settings, audio, tutorial, info mode and the object selector may still be
    /// initializing at that point.
    /// </summary>
    public static bool IsInitialized
    {
        get { return _instance != null && _instance._isGameInitialized; }
    }

    /// <summary>
    /// Reset in Awake, and set true only when the non-customize house dialog closes;
    /// OnApplicationWantsToQuit uses it to decide whether quitting needs an autosave.
    /// </summary>
    public static bool IsGameRunning { get; set; }

    public static bool IsExiting { get; set; }

    /// <summary>
    /// Each static accessor from here on goes through Instance, so the first read of any of them
    /// can trigger the scene lookup and Initialize.
    /// </summary>
    public static Singletons Singletons
    {
        get { return Instance._singletons; }
    }

    /// <summary>
    /// Falls back to normalConfig while _config is unset; Bootstrap sets it early through
    /// ChangeConfiguration(Normal, "Default").
    /// </summary>
    public static GameConfiguration Config
    {
        get 
        {
            if (Instance._config != null)
            {
                return Instance._config;
            }            

            return Instance.normalConfig;
        }
    }

    public static GameDifficulty Difficulty 
    {
        get { return Instance._difficulty; }
    }

    public static UIManager UIManager
    {
        get { return Instance._uiManager; }
    }

    public static AssetManager AssetManager
    {
        get { return Instance._assetManager; }
    }

    public static QuestManager  QuestManager
    {
        get { return Instance._questManager; }
    }

    public static SaveManager SaveManager
    {
        get { return Instance._saveManager; }
    }

    public static DLCManager DLCManager
    {
        get { return Instance._dlcManager; }
    }

    public static RoomManager RoomManager
    {
        get { return Instance._roomManager; }
    }

    public static Research Research
    {
        get { return Instance._research; }
    }

    /// <summary>
    /// Stays null until CreateInitialEntities builds it; Initialize does not create it.
    /// </summary>
    public static Rivals Rivals
    {
        get { return Instance._rivals; }
    }

    public static Goals Goals
    {
        get { return Instance._goals; }
    }

    public static ExteriorWallManager ExteriorWallManager
    {
        get { return Instance._exteriorWallManager; }
    }

    public static HouseSceneManager HouseSceneManager
    {
        get { return Instance._sceneManager; }
    }

    public static ConstructionManager ConstructionManager
    {
        get { return Instance._constructionManager; }
    }

    public static WorkerAssignmentManager WorkerAssignmentManager
    {
        get { return Instance._workerAssignmentManager; }
    }

    public static GameSettings Settings
    {
        get { return Instance._settings; }
    }

    public static TutorialManager Tutorial
    {
        get { return Instance._tutorial; }
    }

    public static InfoModeManager InfoMode
    {
        get { return Instance._infoMode; }
    }

    public static InputManager Input
    {
        get { return Instance._inputManager; }
    }

    public static DayCycleManager DayCycle
    {
        get { return Instance._dayCycleManager; }
    }

    public static ObjectSelector ObjectSelector
    {
        get { return Instance._objectSelector; }
    }
     
    #endregion

    #region Fields

    /// <summary>
    /// Null or empty means the localized default name is shown; ShowHouseNameDialog stores null
    /// when the player keeps that default text.
    /// </summary>
    public string PlayerHouseName { get; set; }

    public string PlayerHouseSigil { get; set; }

    /// <summary>
    /// Stored as a hex string without the leading '#'; GetHouseColor adds the '#' before parsing.
    /// </summary>
    public string PlayerHouseColor { get; set; }

    private GameConfiguration _config;
    private GameDifficulty _difficulty;

    // Manager links
    private UIManager _uiManager;
    private AssetManager _assetManager;
    private RoomManager _roomManager;
    private ExteriorWallManager _exteriorWallManager;
    private HouseSceneManager _sceneManager;
    private QuestManager _questManager;
    private SaveManager _saveManager;
    private DLCManager _dlcManager;
    private Research _research;
    private Rivals _rivals;
    private Goals _goals;
    private ConstructionManager _constructionManager;
    private WorkerAssignmentManager _workerAssignmentManager;	

    // State
    private bool _isInitialized;
    /// <summary>
    /// Set only by OnPlatformInitialized; Bootstrap waits on the first flag and uses the second to
    /// decide between loading DLC and showing the platform error dialog.
    /// </summary>
    private bool _isPlatformInitialized;
    private bool _platformSuccess;    
    private bool _isGameInitialized;
    /// <summary>
    /// Set once the quit autosave has finished, so the Application.Quit issued afterwards is let
    /// through by OnApplicationWantsToQuit.
    /// </summary>
    private bool _quitAutosaveDone;

    private GameSettings _settings;
	private TutorialManager _tutorial;
	private InfoModeManager _infoMode;
    private InputManager _inputManager;
    private DayCycleManager _dayCycleManager;
    private ObjectSelector _objectSelector;

    private Singletons _singletons;
    #endregion

    #region Events

    /// <summary>
    /// Invoked as the last step of Bootstrap, after the loading UI has been hidden.
    /// </summary>
    public Action OnInitialized;
    public Action OnLocaleChanged;

    #endregion

    #region Plugin Interfaces

    public IPlatformManager Platform { get; set; }
    public AchievementManager Achievements { get; set; }

    #endregion

    #region Unity Methods
    // -----------------------------
    // Unity methods
    // -----------------------------
    void Awake()
    {

        Unity.Collections.NativeLeakDetection.Mode = Unity.Collections.NativeLeakDetectionMode.EnabledWithStackTrace;

        IsGameRunning = false;
        IsExiting = false;
        // The first GameManager to wake claims the singleton. If the Instance getter already
        // claimed this object, neither branch runs; any other copy destroys its whole GameObject.
        if (_instance == null)
        {
            _instance = this;
        }
        else if (_instance != this)
        {
            Debug.Log("Duplicate GameManager, destroying");
            Destroy(this.gameObject);
        }
    }

    void Start()
    {
        Initialize();
    }

    public void Initialize()
    {
        // Both Start and the Instance getter call this, so the guard keeps the managers and the
        // Bootstrap coroutine from being set up twice.
        if (_isInitialized)
        {
            return;
        }

        Debug.Log("GameManager.Initialize " + Application.targetFrameRate + " " + QualitySettings.vSyncCount);

        string version = "1.0.6 Release / " + "2024-09-13 11:16";

        UnityEngine.CrashReportHandler.CrashReportHandler.SetUserMetadata("pt_build", version);

        Debug.Log("Version: " + version);

        // Returns before _isInitialized is set, so a quit during the splash leaves the object
        // uninitialized and a later call would try again.
        if (SplashScreen.IsQuitting)
        {
            return;
        }

        _isInitialized = true;
        _isPlatformInitialized = false;


        QualitySettings.vSyncCount = 1;

        // This object is persistent across scenes
        DontDestroyOnLoad(this.gameObject);

        // Hooks the quit request so OnApplicationWantsToQuit can cancel it while startup runs or
        // an autosave is pending.
        Application.wantsToQuit += OnApplicationWantsToQuit;

        _singletons = new Singletons();

        // Most managers are looked up in the loaded scene. QuestManager and SaveManager must sit
        // on this same GameObject, and ExteriorWallManager on the RoomManager's object, because
        // they are fetched with GetComponent.
        _uiManager = FindObjectOfType<UIManager>();

        _roomManager = FindObjectOfType<RoomManager>();
        _exteriorWallManager = _roomManager.GetComponent<ExteriorWallManager>();
        _sceneManager = FindObjectOfType<HouseSceneManager>();
        _constructionManager = FindObjectOfType<ConstructionManager>();
        _workerAssignmentManager = FindObjectOfType<WorkerAssignmentManager>();
        _assetManager = new AssetManager();
        _questManager = GetComponent<QuestManager>();
        _saveManager = GetComponent<SaveManager>();
        _research = new Research();
        _goals = new Goals();
        _settings = FindObjectOfType<GameSettings>();
        _tutorial = FindObjectOfType<TutorialManager>();
		_infoMode = FindObjectOfType<InfoModeManager>();
        _inputManager = FindObjectOfType<InputManager>();
        _dayCycleManager = FindObjectOfType<DayCycleManager>();
        _objectSelector = FindObjectOfType<ObjectSelector>();

        // Subscribes before Bootstrap starts polling _isPlatformInitialized; the handler
        // unsubscribes itself after its first call.
        PlatformManager.OnInitialized += OnPlatformInitialized;
        StartCoroutine(Bootstrap());
    }
    #endregion

    #region Instance Methods

    public string GetHouseName()
    {
        if (!string.IsNullOrEmpty(PlayerHouseName))
        {
            return PlayerHouseName;
        }

        // Fallback when no custom name is stored, which ShowHouseNameDialog also causes when the
        // player keeps the default text.
        return Localize.GetTextRaw("House/Player/Name");
    }

    /// <summary>
    /// Returns null both when no sigil is stored and when the stored name matches no sprite in
    /// SigilSprite.
    /// </summary>
    public Sprite GetHouseSigil()
    {
        Sprite s = null;

        if (!string.IsNullOrEmpty(PlayerHouseSigil))
        {
            s = SigilSprite(PlayerHouseSigil);
        }

        return s;
    }

    /// <summary>
    /// Defaults to white when no color is stored; a stored value such as "FF0000" is prefixed to
    /// "#FF0000" before parsing.
    /// </summary>
    public Color GetHouseColor()
    {
        Color c = Color.white;

        if (!string.IsNullOrEmpty(PlayerHouseColor))
        {
            ColorUtility.TryParseHtmlString("#" + PlayerHouseColor, out c);
        }

        return c;
    }

    /// <summary>
    /// Searches the base sigil list first, then each DLC group in order, and returns the first
    /// sprite whose name matches, so a base sprite hides a DLC sprite with the same name. Returns
    /// null when nothing matches.
    /// </summary>
    public Sprite SigilSprite(string sigil) 
    {
        for (int i = 0; i < Config.sigils.sprites.Count; ++i)
        {
            if (Config.sigils.sprites[i].name == sigil)
            {
                return Config.sigils.sprites[i];
            }
        }

        for (int j = 0; j < Config.sigils.dlcSprites.Count; ++j)
        {
            for (int i = 0; i < Config.sigils.dlcSprites[j].sprites.Count; ++i)
            {
                if (Config.sigils.dlcSprites[j].sprites[i].name == sigil)
                {
                    return Config.sigils.dlcSprites[j].sprites[i];
                }
            }
        }

        return null;
    }

    /// <summary>
    /// GameState lives as a single-instance ECS component reached through Singletons; callers
    /// change it as a copy and write it back with SetGameState.
    /// </summary>
    public GameState GetGameState()
    {
        return _singletons.Get<GameState>();
    }

    public Entity GetGameStateEntity()
    {
        return _singletons.GetEntity<GameState>();
    }

    public void SetGameState(GameState state)
    {
        _singletons.Set(state);
    }

    /// <summary>
    /// The preset difficulties reset the chosen asset's scenario and refill it from that preset for
    /// sceneId. Custom keeps the normal asset but takes the supplied scenario, or a default
    /// scenario when none is given. The asset's scenario is overwritten in place, and
    /// _config.Initialize runs after every branch.
    /// </summary>
    public void ChangeConfiguration(GameDifficulty difficulty, string sceneId, ScenarioConfig? scenarioConfig = null)
    {
        Debug.Log(string.Format("Change config: {0}", difficulty));
        _difficulty = difficulty;
        switch(difficulty)
        {
            case GameDifficulty.Easy:
                _config = easyConfig;
                _config.scenario = default;
                _config.scenario.CopyFromConfig(easyConfig, sceneId);
                break;
            case GameDifficulty.Normal:
                _config = normalConfig;
                _config.scenario = default;
                _config.scenario.CopyFromConfig(normalConfig, sceneId);
                break;
            case GameDifficulty.Veteran:
                _config = veteranConfig;
                _config.scenario = default;
                _config.scenario.CopyFromConfig(veteranConfig, sceneId);
                break;
            case GameDifficulty.Custom:
                _config = normalConfig;
                _config.scenario = scenarioConfig.GetValueOrDefault();
                break;
            default:
                _config = normalConfig;
                _config.scenario = default;
                _config.scenario.CopyFromConfig(normalConfig, sceneId);
                break;
        }
        _config.Initialize();
    }

    IEnumerator Bootstrap()
    {
        // Block events until game is initialized
        UIManager.ShowModalDimmer(true, false);
        UIManager.ShowLoadingSpinner(true);

        _inputManager.Initialize();

        // The ECS systems are created before any World or EntityManager use further down.
        WorldBootstrap.CreateSystems();

        System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
        stopwatch.Start();

        ChangeConfiguration(GameDifficulty.Normal, "Default");

        Debug.Log("Config: " + (stopwatch.ElapsedMilliseconds / 1000.0f));
        stopwatch.Reset();
        stopwatch.Start();

        
        // Polls once a frame with no timeout until the platform callback fires.
        while (!_isPlatformInitialized)
        {
            yield return null;
        }

        Debug.Log("Platform: " + (stopwatch.ElapsedMilliseconds / 1000.0f));
        stopwatch.Reset();
        stopwatch.Start();

        // DLC is set up only when the platform succeeded; otherwise _dlcManager stays null.
        if (_platformSuccess)
        {
            _dlcManager = DLCManager.GetManager();
            _dlcManager.Initialize();
            yield return _dlcManager.LoadCatalogs();
        }

        yield return Localize.Initialize();

        Debug.Log("Localize: " + (stopwatch.ElapsedMilliseconds/1000.0f));
        stopwatch.Reset();
        stopwatch.Start();

        yield return _assetManager.Initialize();

        Debug.Log("AssetManager: " + (stopwatch.ElapsedMilliseconds / 1000.0f));
        stopwatch.Reset();
        stopwatch.Start();

        // DataTable database
        var gameEntityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        // Waits each frame for an entity carrying Database.Initialized before running
        // PostAssetInit. The query is disposed once the database is ready.
        var dbQuery = gameEntityManager.CreateEntityQuery(ComponentType.ReadWrite<Database.Initialized>());
        while (dbQuery.CalculateEntityCount() == 0) yield return null;
        var dbSys = World.DefaultGameObjectInjectionWorld.GetExistingSystem<Database.DatabaseSystem>();
        dbSys.PostAssetInit();
        dbQuery.Dispose();

        Debug.Log("Database: " + (stopwatch.ElapsedMilliseconds / 1000.0f));
        stopwatch.Reset();
        stopwatch.Start();
                
        yield return _questManager.Initialize();
        Debug.Log("QuestManager: " + (stopwatch.ElapsedMilliseconds / 1000.0f));
        stopwatch.Reset();
        stopwatch.Start();
        
        // Runs after quests are ready; the game entities it creates are what SaveManager,
        // achievements and the day cycle below start with.
        yield return StartEntities();
        Debug.Log("StartEntities: " + (stopwatch.ElapsedMilliseconds / 1000.0f));
        stopwatch.Reset();
        stopwatch.Start();

        _saveManager.Initialize();
        // Platform is assigned from outside this class and must be set before this point.
        Achievements = Platform.CreateAchievementManager(Instance.gameObject);
        Achievements.Initialize();
        _dayCycleManager.Initialize();
        
        Debug.Log("GameManager initialized");

        // Start game
        _isGameInitialized = true;

        _settings.Initialize();

        yield return AudioManager.Initialize();

        if (_tutorial != null && _tutorial.tutorialEnabled)
            _tutorial.Initialize();

		_infoMode.Initialize();
        _settings.Load();

        _objectSelector.Initialize();

        UIManager.loadingOverlayCanvas.gameObject.SetActive(false);

        UIManager.ShowLoadingSpinner(false);

        // On platform failure the dimmer stays up, and confirming the error dialog quits the
        // application.
        if (!_platformSuccess)
        {
            UIManager.ShowConfirmDialog(null, Platform.GetInitErrorMessage(), Localize.GetText("UI/Ok"), null, (result) =>
            {
                Application.Quit();
            }, false);
        }
        else
        {
            UIManager.ShowModalDimmer(false);
        }

        OnInitialized?.Invoke();

    }

    /// <summary>
    /// Spreads creation over two frames: the global singletons first, then, a frame later, the
    /// GameInitialized marker, the house, and a ClientGroupsUpdated event.
    /// </summary>
    public IEnumerator StartEntities()
    {
        CreateInitialEntities();
        yield return null;
        
        var gameEntityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        gameEntityManager.CreateEntity(ComponentType.ReadWrite<GameInitialized>());
        House.CreateHouse();

        GameEvent.Create<ClientGroupsUpdated>(new ClientGroupsUpdated(), false);
    }

    /// <summary>
    /// Creates one entity for each global singleton: game state, time, inventory, ledger, research,
    /// artifacts, work orders, notifications, banners and work phases. _rivals is created first
    /// because EnsureEntities initializes it and AddRivals fills it.
    /// </summary>
    public void CreateInitialEntities()
    {
        // Entity manager
        var gameEntityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        _rivals = new Rivals();

        Entity entityGameState = gameEntityManager.CreateEntity();
        GameState.Initialize(entityGameState);

        Entity entityGameTime = gameEntityManager.CreateEntity();
        GameTime.Initialize(entityGameTime);

        Entity inventoryEntity = gameEntityManager.CreateEntity(typeof(Inventory.InventoryManager));
        gameEntityManager.AddComponentData(inventoryEntity, new DebugName { Value = "Inventory Manager" });

        Entity ledgerEntity = gameEntityManager.CreateEntity();
        Ledger.Initialize(ledgerEntity);

        Entity researchEntity = gameEntityManager.CreateEntity();
        Research.Initialize(researchEntity);

        Entity entityGameArtifacts = gameEntityManager.CreateEntity();
        Artifacts.Initialize(entityGameArtifacts);

        Goals.Initialize();

        var workOrderListEntity = gameEntityManager.CreateEntity(typeof(WorkOrderList));
        gameEntityManager.AddBuffer<WorkOrderEntry>(workOrderListEntity);
        gameEntityManager.AddComponentData(workOrderListEntity, new DebugName { Value = "Work Orders" });

        var notificationEntity = gameEntityManager.CreateEntity(typeof(NotificationList));
        gameEntityManager.AddBuffer<Notification>(notificationEntity);
        gameEntityManager.AddComponentData(notificationEntity, new DebugName { Value = "Notifications" });

        Entity bannersEntity = gameEntityManager.CreateEntity();
        gameEntityManager.AddComponentData(bannersEntity, new DebugName { Value = "NoticeBanners" });
        gameEntityManager.AddBuffer<PendingNoticeBanner>(bannersEntity);

        var workPhasesEntity = gameEntityManager.CreateEntity(typeof(WorkPhaseContainer));
        gameEntityManager.AddComponentData(workPhasesEntity, new DebugName { Value = "Work Phases" });
        gameEntityManager.AddBuffer<WorkPhaseStatus>(workPhasesEntity);

        EnsureEntities();
        AddRivals();
    }

    /*
        Some buffers and singletons were added after the game release. Automatically add missing components to entities without bumping version and breaking save compatibility
        Note that this only ensures buffers exist, it doesn't clear out values in case they are already populated. 
    */
    public void EnsureEntities()
    {
        // Runs both for fresh games through CreateInitialEntities and wherever the save path calls
        // it, so every step here must cope with entities that already exist.
        GlobalStats.Initialize();

        _rivals.Initialize();

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        // Each entity with Equipment.Machine gets a SchematicLink buffer; the temporary array is
        // used only inside this method.
        EntityQuery machineQuery = entityManager.CreateEntityQuery(ComponentType.ReadWrite<Equipment.Machine>());
        var machineEntities = machineQuery.ToEntityArray(Unity.Collections.Allocator.Temp);
        foreach (Entity e in machineEntities)
        {
            entityManager.AddBuffer<SchematicLink>(e);
        }
        machineQuery.Dispose();

        // Both arrays come from the same query, so index i in each refers to the same NPC. NPCs
        // without Stamina get one seeded from their NPC.State values, so an older save keeps its
        // current and maximum stamina.
        EntityQuery npcQuery = entityManager.CreateEntityQuery(ComponentType.ReadWrite<NPC.State>());
        var npcEntities = npcQuery.ToEntityArray(Unity.Collections.Allocator.Temp);
        var npcStates = npcQuery.ToComponentDataArray<NPC.State>(Unity.Collections.Allocator.Temp);
        for (int i = 0; i < npcEntities.Length; ++i)
        {
            Entity e = npcEntities[i];           
            if (!entityManager.HasComponent<Stats.NPCStatModifier>(e))
            {
                entityManager.AddBuffer<Stats.NPCStatModifier>(e);
            }
            
            if (!entityManager.HasComponent<NPC.Stamina>(e))
            {                
                entityManager.AddComponentData(e, new NPC.Stamina 
                { 
                    CurrentStamina = npcStates[i].Stamina,
                    MaxStamina = npcStates[i].MaxStamina,
                    UnmodifiedMaxStamina = npcStates[i].UnmodifiedMaxStamina
                });
            }
        }
        npcQuery.Dispose();
        // Each of these singletons is created only when Singletons finds no entity for it, so
        // existing saved data is left untouched.
        if (Singletons.GetEntity<ProductModifiers>() == Entity.Null)
        {
            ProductModifiers.Initialize(entityManager.CreateEntity());
        }
        if (Singletons.GetEntity<VIPEventList>() == Entity.Null)
        {
            Entity vipEventEntity = entityManager.CreateEntity(typeof(VIPEventList));
            entityManager.AddComponentData(vipEventEntity, new DebugName { Value = "VIP Events" });
            entityManager.AddBuffer<VIPEvent>(vipEventEntity);
        }
        if (Singletons.GetEntity<StorageTargets>() == Entity.Null)
        {
            Entity storageTargetsEntity = entityManager.CreateEntity(typeof(StorageTargets));
            entityManager.AddComponentData(storageTargetsEntity, new DebugName { Value = "Storage Targets" });
            entityManager.AddBuffer<StorageTarget>(storageTargetsEntity);
        }
        if (Singletons.GetEntity<AnimalState>() == Entity.Null)
        {
            Entity animalStateEntity = entityManager.CreateEntity(typeof(AnimalState));
            entityManager.AddComponentData(animalStateEntity, new DebugName { Value = "Animal State" });
        }
    }

    /// <summary>
    /// Clears the asset id maps and resets achievements, the alchemy view and the camera before
    /// NewGameSequence runs as a coroutine.
    /// </summary>
    public void StartNewGame()
    {
        AssetManager.PrefabInstanceIds.Clear();
        AssetManager.RoomTypeIds.Clear();
        Achievements.NewGameReset();
        UIManager.alchemyView.Reset();
        GameManager.UIManager.SetCameraPosition(new Vector3(0.0f, 0.0f, -10.0f), 0.5f);
        StartCoroutine(NewGameSequence());
    }

    /// <summary>
    /// Runs one non-empty script per frame; empty entries are skipped but still take a frame. For
    /// example, three entries mean four yields before CustomerKeyPotions.UpdatePotionUnlocks runs.
    /// </summary>
    public IEnumerator RunStartupScripts(string[] scripts)
    {
        foreach (string script in scripts)
        {
            if (!string.IsNullOrEmpty(script))
            {
                Lua.Run("Run(\"" + script + "\")");
            }
            yield return null;
        }
        yield return null;
        CustomerKeyPotions.UpdatePotionUnlocks();
    }

    IEnumerator NewGameSequence()
    {
        NotificationSystem notificationSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NotificationSystem>();
        // Notifications stay suppressed through the starting setup and the house dialog, then are
        // re-enabled once the dialog closes.
        notificationSystem.DisableNewNotifications = true;

        Rivals.RunStartScripts();
        PotionDemand.Initialize();
        GameManager.UIManager.alchemyView.productView.bottleEditor.Clear();

        GameState gameState = GetGameState();

        // Custom scenarios take their starting money from the scenario and expose its ingredient
        // set, bonus and allowed events as Lua variables for dialogue scripts; other difficulties
        // use the economy preset's starting credits.
        if (Difficulty == GameDifficulty.Custom)
        {
            SetStartingCredits(Config.scenario.startingMoney, ref gameState);

            DialogueLua.SetVariable("Scenario_StartingIngredientSet", Config.scenario.startingIngredientSet);
            DialogueLua.SetVariable("Scenario_StartingBonus", Config.scenario.startingBonus);
            DialogueLua.SetVariable("Scenario_AllowedEvents", Config.scenario.allowedEvents);
        }
        else
        {
            SetStartingCredits(Config.economy.startingCredits, ref gameState);
        }        
        SetGameState(gameState);

        yield return ShowHouseNameDialog();
        notificationSystem.DisableNewNotifications = false;        
        
        if (_tutorial.tutorialEnabled)
            Tutorial.ToggleTutorial(true, "TM_01");
    }

    /// <summary>
    /// A negative amount starts the player at zero credits plus loans. For example, -25000 with a
    /// loanAmount of 10000 gives 25000 / 10000 = 2 loans, because integer division truncates.
    /// </summary>
    private void SetStartingCredits(int startingMoney, ref GameState gameState)
    {
        if (startingMoney < 0)
        {
            gameState.Credits = 0;
            int numLoans = -startingMoney / Config.economy.bankLoans.loanAmount;
            for (int i = 0; i < numLoans; ++i)
            {
                GameManager.UIManager.bankModule.LoanTaken(GameManager.UIManager.bankModule.AvailableLoan());
            }
        }
        else
        {
            gameState.Credits = startingMoney;
        }
    }

    /// <summary>
    /// Pauses time if it is running, then saves and overrides the camera, time-control, save and
    /// info-mode blocks. It loads the banner dialog synchronously through Addressables and polls
    /// IsDone each frame. After the dialog closes, every saved state is restored.
    /// </summary>
    public IEnumerator ShowHouseNameDialog(bool customize = false)
    {
        GameTimeSystem timeSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
        bool wasPaused = timeSystem.IsPaused;
        if (!timeSystem.IsPaused)
        {
            timeSystem.PauseGame(true);
        }

        UIManager.ShowModalDimmer(true);
        bool blockCamera = UIManager.BlockCameraControls;
        bool blockTime = UIManager.BlockTimeControl;
        bool enableSave = SaveManager.EnableSaveLoad;
        UIManager.BlockCameraControls = true;
        UIManager.BlockTimeControl = true;        
        SaveManager.EnableSaveLoad = false;
		InfoMode.BlockInfoMode(true);

        var textInputDialog = UnityEngine.AddressableAssets.Addressables.InstantiateAsync("UI/HouseBannerDialog").WaitForCompletion().GetComponent<HouseBannerPanel>();
        textInputDialog.Initialize(customize);
        textInputDialog.transform.SetParent(UIManager.modalDialogCanvas, false);
        
        while (!textInputDialog.IsDone)
            yield return null;

        if (!textInputDialog.IsCanceled)
        {
            // Keeping the localized default as null lets GetHouseName follow later locale changes.
            if (textInputDialog.Name == Localize.GetTextRaw("House/Player/Name"))
            {
                GameManager.Instance.PlayerHouseName = null;
            }
            else
            {
                GameManager.Instance.PlayerHouseName = textInputDialog.Name;
            }
            GameManager.Instance.PlayerHouseSigil = textInputDialog.Sigil;
            GameManager.Instance.PlayerHouseColor = textInputDialog.Color;
            UIManager.ledgerPanel.ChangeLedgerButton();
        }

        // Released through Addressables because the dialog was instantiated through it.
        UnityEngine.AddressableAssets.Addressables.ReleaseInstance(textInputDialog.gameObject);
        UIManager.ShowModalDimmer(false);
        UIManager.BlockCameraControls = blockCamera;
        UIManager.BlockTimeControl = blockTime;        
        SaveManager.EnableSaveLoad = enableSave;
		InfoMode.BlockInfoMode(false);

        if (!wasPaused)
        {
            timeSystem.PauseGame(false);
        }

        // A new game (customize false) turns saving on and marks the game running no matter what
        // was saved before, and restarts the autosave timer.
        if (!customize)
        {
            SaveManager.LastSaveTime = Time.time;
            SaveManager.EnableSaveLoad = true;
            GameManager.IsGameRunning = true;
        }
    }

    public void CustomizeHouse()
    {
        StartCoroutine(ShowHouseNameDialog(true));
    }

    /// <summary>
    /// Each rival asset is registered as a player and rival, and phase indices start at 1. For
    /// example, two assets give AdvancePhase(1, 0) and AdvancePhase(2, 0).
    /// </summary>
    void AddRivals()
    {
        if (Config.ai.Rivals != null)
        {
            int index = 1;
            foreach (PlayerInfoAsset info in Config.ai.Rivals)
            {
                PlayerInfo.AddPlayer(info.actorName, info.shortActorName, info.houseNameKey, info.potionNameGroup, info.marketSegments, info.AIUpdateFunc);
                Rivals.AddRival();
                Rivals.AdvancePhase(index, 0);
                index++;
                
            }
        }
    }

    private void OnPlatformInitialized(bool success)
    {
        // Unsubscribes so only the first platform result is recorded.
        PlatformManager.OnInitialized -= OnPlatformInitialized;
        _platformSuccess = success;
        _isPlatformInitialized = true;
    }

    /// <summary>
    /// Returning false cancels the quit. The quit is allowed on the splash scene, before a game is
    /// running, or after the autosave has finished. Otherwise an autosave starts, and
    /// WaitForAutosaveAndExit quits again once _quitAutosaveDone is set, which this check then lets
    /// through.
    /// </summary>
    public bool OnApplicationWantsToQuit()
    {
        Debug.Log($"ApplicationWantsToQuit {SplashScreen.IsLoading} {IsGameRunning} {_quitAutosaveDone}");

        // Prevent closing during the startup sequence
        if (SplashScreen.IsLoading)
            return false;

        IsExiting = true;

        // Only run auto save and block if house scene was initialized
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "SplashScreen" || !IsGameRunning || _quitAutosaveDone)
        {
            return true;
        }

        AutosaveAndExit();
        return false;
    }

    public void OnApplicationQuit()
    {
        Debug.Log("OnApplicationQuit");
        // Runs after any quit request has been allowed, and shuts down the sound engine and
        // localization.
        AkSoundEngineController.Instance.Terminate();
        Localize.Shutdown();
    }

    /// <summary>
    /// Sets IsExiting for callers that reach this without going through OnApplicationWantsToQuit.
    /// </summary>
    public void AutosaveAndExit()
    {
        IsExiting = true;
        UnityEngine.Profiling.Profiler.BeginSample("AutosaveAndExit");
        SaveManager.UpdateDefaultAutosave();
        UnityEngine.Profiling.Profiler.EndSample();
        StartCoroutine(WaitForAutosaveAndExit());
    }

    public IEnumerator WaitForAutosaveAndExit()
    {
        Debug.Log("Wait for autosave");
        // First frame to let the save accumulation start
        yield return null;

        while (SaveManager.IsSaveInProgress())
        {
            yield return null;
        }

        Debug.Log("Quit");
        _quitAutosaveDone = true;
        
        Application.Quit();
    }

    public void Shutdown()
    {
        // Shuts down the entity prefabs, then UI, input and saving, in that order.
        EntityPrefabManager.Shutdown();
        UIManager.Shutdown();
        Input.Shutdown();
        SaveManager.Shutdown();
    }

    #endregion
}
