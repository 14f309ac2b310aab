using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Entities;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Video;
using Spine.Unity;
using static Database;
using System;

/// <summary>
/// Scene component that also takes part in saving as an ISaveDataOwner; all tutorial state sits in
/// instance fields except the static active flag.
/// </summary>
public class TutorialManager : MonoBehaviour, ISaveDataOwner
{
    /// <summary>
    /// Master switch set from outside this class; when false, IsTutorialEnabled, ActivateModule and
    /// GetBarkGraphicState refuse whatever TutorialActive and TutorialsEnabled say.
    /// </summary>
    public bool tutorialEnabled;
    
    private static TutorialManager instance;

    /// <summary>
    /// Static backing field, so the flag is shared by every instance; set true when a module,
    /// dialogue or list starts and false by ResetTutorial or ToggleTutorial(false).
    /// </summary>
    static bool tutorialActive;

    private bool _isInitialized;

    /// <summary>
    /// Looks the component up on first use and caches it; when none exists it logs an error and
    /// returns null, so callers must allow for null.
    /// </summary>
    public static TutorialManager Instance
    {
        get
        {
            if (instance == null)
                instance = FindObjectOfType<TutorialManager>();
            if (instance == null)
                Debug.LogError("TutorialManager doesn't exist.");

            return instance;
        }
    }

    public static bool TutorialActive { get => tutorialActive; private set => tutorialActive = value; }

    /// <summary>
    /// The player's answer to the TM_01 dialogue, true on yes and false on no, and saved and loaded
    /// with the other progress; while false only forced activations start modules.
    /// </summary>
    public bool TutorialsEnabled { get; private set; } // TutorialsEnabled

    public GameObject dialoguePanel;
    public TextMeshProUGUI dialoguePanelText;
    public TextMeshProUGUI dialoguePanelYes;
    public TextMeshProUGUI dialoguePanelNo;
    /// <summary>
    /// Highlight and overlay graphics; shown, hidden, reset and refreshed at almost every bark
    /// change.
    /// </summary>
    [SerializeField]
    TutorialGraphicManager _graphicsManager;
    public TutorialGraphicManager Graphics => _graphicsManager;

    public TutorialPanel mainPanel;
    public TutorialPanel contextualPanel;
    /// <summary>
    /// Set by OnMinimizeButton; AnimationRoutine reads it so that a contextual bark first restores
    /// the main panel.
    /// </summary>
    private bool _isMinimized;

    /// <summary>
    /// Intro animation container; turned on for the configured delay before a non-contextual bark's
    /// panel appears, then off again.
    /// </summary>
    public RectTransform animationMainPanel;
    /// <summary>
    /// Each entry is moved to the incoming bark's position and offset before the intro animation
    /// plays.
    /// </summary>
    public List<RectTransform> animationSubPanels;

    public TutorialMinimizedPanel minimizedPanel;
    public GameObject tutorialList;
    /// <summary>
    /// Entries are turned on only once the BranchOut goal is Done; ToggleList refreshes them each
    /// time it runs.
    /// </summary>
    public List<GameObject> tutorialListGoalModules = new List<GameObject>();

    // Tutorial modules played
    private List<string> _isPlayedModules = new List<string>();

    // Tutorial barks played
    private List<string> _isPlayedBarks = new List<string>();

    /// <summary>
    /// Null means no module is running; ActivateModule will not start another while this is set,
    /// and most public queries return early when it is null.
    /// </summary>
    private TutorialModuleContainer _currentModule;
    public TutorialModuleContainer CurrentModule => _currentModule; // Current module
    /// <summary>
    /// The bark on screen; IsNextInCurrentModule matches it by reference against the module's bark
    /// list, so it must wrap the same object that GetBark returns from the config.
    /// </summary>
    private TutorialBarkContainer _currentBark;
    public TutorialBarkContainer CurrentBark => _currentBark; // Current bark

    // Tutorial modules finished
    private List<string> _isFinishedModules = new List<string>();

    private TutorialBarkContainer _contextualBark;
    public TutorialBarkContainer ContextualBark => _contextualBark; // Contextual bark

    /// <summary>
    /// True for the length of the intro animation; ActivateTutorial drops any bark requested in
    /// that window rather than queueing it.
    /// </summary>
    private bool _animationPlaying;
    private bool _animationCheckmark;
    private Coroutine _checkmarkRoutine;
    /// <summary>
    /// Only one AnimationRoutine runs at a time; ChangeBark stops the previous one before starting
    /// the next.
    /// </summary>
    private Coroutine _changeBarkRoutine;
    /// <summary>
    /// Handle for HideTimer, so a new bark or timer can stop a pending auto-hide.
    /// </summary>
    private Coroutine _timerRoutine;
    /// <summary>
    /// True while HideTimer waits; ActivateTutorial uses it to stop a running timer before showing
    /// the next bark.
    /// </summary>
    private bool _timerRunning;

    // Translation values
    public Dictionary<string, string> localizationValue;

    // Tutorial list modules
    List<TutorialStartModule> _tutorialStartModules = new List<TutorialStartModule>();

    /// <summary>
    /// Handle for TutorialActiveChecks so that StartActiveChecks never leaves two loops running.
    /// </summary>
    Coroutine _tutorialActiveChecks;
    /// <summary>
    /// Handle for TutorialInactiveChecks, restarted after every load.
    /// </summary>
    Coroutine _tutorialInactiveChecks;

    /// <summary>
    /// Storage component of the first customer-facing storage found in StartWithTutorial; the free
    /// potion crate goes into its inventory and TB_01.7 empties that inventory again.
    /// </summary>
    Storage.StorageUnit _storageUnit;

    /// <summary>
    /// Only the latest pause request runs; PauseGame stops any earlier PauseDelay still waiting.
    /// </summary>
    Coroutine _pauseDelay;
    /// <summary>
    /// Last pause state the tutorial applied; PauseState reports it only while a module and bark
    /// are current.
    /// </summary>
    public bool _pauseState;
    /// <summary>
    /// While true, a "no" answer to a TM_02 dialogue and the OK button in TM_02C return to TM_01
    /// through RestartMainSequence, and GoalDelay keeps waiting; ResetTutorial and
    /// RestartMainSequence clear it.
    /// </summary>
    public bool tm01Paused;

    /// <summary>
    /// First potion from the products panel at tutorial start; its department picks the customer
    /// group in SpawnCustomer and its price becomes that customer's credits.
    /// </summary>
    LedgerProductsData _customerPotion;
    /// <summary>
    /// The customer spawned for TM_01; CustomerActivated ignores events from every other entity,
    /// and ResetTutorial sets it back to Entity.Null.
    /// </summary>
    Entity _customerEntity;
    public string CustomerPotionTitle => _customerPotion.title;

    /// <summary>
    /// Bark ids that already spawned a customer, so showing the same bark again spawns no second
    /// one; cleared by ResetTutorial.
    /// </summary>
    List<string> _customerSpawned = new List<string>();

    public GoalAsset unlockedGoal;

    public VideoPlayer videoPlayer;

    public TutorialButton djinniusButton;

    /// <summary>
    /// Guarded by _isInitialized, so repeated calls register nothing twice.
    /// </summary>
    public void Initialize()
    {
        if (!_isInitialized)
        {
            // OnBeforeLoad wipes all tutorial state before save data is read, and OnAfterLoad
            // restarts the inactive-state polling once the world is loaded.
            GameManager.SaveManager.AddPreLoadCallback(OnBeforeLoad);
            GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
            GameManager.SaveManager.AddSaveDataOwner(this);
            GameManager.InfoMode.OnInfoModeActive += OnInfoModeActive;
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

            Graphics.Show();

            // Tutorial start modules list
            TutorialStartModule[] list = transform.GetComponentsInChildren<TutorialStartModule>();
            _tutorialStartModules.Clear();
            _tutorialStartModules.AddRange(list);
            _isInitialized = true;
            Debug.Log("TutorialManager initialized");
        }
    }

    // IsTutorialEnabled
    public bool IsTutorialEnabled(bool module = false, bool bark = false)
    {
        if (!TutorialActive)
            return false;
        if (!tutorialEnabled)
            return false;
        if (module == true && _currentModule == null)
            return false;
        if (bark == true && _currentBark == null)
            return false;
        return true;
    }

    /// <summary>
    /// Switching off hides the panels and graphics but keeps the current module and bark; switching
    /// on starts the TM_01 dialogue only when "TM_01" is passed, then restarts both polling loops,
    /// of which the active one ends at once if no module and bark are current.
    /// </summary>
    public void ToggleTutorial(bool value, string currentModule = "")
    {
        TutorialActive = value;
        if (value == false)
        {
            dialoguePanel.SetActive(false);
            mainPanel.Hide();
            minimizedPanel.Hide();

            // Reset graphics
            Graphics.ResetGraphics();
        }
        else
        {
            if (currentModule != "")
            {
                if (currentModule == "TM_01")
                    StartTutorial();
            }
            StartActiveChecks();
            StartInactiveChecks();
        }
    }

    /// <summary>
    /// Clears the running module, bark, customer and pause flag and stops the active-state loop;
    /// played, bark and finished lists survive unless resetProgress is true. The inactive-state
    /// loop keeps running, so automatic triggers are still watched afterwards.
    /// </summary>
    public void ResetTutorial(bool resetProgress = false)
    {
        TutorialActive = false;
        dialoguePanel.SetActive(false);
        mainPanel.Hide();
        contextualPanel.Hide();
        minimizedPanel.Hide();
        _currentModule = null;
        _currentBark = null;
        _contextualBark = null;
        _customerEntity = Entity.Null;
        _customerSpawned.Clear();
        tm01Paused = false;

        StopActiveChecks();

        // Reset graphics
        Graphics.ResetGraphics();

        // Gives back the buttons that starting a module or dialogue turned off.
        djinniusButton.ToggleButtons(true);

        if (resetProgress == true)
        {
            // Clear lists
            _isPlayedModules.Clear();
            _isPlayedBarks.Clear();
            _isFinishedModules.Clear();
        }
    }

    /// <summary>
    /// Runs the refresh even when closing, so each start module and goal entry is up to date before
    /// the list is shown or hidden.
    /// </summary>
    public void ToggleList(bool toggle)
    {
        for (int i = 0; i < _tutorialStartModules.Count; i++)
        {
            _tutorialStartModules[i].Setup();
        }
        for (int i = 0; i < tutorialListGoalModules.Count; i++)
        {
            tutorialListGoalModules[i].SetActive(BranchOutCompleted());
        }
        tutorialList.SetActive(toggle);
        AudioManager.PlayAudio(toggle ? "ui_menu_option_open" : "ui_menu_option_close");
    }

    /// <summary>
    /// An A module counts as finished when its B module is, and an F module when its C module is;
    /// e.g. "TM_03A" returns true if "TM_03B" is in the finished list, and "TM_02F" checks
    /// "TM_02C".
    /// </summary>
    public bool TutorialModuleFinished(string id)
    {
        if (_isFinishedModules.Contains(id))
            return true;
        if (id.Contains("A") && _isFinishedModules.Contains(id.Replace("A", "B")))
            return true;
        if (id.Contains("F") && _isFinishedModules.Contains(id.Replace("F", "C")))
            return true;
        return false;
    }

    public void StopCurrentTutorial()
    {
        ResetTutorial();
        ToggleList(false);
    }

    /// <summary>
    /// Stopping first keeps a single loop alive when this is called while one is already running.
    /// </summary>
    private void StartActiveChecks()
    {
        StopActiveChecks();
        _tutorialActiveChecks = StartCoroutine(TutorialActiveChecks());
    }

    private void StopActiveChecks()
    {
        if (_tutorialActiveChecks != null)
            StopCoroutine(_tutorialActiveChecks);
    }

    /// <summary>
    /// Polls every half second while a module and bark are current and ends by itself once either
    /// is cleared, which is why ActivateModule and ToggleTutorial restart it. Each pass looks only
    /// at the current module and bark and either advances the bark, highlights rooms or switches
    /// modules.
    /// </summary>
    IEnumerator TutorialActiveChecks()
    {
        while (IsTutorialEnabled(true, true))
        {
            // Holds the pass while the save manager reports loading, so the world queries below
            // don't run against a world being rebuilt.
            while (GameManager.SaveManager.IsLoading)
            {
                yield return null;
            }

            // In TM_01 at bark TB_01.12, as soon as any warehouse inventory holds a potion the
            // tutorial moves to TB_01.13; AlreadyPlayed stops this from firing again once that
            // bark was shown.
            if (_currentModule.module.id == "TM_01")
            {
                if (_currentBark.bark.id == "TB_01.12" && AlreadyPlayed("TB_01.13") == false)
                {
                    EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                    EntityQuery query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().warehouseInventoriesQuery;
                    NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.Temp);

                    foreach (Entity entity in entityArray)
                    {
                        var itemBuffer = entityManager.GetBuffer<InventoryUnit>(entity);

                        foreach(var item in itemBuffer)
                        {
                            if(item.ItemType == InventoryItemType.Potion)
                            {
                                ActivateTutorial("TB_01.13");
                                break;
                            }
                        }
                    }
                }
            } else
            {
                if (_currentModule.module.id == "TM_03A")
                {
                    if (_currentBark.bark.id == "TB_03A.1")
                    {
                        // The room scan runs only when the graphics manager answers true for this
                        // bark and key.
                        if (Graphics.AllowGraphicRect("TB_03A.1", "room") == true)
                        {
                            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

                            // Rooms
                            var rooms = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().Rooms;
                            foreach (var kv in rooms)
                            {
                                if (!kv.Value.IsStaircase)
                                {
                                    var room = kv.Value;
                                    // Rooms whose bounds reach below -1 are picked here, e.g. yMin
                                    // -3 qualifies and yMin 0 does not; TM_10A and TM_11A use the
                                    // opposite test.
                                    if (room.Bounds.yMin < -1)
                                    {
                                        var go = GetEntityGameobject(kv.Key);
                                        var contentsBuffer = entityManager.GetBuffer<RoomContentEntry>(kv.Key);
                                        // An empty contents buffer means nothing has been placed
                                        // in the room, so only empty rooms get a highlight in this
                                        // module.
                                        if (contentsBuffer.Length == 0)
                                        {
                                            Graphics.AddGraphicRect("TB_03A.1", "room", go.transform, false);
                                        }
                                    }
                                }
                            }
                        }
                    }
                } else if (_currentModule.module.id == "TM_04A")
                {
                    if (_currentBark.bark.id == "TB_04A.1")
                    {
                        if (Graphics.AllowGraphicRect("TB_04A.1", "room") == true)
                        {
                            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

                            // Rooms
                            var rooms = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().Rooms;
                            foreach (var kv in rooms)
                            {
                                if (!kv.Value.IsStaircase)
                                {
                                    var room = kv.Value;
                                    if (room.Bounds.yMin < -1)
                                    {
                                        var go = GetEntityGameobject(kv.Key);
                                        var contentsBuffer = entityManager.GetBuffer<RoomContentEntry>(kv.Key);
                                        Graphics.AddGraphicRect("TB_04A.1", "room", go.transform, false);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (_currentModule.module.id == "TM_05A")
                {
                    // Counts non-staircase rooms that are not underground; one such room is enough
                    // to switch to TM_05B, the same test CheckBuiltThings runs when something is
                    // built.
                    int stateCount = 0;
                    var rooms = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().Rooms;
                    foreach (var kv in rooms)
                    {
                        if (!kv.Value.IsStaircase)
                        {
                            var room = kv.Value;
                            if (!room.IsUnderground())
                            {
                                stateCount += 1;
                            }
                        }
                    }
                    if (stateCount > 0)
                    {
                        ForceActivateModule("TM_05B");
                    }
                }
                else if (_currentModule.module.id == "TM_10A")
                {
                    if (_currentBark.bark.id == "TB_10A.1")
                    {
                        if (Graphics.AllowGraphicRect("TB_10A.1", "room") == true)
                        {
                            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

                            // Rooms
                            var rooms = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().Rooms;
                            foreach (var kv in rooms)
                            {
                                if (!kv.Value.IsStaircase)
                                {
                                    var room = kv.Value;
                                    if (room.Bounds.yMin >= -1)
                                    {
                                        var go = GetEntityGameobject(kv.Key);
                                        var contentsBuffer = entityManager.GetBuffer<RoomContentEntry>(kv.Key);
                                        if (contentsBuffer.Length == 0)
                                        {
                                            Graphics.AddGraphicRect("TB_10A.1", "room", go.transform, false);
                                        }
                                    }
                                }
                            }
                        }
                    }
                } else if (_currentModule.module.id == "TM_11A")
                {
                    if (_currentBark.bark.id == "TB_11A.1")
                    {
                        if (Graphics.AllowGraphicRect("TB_11A.1", "room") == true)
                        {
                            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

                            // Rooms
                            var rooms = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().Rooms;
                            foreach (var kv in rooms)
                            {
                                if (!kv.Value.IsStaircase)
                                {
                                    var room = kv.Value;
                                    if (room.Bounds.yMin >= -1)
                                    {
                                        var go = GetEntityGameobject(kv.Key);
                                        var contentsBuffer = entityManager.GetBuffer<RoomContentEntry>(kv.Key);
                                        if (contentsBuffer.Length == 0)
                                        {
                                            Graphics.AddGraphicRect("TB_11A.1", "room", go.transform, false);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Half-second spacing between passes, so the queries above run at most twice a second.
            yield return new WaitForSeconds(0.5f);
        }
    }

    // ActivateModule
    public void ForceActivateModule(string id)
    {
        _currentModule = null;
        _currentBark = null;
        mainPanel.Hide();
        contextualPanel.Hide();
        Graphics.Hide();
        ActivateModule(id, true);
    }

    // ActivateModule
    public void ActivateModule(string id, bool force = false)
    {
        if (tutorialEnabled == false || (TutorialsEnabled == false && force == false) || TutorialStarting || ViewsExceptions(id) == true)
            return;
        // TM_02A is exempt from the finished-B rule; e.g. "TM_07A" is refused once "TM_07B" is
        // finished.
        if (id != "TM_02A")
        {
            if (id.Contains("A") && _isFinishedModules.Contains(id.Replace("A", "B")))
                return;
        }
        if (_currentModule != null)
            return;

        TutorialActive = true;
        if (id == "TM_00")
        {
            // Show module list
            ToggleList(true);
        }
        else if (id == "TM_02D" || id == "TM_02E" || id == "TM_04C" || id == "TM_07A" || id == "TM_08A" || id == "TM_09A" || id == "TM_12A" || id == "TM_13A" || id == "TM_14A")
        {
            // Each dialogue module is offered once it has been shown; restarting dialogRoutine
            // replaces a dialogue still waiting.
            if (_isPlayedModules.Contains(id))
                return;
            if (dialogRoutine != null)
                StopCoroutine(dialogRoutine);
            dialogRoutine = StartCoroutine(ShowDialog(id));
        }
        else if (id == "TM_15A")
        {
            if (_isPlayedModules.Contains(id))
                return;
            // TM_15A is offered only after the BranchOut goal is Done, and GoalDelay waits until
            // the screen is free.
            if (BranchOutCompleted() == false)
                return;
            StartCoroutine(GoalDelay());
        }
        else if (id == "CM_01" || id == "CM_02" || id == "CM_03")
        {
            // CM modules are marked played as they start and get no active polling, so each runs
            // once per saved progress.
            if (_isPlayedModules.Contains(id))
                return;
            // Get correct module
            _currentModule = new TutorialModuleContainer(GetModule(id));
            if (_currentModule != null)
            {
                Graphics.Show();
                // Takes the first bark of the module, so the configured module must have at least
                // one bark.
                ActivateTutorial(_currentModule.module.barks[0].id);

                djinniusButton.ToggleButtons(false);

                // Mark as played
                _isPlayedModules.Add(id);
            }
        }
        else
        {
            // Get correct module
            _currentModule = new TutorialModuleContainer(GetModule(id));
            if (_currentModule != null)
            {
                // Check active
                Graphics.Show();
                ActivateTutorial(_currentModule.module.barks[0].id);
                StartActiveChecks();

                djinniusButton.ToggleButtons(false);
            }
        }
    }

    /// <summary>
    /// Checks every frame until the list is closed, no module is running, no blocking view is open
    /// and TM_01 is not paused, then shows the TM_15A dialogue after one second.
    /// </summary>
    IEnumerator GoalDelay()
    {
        while (tutorialList.activeSelf || IsTutorialEnabled(true, true) || ViewsVisible() || tm01Paused)
        {
            yield return null;
        }

        if (dialogRoutine != null)
            StopCoroutine(dialogRoutine);
        dialogRoutine = StartCoroutine(ShowDialog("TM_15A", 1f));
    }

    Coroutine dialogRoutine;
    /// <summary>
    /// After the wait it checks again, installs the module and its first bark, fills the dialogue
    /// with localized text and marks the module played; the player's answer arrives through
    /// OnDialogue.
    /// </summary>
    IEnumerator ShowDialog(string id, float wait = 0)
    {
        yield return new WaitForSeconds(wait);
        if (tutorialList.activeSelf || IsTutorialEnabled(true, true))
        {
            // Only TM_15A queues itself again; the other dialogues are dropped without being
            // marked played, so ActivateModule can offer them later.
            if (id == "TM_15A" && BranchOutCompleted())
                StartCoroutine(GoalDelay());
            yield break;
        } else if (id.Contains("A") && _isFinishedModules.Contains(id.Replace("A", "B")))
        {
            yield break;
        }
        _currentModule = new TutorialModuleContainer(GetModule(id));
        // The dialogue becomes the current bark, so bark-based guards and the graphic state see it
        // while the dialogue is open.
        _currentBark = new TutorialBarkContainer(GetBark(_currentModule.module.barks[0].id));
        Graphics.Show();
        Graphics.UpdateGraphics();

        var textValue = Localize.GetText(_currentModule.module.barks[0].id);
        // The <EndingClause> token in the bark text is replaced by the localized
        // Tutorial/EndingClause string.
        textValue = textValue.Replace("<EndingClause>", Localize.GetText("Tutorial/EndingClause"));

        dialoguePanelText.SetText(textValue);
        dialoguePanelYes.SetText(Localize.GetText("UI/Yes"));
        dialoguePanelNo.SetText(Localize.GetText("UI/No"));
        dialoguePanel.SetActive(true);
        if (_currentBark.bark.pauseGame == true)
            PauseGame(true);

        djinniusButton.ToggleButtons(false);

        // Mark as played
        _isPlayedModules.Add(id);
    }

    // ActivateTutorial
    public void ActivateTutorial(string id)
    {
        if (IsTutorialEnabled(true) == false)
            return;
        if (_animationPlaying == true)
            return;
        if (_timerRunning == true)
            StopTimer();

        // An empty result means CheckExceptions has already forced another module in, so this call
        // stops here.
        id = CheckExceptions(id);
        if (id == "")
            return;

        if (IsFirstInModule(id) || IsNextInCurrentModule(id))
        {
            TutorialData.TutorialBark newBark = GetBark(id);
            _currentBark = new TutorialBarkContainer(newBark);
            // Bark history is not written to save data, and OnBeforeLoad clears it, so it resets
            // on every load.
            _isPlayedBarks.Add(id);
            // Check if last-in-module
            if (IsLastInCurrentModule(_currentBark.bark.id) && _isFinishedModules.Contains(_currentModule.module.id) == false && _currentModule.module.id != "TM_02A")
            {
                _isFinishedModules.Add(_currentModule.module.id);
            }
            ChangeBark(mainPanel, _currentModule.module, _currentBark.bark);
        }
    }

    /// <summary>
    /// For the first bark of several B modules it counts what the world holds and, if the needed
    /// object is missing, forces the matching A module and returns an empty id; e.g. TB_03B.1 with
    /// zero Cooker entities starts TM_03A. The forced module starts inside this call, before the
    /// empty id reaches ActivateTutorial.
    /// </summary>
    string CheckExceptions(string id)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        if (id == "TB_03B.1") // Cooker first bark
        {
            EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<Equipment.Cooker>());
            NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.TempJob);
            int size = entityArray.Length;
            // The count is read, then the array and query are disposed at once, since only the
            // size is needed.
            entityArray.Dispose();
            query.Dispose();

            if (size == 0)
            {
                ForceActivateModule("TM_03A");
                return ""; // Do now show bark
            }
        }

        if (id == "TB_04B.1") // Pallet first bark
        {
            EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<Storage.Pallet>());
            NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.TempJob);
            int size = entityArray.Length;
            entityArray.Dispose();
            query.Dispose();

            if (size == 0)
            {
                ForceActivateModule("TM_04A");
                return ""; // Do now show bark
            }
        }

        // Counts every non-staircase room, underground ones included, unlike the above-ground
        // count in the TM_05A checks.
        if (id == "TB_05B.1")
        {
            int stateCount = 0;

            var rooms = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().Rooms;
            foreach (var kv in rooms)
            {
                if (!kv.Value.IsStaircase)
                {
                    stateCount += 1;
                }
            }

            if (stateCount == 0)
            {
                ForceActivateModule("TM_05A");
                return ""; // Do now show bark
            }
        }

        // Workers are counted through the ledger's workers panel rather than an entity query.
        if (id == "TB_06B.1" && GameManager.UIManager.ledgerPanel.workersPanel.GetWorkers("").Count == 0)
        {
            ForceActivateModule("TM_06A");
            return ""; // Do now show bark
        }

        if (id == "TB_10B.1")
        {
            EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<LaboratoryKit>());
            NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.TempJob);
            int size = entityArray.Length;
            entityArray.Dispose();
            query.Dispose();

            if (size == 0)
            {
                ForceActivateModule("TM_10A");
                return ""; // Do now show bark
            }
        }

        if (id == "TB_11B.1")
        {
            EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<MarketingDesk>());
            NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.TempJob);
            int size = entityArray.Length;
            entityArray.Dispose();
            query.Dispose();

            if (size == 0)
            {
                ForceActivateModule("TM_11A");
                return ""; // Do now show bark
            }
        }

        return id;
    }

    /// <summary>
    /// Stopping the previous routine means a bark change during an earlier change replaces it
    /// instead of running beside it.
    /// </summary>
    void ChangeBark(TutorialPanel panel, TutorialData.TutorialModule module, TutorialData.TutorialBark bark)
    {
        if (_changeBarkRoutine != null)
            StopCoroutine(_changeBarkRoutine);
        _changeBarkRoutine = StartCoroutine(AnimationRoutine(panel, module, bark));
    }

    /// <summary>
    /// Non-contextual barks hide the panel, play the intro animation for the configured delay and
    /// then show the panel; contextual barks restore a minimized panel and show at once. Bark flags
    /// then apply in order: timer, pause, unpause, disabled Next button, extra rules, then a
    /// graphics refresh.
    /// </summary>
    IEnumerator AnimationRoutine(TutorialPanel panel, TutorialData.TutorialModule module, TutorialData.TutorialBark bark)
    {
        minimizedPanel.Hide();

        if (IsContextualBark(bark.id) == false)
        {
            // Set before the wait and cleared after the panel shows; ActivateTutorial refuses new
            // barks in between.
            _animationPlaying = true;
            panel.gameObject.SetActive(false);
            for (int i = 0; i < animationSubPanels.Count; i++)
            {
                animationSubPanels[i].SetPosition(bark.position, bark.positionOffset);
            }
            animationMainPanel.gameObject.SetActive(true);
            
            Graphics.PlayAnimation();

            yield return new WaitForSeconds(GameManager.Config.tutorial.tutorialData.animationDelay);
            animationMainPanel.gameObject.SetActive(false);

            AudioManager.PlayAudio("ui_tutorial_element_appears", gameObject);

            panel.Show(module, bark);

            _animationPlaying = false;
        }
        else
        {
            if (_isMinimized == true)
                OnMaximizeButton();
            panel.Show(module, bark);
        }
        // Starts the auto-hide for barks configured with a timer.
        if (bark.useTimer == true)
            StartTimer(bark.timerValue);

        if (bark.pauseGame == true)
            PauseGame(true);
        // The game resumes only when no alchemy view, research tree or construction mode is open.
        if (bark.unpauseGame == true)
        {
            if (ViewsVisible() == false)
                PauseGame(false);
        }
        // The Next button stays off until EnableNextButton is called with this bark's id.
        if (bark.disableNextButton == true)
            mainPanel.ToggleNextButton(false);

        // Per-bark side effects run after the panel is visible, so camera moves and spawns happen
        // with the text on screen.
        CheckExtraRules(bark.id);

        Graphics.Show();
        Graphics.UpdateGraphics();
    }

    /// <summary>
    /// Turns the Next button back on only while the given bark is still current, so a late call for
    /// an earlier bark does nothing.
    /// </summary>
    public void EnableNextButton(string id)
    {
        if (IsTutorialEnabled(true, true) == false)
            return;
        if (_currentBark.bark.id == id)
            mainPanel.ToggleNextButton(true);
    }

    // TutorialKey
    public void TutorialKey(string key)
    {
        if (IsTutorialEnabled() == false)
            return;
        ActivateTutorial(key);
    }

    // IsContextualBark
    public bool IsContextualBark(string id)
    {
        for (int i = 0; i < GameManager.Config.tutorial.tutorialData.contextualBarks.Count; i++)
        {
            if (id == GameManager.Config.tutorial.tutorialData.contextualBarks[i].id)
                return true;
        }
        return false;
    }

    // GetModule
    TutorialData.TutorialModule GetModule(string id)
    {
        for (int i = 0; i < GameManager.Config.tutorial.tutorialData.tutorialModules.Count; i++)
        {
            if (id == GameManager.Config.tutorial.tutorialData.tutorialModules[i].id)
                return GameManager.Config.tutorial.tutorialData.tutorialModules[i];

            for (int j = 0; j < GameManager.Config.tutorial.tutorialData.tutorialModules[i].barks.Count; j++)
            {
                if (id == GameManager.Config.tutorial.tutorialData.tutorialModules[i].barks[j].id)
                    return GameManager.Config.tutorial.tutorialData.tutorialModules[i];
            }
        }
        return null;
    }

    // GetBark
    private TutorialData.TutorialBark GetBark(string id)
    {
        for (int i = 0; i < GameManager.Config.tutorial.tutorialData.tutorialModules.Count; i++)
        {
            for (int j = 0; j < GameManager.Config.tutorial.tutorialData.tutorialModules[i].barks.Count; j++)
            {
                if (id == GameManager.Config.tutorial.tutorialData.tutorialModules[i].barks[j].id)
                    return GameManager.Config.tutorial.tutorialData.tutorialModules[i].barks[j];
            }
        }
        for (int i = 0; i < GameManager.Config.tutorial.tutorialData.contextualBarks.Count; i++)
        {
            if (id == GameManager.Config.tutorial.tutorialData.contextualBarks[i].id)
                return GameManager.Config.tutorial.tutorialData.contextualBarks[i];
        }
        return null;
    }

    // IsFirstInModule
    bool IsFirstInModule(string id)
    {
        for (int i = 0; i < GameManager.Config.tutorial.tutorialData.tutorialModules.Count; i++)
        {
            if (GameManager.Config.tutorial.tutorialData.tutorialModules[i].barks.Count > 0 && id == GameManager.Config.tutorial.tutorialData.tutorialModules[i].barks[0].id)
                return true;
        }
        return false;
    }

    // IsNextInCurrentModule
    private bool IsNextInCurrentModule(string id, int checkDistance = 1)
    {
        if (_currentModule != null && _currentBark != null)
        {
            for (int i = 0; i < _currentModule.module.barks.Count; i++)
            {
                if (_currentBark.bark == _currentModule.module.barks[i] && i + checkDistance < _currentModule.module.barks.Count)
                {
                    if (id == _currentModule.module.barks[i + checkDistance].id)
                        return true;
                }
            }
        }
        return false;
    }

    // IsLastInCurrentModule
    public bool IsLastInCurrentModule(string id)
    {
        if (_currentModule != null && _currentBark != null)
        {
            if (id == _currentModule.module.barks[_currentModule.module.barks.Count - 1].id)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Same last-bark test for any module, with no null checks; module and its barks must be
    /// non-empty.
    /// </summary>
    public bool IsLastInModule(TutorialData.TutorialModule module, string id)
    {
        if (id == module.barks[module.barks.Count - 1].id)
            return true;
        return false;
    }

    // IsCurrentBark
    public bool IsCurrentBark(string id)
    {
        if (_currentBark != null && _currentBark.bark.id == id)
            return true;
        return false;
    }

    public bool IsCurrentModule(string id)
    {
        if (_currentModule != null && _currentModule.module.id == id)
            return true;
        return false;
    }

    // IsInCurrentModule
    public bool IsInCurrentModule(string id)
    {
        if (_currentModule != null && _currentBark != null)
        {
            for (int i = 0; i < _currentModule.module.barks.Count; i++)
            {
                if (_currentModule.module.barks[i].id == id)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Linear id search over the given module's barks; module must not be null.
    /// </summary>
    public bool IsInModule(TutorialData.TutorialModule module, string id)
    {
        for (int i = 0; i < module.barks.Count; i++)
        {
            if (module.barks[i].id == id)
                return true;
        }
        return false;
    }

    // AlreadyPlayed
    public bool AlreadyPlayed(string id)
    {
        for (int i = 0; i < _isPlayedModules.Count; i++)
        {
            if (id == _isPlayedModules[i])
                return true;
        }
        for (int i = 0; i < _isPlayedBarks.Count; i++)
        {
            if (id == _isPlayedBarks[i])
                return true;
        }
        return false;
    }

    // FinishModule
    void FinishModule()
    {

    }

    // OnDialogue
    public void OnDialogue(int answer)
    {
        if (_currentModule == null)
            return;

        // Look at Djinnius
        SetBarkGraphicState("TB_08A.1", 1);

        // Buttons come back on a no and stay off on a yes, since a module continues.
        djinniusButton.ToggleButtons(answer != 0);

        dialoguePanel.SetActive(false);
        if (answer == 0)
        {
            Graphics.Show();

            if (_currentModule.module.id == "TM_01")
            {
                // Startup scripts with the tutorial run from StartWithTutorial, which also sets up
                // the free potion.
                TutorialsEnabled = true;
                StartCoroutine(StartWithTutorial());
            }
            else if (_currentModule.module.id == "TM_02D")
            {
                ForceActivateModule("TM_02B");
            }
            else if (_currentModule.module.id == "TM_02E")
            {
                ForceActivateModule("TM_02C");
            }
            else if (_currentModule.module.id == "TM_04C")
            {
                ForceActivateModule("TM_04B");
            }
            else if (_currentModule.module.id == "TM_07A")
            {
                ForceActivateModule("TM_07B");
            }
            else if (_currentModule.module.id == "TM_08A")
            {
                ForceActivateModule("TM_08B");
            }
            else if (_currentModule.module.id == "TM_09A")
            {
                ForceActivateModule("TM_09B");
            }
            else if (_currentModule.module.id == "TM_12A")
            {
                ForceActivateModule("TM_12B");
            }
            else if (_currentModule.module.id == "TM_13A")
            {
                ForceActivateModule("TM_13B");
            }
            else if (_currentModule.module.id == "TM_14A")
            {
                ForceActivateModule("TM_14B");
            }
            else if (_currentModule.module.id == "TM_15A")
            {
                ForceActivateModule("TM_15B");
            }
            else if (_currentModule.module.barks.Count > 1)
            {
                ActivateTutorial(_currentModule.module.barks[1].id);
            } else
            {
                StopTutorial();
            }
        }
        else
        {
            if (tm01Paused && CheckDialogueModules())
            {
                RestartMainSequence();
            }
            else
            {
                if (_currentModule.module.id == "TM_01")
                {
                    TutorialsEnabled = false;
                    // A no to TM_01 runs the other startup script list directly.
                    StartCoroutine(GameManager.Instance.RunStartupScripts(GameManager.Config.startupScriptsWithoutTutorial));
                }
                if (ViewsVisible() == false)
                {
                    PauseGame(false);
                }
                ResetTutorial();
                AudioManager.PlayAudio("ui_event_window_reject", gameObject);
            }
        }
    }

    /// <summary>
    /// True for TM_02A through TM_02F, the modules that can hand back to a paused TM_01.
    /// </summary>
    bool CheckDialogueModules()
    {
        if (_currentModule.module.id == "TM_02A")
        {
            return true;
        } 
        else if (_currentModule.module.id == "TM_02B")
        {
            return true;
        }
        else if (_currentModule.module.id == "TM_02C")
        {
            return true;
        }
        else if (_currentModule.module.id == "TM_02D")
        {
            return true;
        }
        else if (_currentModule.module.id == "TM_02E")
        {
            return true;
        }
        else if (_currentModule.module.id == "TM_02F")
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Closes the alchemy and product views, clears the pause flag and rebuilds TM_01 with TB_01.15
    /// as current bark, so TB_01.16 passes IsNextInCurrentModule; this needs TB_01.16 to follow
    /// TB_01.15 directly in the config.
    /// </summary>
    void RestartMainSequence()
    {
        if (GameManager.UIManager.alchemyView.IsVisible)
        {
            GameManager.UIManager.alchemyView.Hide();
        }

        if (GameManager.UIManager.alchemyView.productView.IsVisible)
        {
            GameManager.UIManager.alchemyView.productView.Hide();
        }

        tm01Paused = false;
        // Setting the active flag and module before ActivateTutorial lets its
        // IsTutorialEnabled(true) gate pass.
        TutorialActive = true;
        _currentModule = new TutorialModuleContainer(GetModule("TM_01"));
        _currentBark = new TutorialBarkContainer(GetBark("TB_01.15"));
        ActivateTutorial("TB_01.16");
    }

    // OnMinimizeButton
    public void OnMinimizeButton()
    {
        if (_currentModule != null && _currentBark != null)
        {
            _isMinimized = true;
            mainPanel.Hide();
            minimizedPanel.Show(_currentModule.module, _currentBark.bark, mainPanel);
            Graphics.Hide();
        }
    }

    // OnMaximizeButton
    public void OnMaximizeButton()
    {
        _isMinimized = false;
        mainPanel.Show();
        minimizedPanel.Hide();
        Graphics.Show();
    }

    // OnNextButton
    public void OnNextButton(TutorialPanel panel)
    {
        if (_currentModule == null || _currentBark == null)
            return;
        
        if (panel == mainPanel)
        {
            mainPanel.Hide();
            if (IsLastInCurrentModule(_currentBark.bark.id) == false)
            {
                for (int i = 0; i < _currentModule.module.barks.Count; i++)
                {
                    if (IsNextInCurrentModule(_currentModule.module.barks[i].id))
                    {
                        ActivateTutorial(_currentModule.module.barks[i].id);
                        break;
                    }
                }
            }
        }
    }

    // OnOKButton
    public void OnOKButton(TutorialPanel panel)
    {
        if (_currentBark == null)
            return;

        if (panel == mainPanel)
        {
            if (_currentModule == null)
                return;

            if (tm01Paused && _currentModule.module.id == "TM_02C")
            {
                RestartMainSequence();
            }
            else
            {
                if (_currentBark.bark.unpauseOnOk == true)
                {
                    if (ViewsVisible() == false)
                        PauseGame(false);
                }
                mainPanel.Hide();
                if (IsLastInCurrentModule(_currentBark.bark.id))
                    StopTutorial();
            }
        }
    }

    // StopTutorial
    public void StopTutorial()
    {
        if (IsTutorialEnabled(true, true))
        {
            if (BranchOutCompleted() == false)
                GameManager.Goals.SetGoalStatus(Database.GetItem<Database.Goal>("BranchOut").Id, Database.Goal.Status.Unlocked);
        }

        ResetTutorial();
        if (ViewsVisible() == false)
        {
            GetTime().Resume(0);
        }

        Graphics.TogglePause(false);
    }

    /// <summary>
    /// True only when the BranchOut goal's status is Done.
    /// </summary>
    private bool BranchOutCompleted()
    {
        return GameManager.Goals.GetGoalStatus(Database.GetItem<Database.Goal>("BranchOut").Id) == Database.Goal.Status.Done;
    }

    /// <summary>
    /// Restarts HideTimer using the current bark's timerValue; does nothing when no module or bark
    /// is current.
    /// </summary>
    private void StartTimer(float time)
    {
        if (_currentModule != null && _currentBark != null)
        {
            StopTimer();
            _timerRoutine = StartCoroutine(HideTimer(_currentBark.bark.timerValue));
        }
    }

    private void StopTimer()
    {
        if (_timerRoutine != null)
        {
            StopCoroutine(_timerRoutine);
            _timerRunning = false;
        }
    }

    /// <summary>
    /// After the delay it only hides the main panel; the module and bark stay current.
    /// </summary>
    IEnumerator HideTimer(float time)
    {
        _timerRunning = true;
        yield return new WaitForSeconds(time);
        mainPanel.Hide();
        FinishModule();
        _timerRunning = false;
    }

    /// <summary>
    /// True means the module must not start. Construction mode blocks everything except CM_02,
    /// while an open alchemy view lets TM_02 ids through and an open research tree lets TM_10A and
    /// TM_10B through first. E.g. construction active with alchemy open: "TM_02C" returns false,
    /// "TM_07A" returns true. With construction inactive every id returns false.
    /// </summary>
    private bool ViewsExceptions(string id)
    {
        if (GameManager.UIManager.alchemyView.IsVisible)
        {
            if (id == "TM_02A")
                return false;
            else if (id == "TM_02B")
                return false;
            else if (id == "TM_02C")
                return false;
            else if (id == "TM_02D")
                return false;
            else if (id == "TM_02E")
                return false;
            else if (id == "TM_02F")
                return false;
        }

        if (GameManager.UIManager.researchTree.IsVisible)
        {
            if (id == "TM_10A")
                return false;
            else if (id == "TM_10B")
                return false;
        }

        if (GameManager.ConstructionManager.IsActive)
        {
            if (id == "CM_02")
                return false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// True when the alchemy view, the research tree or construction mode is open; used to keep the
    /// game paused under those views.
    /// </summary>
    private bool ViewsVisible()
    {
        if (GameManager.UIManager.alchemyView.IsVisible)
        {
            return true;
        }

        if (GameManager.UIManager.researchTree.IsVisible)
        {
            return true;
        }

        if (GameManager.ConstructionManager.IsActive)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Public flag; while true ActivateModule refuses every id, and StartTutorial sets it back to
    /// false.
    /// </summary>
    public bool TutorialStarting;
    /// <summary>
    /// Waits for the startup scripts, then puts one crate of the first listed potion into the first
    /// customer-facing storage and shows TB_01.2. With no potions nothing is stored and TB_01.2 is
    /// not activated. TB_01.2 is accepted only if it follows the bark StartTutorial made current.
    /// </summary>
    private IEnumerator StartWithTutorial()
    {
        AudioManager.PlayAudio("ui_event_window_accept", gameObject);
        yield return GameManager.Instance.RunStartupScripts(GameManager.Config.startupScriptsWithTutorial);

        var potions = GameManager.UIManager.ledgerPanel.productsPanel.GetAllPotions(true);
        if (potions.Count > 0)
        {
            _customerPotion = potions[0];
            InventoryUnit newItem = InventoryUnit.MakeItem(_customerPotion.id, 1, InventoryItemType.Potion);
            newItem.IsCrate = true;
            // Crate size comes from the alchemy config, so the single item added is a whole crate.
            newItem.CrateSize = GameManager.Config.alchemy.potionCrateSize;

            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<Storage.OpenToCustomers>(), ComponentType.ReadOnly<EntityPrefab>(), ComponentType.ReadOnly<MonoPrefabState>());
            NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.TempJob);

            if (entityArray.Length > 0)
            {
                // The first entity the query returns is used; its StorageUnit is kept for clearing
                // at TB_01.7.
                _storageUnit = entityManager.GetComponentData<Storage.StorageUnit>(entityArray[0]);
                Inventory.AddItems(_storageUnit.Inventory, newItem, 1);
            }
            entityArray.Dispose();
            query.Dispose();

            ActivateTutorial("TB_01.2");
        }
    }

    /// <summary>
    /// Writes flags and module lists only; bark history and the current module are not saved, so a
    /// load starts with nothing running.
    /// </summary>
    public void WriteSaveData(SaveData data)
    {
        data.TutorialActive = TutorialActive;
        data.TutorialsEnabled = TutorialsEnabled;
        data.TutorialModulesPlayed = _isPlayedModules.ToArray();
        data.TutorialModulesFinished = _isFinishedModules.ToArray();
    }

    /// <summary>
    /// Replaces rather than merges the lists; null arrays from save data leave them empty.
    /// </summary>
    public void ReadSaveData(SaveData data)
    {
        TutorialsEnabled = data.TutorialsEnabled;
        _isPlayedModules.Clear();
        _isFinishedModules.Clear();
        if(data.TutorialModulesPlayed != null)
        {
            _isPlayedModules.AddRange(data.TutorialModulesPlayed);
        }
        if (data.TutorialModulesFinished != null)
        {
            _isFinishedModules.AddRange(data.TutorialModulesFinished);
        }
    }

    /// <summary>
    /// Wipes runtime state and progress before ReadSaveData runs.
    /// </summary>
    public void OnBeforeLoad(EntityManager manager)
    {
        ResetTutorial(true);
    }

    /// <summary>
    /// Restarts polling so automatic triggers work in the loaded game.
    /// </summary>
    public void OnAfterLoad(EntityManager manager)
    {
        StartInactiveChecks();
    }

    void StartInactiveChecks()
    {
        StopInactiveChecks();
        _tutorialInactiveChecks = StartCoroutine(TutorialInactiveChecks());
    }

    void StopInactiveChecks()
    {
        if (_tutorialInactiveChecks != null)
            StopCoroutine(_tutorialInactiveChecks);
    }

    /// <summary>
    /// Runs for the life of the component and acts only while no tutorial is active. It starts
    /// TM_08A when a worker's stamina falls to 5 or less and forces TM_12A when every warehouse
    /// inventory is full, each only until that module or its B module has been played.
    /// </summary>
    IEnumerator TutorialInactiveChecks()
    {
        while (true)
        {
            if (IsTutorialEnabled() == false)
            {
                EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

                if(_isPlayedModules.Contains("TM_08A") == false && _isPlayedModules.Contains("TM_08B") == false)
                {
                    EntityQuery workerQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
                    NativeArray<Entity> entityArray = workerQuery.ToEntityArray(Allocator.Temp);
                    NativeArray<Worker.State> stateArray = workerQuery.ToComponentDataArray<Worker.State>(Allocator.Temp);

                    for (int i = 0; i < entityArray.Length; i++)
                    {
                        var stamina = entityManager.GetComponentData<NPC.Stamina>(entityArray[i]);

                        // The first low-stamina worker found wins; the break stops checking the
                        // rest.
                        if (stamina.CurrentStamina <= 5)
                        {
                            // Uses ActivateModule, so this trigger respects the player's
                            // TutorialsEnabled choice, unlike the forced TM_12A below.
                            ActivateModule("TM_08A");

                            var go = GetEntityGameobject(entityArray[i]);

                            if (go != null)
                            {
                                var boundingBoxFollower = go.GetComponentInChildren<BoundingBoxFollower>();
                                if (boundingBoxFollower != null)
                                {
                                    // Highlights attach to the bounding box follower when present,
                                    // else the worker object; the TB_08A.1 rect gets -15 when the
                                    // worker's x is above 0 and 15 otherwise, e.g. x 3 gives -15,
                                    // x -2 gives 15.
                                    Graphics.AddGraphicRect("TB_08A.1", "stamina", boundingBoxFollower.transform, true, true, 10f, boundingBoxFollower.transform.position.x > 0 ? -15f : 15f, 0f);
                                    Graphics.AddGraphicRect("TB_08B.1", "stamina", boundingBoxFollower.transform, true, true, 10f, 0f, 0f);
                                }
                                else
                                {
                                    Graphics.AddGraphicRect("TB_08A.1", "stamina", go.transform, true, true, 10f, go.transform.position.x > 0 ? -15f : 15f, 0f);
                                    Graphics.AddGraphicRect("TB_08B.1", "stamina", go.transform, true, true, 10f, 0f, 0f);
                                }
                            }
                            break;
                        }
                    }
                }

                if (_isPlayedModules.Contains("TM_12A") == false && _isPlayedModules.Contains("TM_12B") == false)
                {
                    EntityQuery query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().warehouseInventoriesQuery;
                    NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.Temp);

                    int counter = 0;

                    foreach (Entity entity in entityArray)
                    {
                        var invInfo = entityManager.GetComponentData<Inventory.InventoryHolder>(entity);
                        var contents = entityManager.GetBuffer<InventoryUnit>(entity);

                        // A warehouse counts as full when its slot entries reach MaxSlots, e.g. 8
                        // entries with 8 slots.
                        if (contents.Length >= invInfo.MaxSlots)
                        {
                            counter++;
                        }
                    }
                    // All warehouses must be full, e.g. 3 of 3; with no warehouses at all it never
                    // fires.
                    if(entityArray.Length > 0 && counter >= entityArray.Length)
                    {
                        // Forced, so it runs even when the player declined tutorials, as long as
                        // the master switch is on.
                        ForceActivateModule("TM_12A");
                    }
                }
            }

            yield return new WaitForSeconds(0.5f);
        }
    }

    void OnInfoModeActive(bool value)
    {
        if(tutorialEnabled == true && tutorialActive == true)
        {

        }
    }

    /// <summary>
    /// Does nothing if a module is running. Marks TM_01 played, takes the first configured module
    /// as the current one, so TM_01 must come first in the config, and shows the TB_01.1 question;
    /// OnDialogue handles the answer.
    /// </summary>
    public void StartTutorial()
    {
        if(_currentModule == null)
        {
            _isPlayedModules.Add("TM_01");
            _currentModule = new TutorialModuleContainer(GameManager.Config.tutorial.tutorialData.tutorialModules[0]);
            _currentBark = new TutorialBarkContainer(_currentModule.module.barks[0]);

            dialoguePanelText.text = Localize.GetText("TB_01.1");
            dialoguePanelYes.SetText(Localize.GetText("UI/Yes"));
            dialoguePanelNo.SetText(Localize.GetText("UI/No"));
            dialoguePanel.SetActive(true);

            // PauseGame returns early without a current module, which is why the module is set up
            // above first.
            PauseGame(true);

            djinniusButton.ToggleButtons(false);

            TutorialStarting = false;
        }
    }

    /// <summary>
    /// Compares both strings after the same normalization, so name variants of one object match.
    /// </summary>
    public bool CompareStrings(string value1, string value2)
    {
        value1 = ModifyString(value1);
        value2 = ModifyString(value2);

        return value1 == value2;
    }

    /// <summary>
    /// Lowercases before removing words so capitalized forms match; e.g. "Equipment_Cooker(Clone)"
    /// becomes "equipment_cooker(clone)", then "_cooker(clone)", "_cooker", and finally "cooker".
    /// </summary>
    string ModifyString(string value)
    {
        value = value.ToLower();
        value = value.Replace("equipment", "");
        value = value.Replace("(clone)", "");
        value = value.Replace("_", "");
        value = value.Replace(" ", "");

        return value;
    }

    /// <summary>
    /// A null clip stops playback; otherwise audio track 0 is turned off so the clip plays muted.
    /// </summary>
    public void PlayVideo(VideoClip clip)
    {
        if(clip == null)
        {
            StopVideo();
            return;
        }

        videoPlayer.EnableAudioTrack(0, false);
        videoPlayer.clip = clip;
        videoPlayer.Play();
    }

    /// <summary>
    /// Replays the clip already assigned, muted; does nothing without one.
    /// </summary>
    public void PlayVideo()
    {
        if (videoPlayer.clip == null)
        {
            return;
        }

        videoPlayer.EnableAudioTrack(0, false);
        videoPlayer.Play();
    }

    public void StopVideo()
    {
        videoPlayer.Stop();
    }

    /// <summary>
    /// Returns -1 when the tutorial is inactive, the master switch is off or the id is not the
    /// current bark.
    /// </summary>
    public int GetBarkGraphicState(string id)
    {
        if (tutorialActive == false)
            return -1;
        if (tutorialEnabled == false)
            return -1;

        if (_currentBark != null && id == _currentBark.bark.id)
        {
            return _currentBark.graphicState;
        }
        return -1;
    }

    /// <summary>
    /// Filters are off at -1: compareCurrent sets only when the current state equals it, ignore
    /// skips when the current state equals it. E.g. with state 1, passing 2 with compareCurrent 1
    /// sets 2, while compareCurrent 0 leaves 1. Because GetBarkGraphicState returns -1 while
    /// inactive, any compareCurrent of 0 or more then blocks the change.
    /// </summary>
    public void SetBarkGraphicState(string id, int value, int compareCurrent = -1, int ignore = -1)
    {
        if (_currentBark == null)
            return;
        if (id == _currentBark.bark.id)
        {
            if (compareCurrent > -1 && GetBarkGraphicState(id) != compareCurrent)
                return;
            if (ignore > -1 && GetBarkGraphicState(id) == ignore)
                return;
            _currentBark.graphicState = value;
            Graphics.UpdateGraphics();
        }
    }

    /// <summary>
    /// Per-bark side effects for TM_01 and several B modules: one-time customer spawns, closing the
    /// ledger, emptying the start storage, camera focus and graphic states taken from UI state.
    /// Runs at the end of AnimationRoutine.
    /// </summary>
    void CheckExtraRules(string id)
    {
        if (_currentModule == null)
            return;

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        if (_currentModule.module.id == "TM_01")
        {
            if (id == "TB_01.3")
            {
                if (_customerSpawned.Contains("TB_01.3") == false)
                {
                    // Spawns a customer for the tutorial potion's department; _customerSpawned
                    // keeps it to one per bark.
                    SpawnCustomer(id, true);
                }
            }
            else if (id == "TB_01.6")
            {
                if (GameManager.UIManager.ledgerPanel.IsVisible)
                {
                    GameManager.UIManager.ledgerPanel.Hide();
                }
            }
            else if (id == "TB_01.7")
            {
                // Empties the inventory that received the free crate; depends on StartWithTutorial
                // having found a storage unit.
                entityManager.GetBuffer<InventoryUnit>(_storageUnit.Inventory).Clear();
            }
            else if (id == "TB_01.8")
            {
                if (_customerSpawned.Contains("TB_01.8") == false)
                {
                    SpawnCustomer(id, true, true);
                }
            }
            else if(id == "TB_01.9")
            {
                // Focuses a cooker with an offset of 10 and closes the ledger.
                FocusOnCooker(10);

                if (GameManager.UIManager.ledgerPanel.IsVisible)
                {
                    GameManager.UIManager.ledgerPanel.Hide();
                }
            }
            else if(id == "TB_01.11.1")
            {
                Graphics.TogglePause(false);
            }
            else if(id == "TB_01.12")
            {
                // Maps the notification panel state to the bark's graphic state: normal 0, hidden
                // 2, minimized 3.
                if(GameManager.UIManager.notificationPanel.panelManager.State == NotificationPanelManager.NotificationPanelStates.normal)
                {
                    SetBarkGraphicState("TB_01.12", 0);
                }
                else if (GameManager.UIManager.notificationPanel.panelManager.State == NotificationPanelManager.NotificationPanelStates.minimized)
                {
                    SetBarkGraphicState("TB_01.12", 3);
                }
                else if (GameManager.UIManager.notificationPanel.panelManager.State == NotificationPanelManager.NotificationPanelStates.hidden)
                {
                    SetBarkGraphicState("TB_01.12", 2);
                }
            }
            else if(id == "TB_01.13")
            {
                EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<Storage.OpenToCustomers>(), ComponentType.ReadOnly<EntityPrefab>(), ComponentType.ReadOnly<MonoPrefabState>());
                NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.TempJob);

                if (entityArray.Length > 0)
                {
                    // Moves the camera to a random customer-facing storage at the current zoom.
                    GameManager.UIManager.targetCamera.MoveToEntity(entityArray[UnityEngine.Random.Range(0, entityArray.Length)], Camera.main.orthographicSize, CameraDuration());
                }
                entityArray.Dispose();
                query.Dispose();
            }
            else if(id == "TB_01.14")
            {
                if (_customerSpawned.Contains("TB_01.14") == false)
                {
                    // Spawns a customer from a group not tied to the potion's department, without
                    // setting its recipe.
                    SpawnCustomer(id, false, true);
                }
            }
        } else if(_currentModule.module.id == "TM_03B")
        {
            if(id == "TB_03B.1")
            {
                FocusOnCooker(10);
            } else if(id == "TB_03B.5")
            {
                FocusOnBottler();
            }
            else if(id == "TB_03B.9")
            {
                if (GameManager.UIManager.ledgerPanel.IsVisible)
                {
                    GameManager.UIManager.ledgerPanel.Hide();
                }
            }
        } else if (_currentModule.module.id == "TM_04B")
        {
            if(id == "TB_04B.3")
            {
                if (GameManager.UIManager.ledgerPanel.IsVisible == false)
                {
                    SetBarkGraphicState("TB_04B.3", 2);
                };
            }
            else if(id == "TB_04B.4")
            {
                if (GameManager.UIManager.ledgerPanel.IsVisible == false)
                {
                    GameManager.UIManager.ledgerPanel.Hide();
                };
            }
            else if(id == "TB_04B.5")
            {
                // If construction mode is not mid-build, the build is cancelled, then the camera
                // moves to a random cultivator with an offset of 10.
                if (GameManager.ConstructionManager.IsBuilding == false)
                {
                    GameManager.ConstructionManager.CancelBuild();
                }

                EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<Cultivator>());
                NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.TempJob);

                if (entityArray.Length > 0)
                {
                    GameManager.UIManager.targetCamera.MoveToEntity(entityArray[UnityEngine.Random.Range(0, entityArray.Length)], Camera.main.orthographicSize, CameraDuration(), 10);
                }
                entityArray.Dispose();
                query.Dispose();
            }
        } else if (_currentModule.module.id == "TM_10B")
        {
            if (id == "TB_10B.1")
            {
                FocusOnResearch();
            }
        } else if (_currentModule.module.id == "TM_11B")
        {
            if (id == "TB_11B.2")
            {
                FocusOnResearch();
            }
        } else if (_currentModule.module.id == "TM_13B")
        {
            if (id == "TB_13B.4")
            {
                if (GameManager.UIManager.ledgerPanel.IsVisible == false)
                {
                    SetBarkGraphicState("TB_13B.4", 2);
                }
            }
        } else if (_currentModule.module.id == "TM_14B")
        {
            if (id == "TB_14B.2")
            {
                if (GameManager.UIManager.ledgerPanel.IsVisible == false)
                {
                    SetBarkGraphicState("TB_14B.2", 1);
                }
            }
            if (id == "TB_14B.3")
            {
                if (GameManager.UIManager.ledgerPanel.IsVisible == false)
                {
                    SetBarkGraphicState("TB_14B.3", 1);
                }
            }
        }
    }

    /// <summary>
    /// Picks a random cooker, keeps the current zoom and uses the bark's camera duration; the array
    /// and query are disposed even when none exist.
    /// </summary>
    void FocusOnCooker(float offsetX = 0)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<Equipment.Cooker>());
        NativeArray<Entity> cauldronArray = query.ToEntityArray(Allocator.TempJob);
        if (cauldronArray.Length > 0)
        {
            GameManager.UIManager.targetCamera.MoveToEntity(cauldronArray[UnityEngine.Random.Range(0, cauldronArray.Length)], Camera.main.orthographicSize, CameraDuration(), offsetX);
        }
        cauldronArray.Dispose();
        query.Dispose();
    }

    void FocusOnBottler()
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<Equipment.Bottler>());
        NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.TempJob);
        if (entityArray.Length > 0)
        {
            GameManager.UIManager.targetCamera.MoveToEntity(entityArray[UnityEngine.Random.Range(0, entityArray.Length)], Camera.main.orthographicSize, CameraDuration());
        }
        entityArray.Dispose();
        query.Dispose();
    }

    void FocusOnResearch()
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<LaboratoryKit>());
        NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.TempJob);
        if (entityArray.Length > 0)
        {
            GameManager.UIManager.targetCamera.MoveToEntity(entityArray[UnityEngine.Random.Range(0, entityArray.Length)], Camera.main.orthographicSize, CameraDuration());
        }
        entityArray.Dispose();
        query.Dispose();
    }

    void FocusOnMarketing()
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<MarketingDesk>());
        NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.TempJob);
        if (entityArray.Length > 0)
        {
            GameManager.UIManager.targetCamera.MoveToEntity(entityArray[UnityEngine.Random.Range(0, entityArray.Length)], Camera.main.orthographicSize, CameraDuration());
        }
        entityArray.Dispose();
        query.Dispose();
    }

    /// <summary>
    /// A positive zoom overrides the camera's current orthographic size; 0 keeps it.
    /// </summary>
    public void FocusOnRegister(float zoom = 0)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<Shop.CashRegister>());
        NativeArray<Entity> entityArray = query.ToEntityArray(Allocator.TempJob);
        if (entityArray.Length > 0)
        {
            GameManager.UIManager.targetCamera.MoveToEntity(entityArray[UnityEngine.Random.Range(0, entityArray.Length)], zoom > 0 ? zoom : Camera.main.orthographicSize, CameraDuration());
        }
        entityArray.Dispose();
        query.Dispose();
    }

    /// <summary>
    /// Needs at least one house entrance. Picks the first initial customer group that fits, derives
    /// a profile from the potion's price segment, spawns at an entrance and, for the default
    /// potion, gives the customer its recipe and credits. A success records the customer and the
    /// bark id; a failure records nothing, so the bark can try again.
    /// </summary>
    void SpawnCustomer(string id, bool defaultPotion = true, bool pauseGame = false)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity gameStateEntity = GameManager.Singletons.GetEntity<House>();
        DynamicBuffer<House.Entrance> directSpawnLocations = entityManager.GetBuffer<House.Entrance>(gameStateEntity);
        if (directSpawnLocations.Length == 0)
        {
            return;
        }

        bool groupSelected = false;
        Database.CustomerGroup group = default(Database.CustomerGroup);
        PriceSegment priceSegment = PriceSegment.None;

        // Default potion: the first group whose categories contain the potion's department;
        // otherwise the first group with any category different from it.
        for (int i = 0; i < GameManager.Config.customers.initialCustomerGroupSettings.entries.Count; i++)
        {
            group = GameManager.Config.customers.initialCustomerGroupSettings.entries[i].CustomerGroup.Convert();
            if (defaultPotion == true)
            {
                for (int j = 0; j < group.PotionCategories.Length; j++)
                {
                    if (_customerPotion.department == group.PotionCategories[j])
                    {
                        groupSelected = true;
                        priceSegment = Database.GetItem<Potion>(_customerPotion.id).PriceRange;
                        break;
                    }
                }
            } else
            {
                for (int j = 0; j < group.PotionCategories.Length; j++)
                {
                    if (_customerPotion.department != group.PotionCategories[j])
                    {
                        groupSelected = true;
                        priceSegment = Database.GetItem<Potion>(_customerPotion.id).PriceRange;
                        break;
                    }
                }
            }

            if (groupSelected == true)
                break;
        }

        if (groupSelected == true)
        {
            // Regular maps to Regular, Premium to Premium and every other segment to Bulk.
            Customer.ProfileType profile = Customer.ProfileType.Bulk;
            if (priceSegment == PriceSegment.Regular)
            {
                profile = Customer.ProfileType.Regular;
            }
            if (priceSegment == PriceSegment.Premium)
            {
                profile = Customer.ProfileType.Premium;
            }
            CustomerSpawnData clientData = default(CustomerSpawnData);
            DynamicBuffer<ClientGroup> clientGroups = entityManager.GetBuffer<ClientGroup>(GameManager.Instance.GetGameStateEntity());
            // The last client group with this group's id supplies the spawn data; with no match it
            // stays default.
            foreach (var client in clientGroups)
            {
                if (client.CustomerGroupId == group.Id)
                {
                    clientData = client.SpawnData;
                }
            }
            var customerEntity = SpawnCustomers.SpawnCustomer(entityManager, group, profile, ref clientData, group.EntityPrefabName, directSpawnLocations[UnityEngine.Random.Range(0, directSpawnLocations.Length - 1)]);

            if (customerEntity != Entity.Null)
            {
                if (defaultPotion == true)
                {
                    // Set recipe
                    Customer.State customerState = entityManager.GetComponentData<Customer.State>(customerEntity);
                    customerState.KeyPotionRecipeId = _customerPotion.potion.BaseRecipeId;
                    // The price is cast to int, e.g. 12.9 gives 12 credits.
                    customerState.Credits = (int)_customerPotion.price;
                    entityManager.SetComponentData<Customer.State>(customerEntity, customerState);
                }

                _customerEntity = customerEntity;
                // Immediately reports the spawn as Focus, which moves the camera when the current
                // bark is TB_01.3.
                CustomerActivated(_customerEntity, "Focus");

                _customerSpawned.Add(id);
            }
        }
    }

    /// <summary>
    /// Hides the customer credits bubble only while TM_01 runs.
    /// </summary>
    public bool CustomerCreditsBubbleAllowed()
    {
        if (IsTutorialEnabled(true, true) == false)
            return true;

        if (_currentModule.module.id == "TM_01")
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Waits one second before moving the camera so the customer can appear; any pause it asks for
    /// comes another second later.
    /// </summary>
    IEnumerator WaitForCustomer(Entity entity, bool pauseGame, float zoom = 0)
    {
        yield return new WaitForSeconds(1);

        if (zoom > 0)
        {
            GameManager.UIManager.targetCamera.MoveToEntity(entity, zoom, CameraDuration());
        }
        else
        {
            GameManager.UIManager.targetCamera.MoveToEntity(entity, Camera.main.orthographicSize, CameraDuration());
        }

        if (pauseGame == true)
            PauseGame(true, false, 1f);
    }

    /// <summary>
    /// Reacts only to the tutorial's own customer while TM_01 runs: Focus at TB_01.3 moves the
    /// camera with zoom 15, and OutOfStock at TB_01.8 or TB_01.14 zooms to 8, pauses and highlights
    /// the customer's object.
    /// </summary>
    public void CustomerActivated(Entity entity, string message)
    {
        if (IsTutorialEnabled(true, true) == false)
            return;

        if (_customerEntity == Entity.Null)
            return;

        if (_customerEntity != entity)
            return;

        if (_currentModule.module.id == "TM_01")
        {
            if (message == "Focus")
            {
                if (_currentBark.bark.id == "TB_01.3")
                {
                    StartCoroutine(WaitForCustomer(entity, false, 15));
                }
            }
            else if (message == "OutOfStock")
            {
                if (_currentBark.bark.id == "TB_01.8")
                {
                    GameManager.UIManager.targetCamera.MoveToEntity(entity, 8f, CameraDuration());
                    PauseGame(true);
                    EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                    if (entityManager.HasComponent<MonoPrefabState>(_customerEntity))
                    {
                        var mono = entityManager.GetComponentData<MonoPrefabState>(_customerEntity);
                        var spawnedObject = GameManager.AssetManager.GetSpawnedObject(mono.SpawnIndex);
                        if (spawnedObject != null)
                        {
                            Graphics.AddGraphicRect("TB_01.8", "customer", spawnedObject.gameObject.transform);
                        }
                    }
                } else if(_currentBark.bark.id == "TB_01.14")
                {
                    GameManager.UIManager.targetCamera.MoveToEntity(entity, 8f, CameraDuration());
                    PauseGame(true);
                    EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                    if (entityManager.HasComponent<MonoPrefabState>(_customerEntity))
                    {
                        var mono = entityManager.GetComponentData<MonoPrefabState>(_customerEntity);
                        var spawnedObject = GameManager.AssetManager.GetSpawnedObject(mono.SpawnIndex);
                        if (spawnedObject != null)
                        {
                            Graphics.AddGraphicRect("TB_01.14", "customer", spawnedObject.gameObject.transform, true);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fetches the existing GameTimeSystem from the default world on each call.
    /// </summary>
    GameTimeSystem GetTime()
    {
        return World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
    }

    /// <summary>
    /// Ignored without a current module; each call replaces any pending PauseDelay, so the last
    /// request wins.
    /// </summary>
    void PauseGame(bool isPaused, bool checkNextBark = false, float delay = 0f)
    {
        if (_currentModule == null)
            return;

        if(_pauseDelay != null)
        {
            StopCoroutine(_pauseDelay);
        }
        _pauseDelay = StartCoroutine(PauseDelay(isPaused, checkNextBark, delay));
    }

    /// <summary>
    /// Waits a frame plus the delay. With checkNextBark it looks at the next bark's flags: it
    /// pauses only if the next bark does not unpause, and resumes only if the next bark does not
    /// pause. Otherwise it changes time only when the state differs, at speed 16 in testing mode,
    /// else 0 to pause and 1 to resume; the stored state is updated either way.
    /// </summary>
    IEnumerator PauseDelay(bool isPaused, bool checkNextBark, float delay)
    {
        yield return null;
        yield return new WaitForSeconds(delay);

        if (checkNextBark == true)
        {
            if (_currentBark != null && IsLastInCurrentModule(_currentBark.bark.id) == false)
            {
                var module = GetModule(_currentBark.bark.id);
                if (module != null)
                {
                    for (int i = 0; i < module.barks.Count; i++)
                    {
                        if (module.barks[i].id == _currentBark.bark.id)
                        {
                            if (isPaused == true)
                            {
                                if (module.barks[i + 1].unpauseGame == false)
                                {
                                    GetTime().PauseGame(true, 0);
                                    Graphics.TogglePause(true);
                                    _pauseState = true;
                                }
                            }
                            else
                            {
                                if (module.barks[i + 1].pauseGame == false)
                                {
                                    GetTime().Resume(GameManager.Config.debug.tutorialTestingMode ? 16 : 1);
                                    Graphics.TogglePause(false);
                                    _pauseState = false;
                                }
                            }
                        }
                    }
                }
            }
        }
        else
        {
            var gameTime = GetTime();
            if (isPaused != gameTime.IsPaused)
            {
                GetTime().PauseGame(isPaused, GameManager.Config.debug.tutorialTestingMode ? 16 : isPaused ? 0 : 1);
                Graphics.TogglePause(isPaused);
            }
            _pauseState = isPaused;
        }
    }

    /// <summary>
    /// Resumes at once with no module, view or delay checks, at speed 16 in testing mode and 1
    /// otherwise.
    /// </summary>
    public void Unpause()
    {
        GetTime().Resume(GameManager.Config.debug.tutorialTestingMode ? 16 : 1);
        Graphics.TogglePause(false);
        _pauseState = false;
    }

    /// <summary>
    /// Reports false whenever no module and bark are current, whatever was last stored.
    /// </summary>
    public bool PauseState()
    {
        if (IsTutorialEnabled(true, true) == false)
            return false;

        return _pauseState;
    }

    /// <summary>
    /// True only at bark TB_01.3 of TM_01.
    /// </summary>
    public bool CustomerModifier()
    {
        if (IsTutorialEnabled(true, true) == false)
            return false;

        if (_currentModule.module.id == "TM_01" && _currentBark.bark.id == "TB_01.3")
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false when no module and bark are current, so spawning is then left alone.
    /// </summary>
    public bool DisallowCustomerSpawning()
    {
        if (IsTutorialEnabled(true, true) == false)
            return false;

        // Prevent customers from spawning during the first tutorial module
        if (_currentModule.module.id == "TM_01")
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// In TM_01 only TB_01.14, TB_01.15 and TB_01.16 allow it; outside TM_01, or with no module
    /// running, it is always allowed.
    /// </summary>
    public bool AllowRestocking()
    {
        if (IsTutorialEnabled(true, true) == false)
            return true;

        // Stop inventory tracker from updating during particular tutorial barks
        if (_currentModule.module.id == "TM_01")
        {
            if(_currentBark.bark.id == "TB_01.14")
            {
                return true;
            }
            if(_currentBark.bark.id == "TB_01.15")
            {
                return true;
            }
            if(_currentBark.bark.id == "TB_01.16")
            {
                return true;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Called with newly built entities while a module is current. A built object's name containing
    /// the keyword moves TM_03A, TM_04A, TM_10A or TM_11A on to its B module, and TM_05A moves on
    /// once any above-ground room exists. After a switch, later tests for the old module in the
    /// same call no longer match.
    /// </summary>
    public void CheckBuiltThings(NativeList<Entity> list)
    {
        if (IsTutorialEnabled(true, false) == false)
            return;

        GameObject go = null;
        for (int i = 0; i < list.Length; i++)
        {
            go = GetEntityGameobject(list[i]);

            if (IsCurrentModule("TM_03A"))
            {
                if (go.name.ToLower().Contains("cooker"))
                {
                    ForceActivateModule("TM_03B");
                }
            }

            go = GetEntityGameobject(list[i]);

            if (IsCurrentModule("TM_04A"))
            {
                if (go.name.ToLower().Contains("pallet"))
                {
                    ForceActivateModule("TM_04B");
                }
            }

            go = GetEntityGameobject(list[i]);

            if (IsCurrentModule("TM_10A"))
            {
                if (go.name.ToLower().Contains("laboratorykit"))
                {
                    ForceActivateModule("TM_10B");
                }
            }

            go = GetEntityGameobject(list[i]);

            if (IsCurrentModule("TM_11A"))
            {
                if (go.name.ToLower().Contains("marketing"))
                {
                    ForceActivateModule("TM_11B");
                }
            }
        }

        if (IsCurrentModule("TM_05A"))
        {
            int stateCount = 0;

            var rooms = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().Rooms;
            foreach(var kv in rooms)
            {
                if(!kv.Value.IsStaircase)
                {
                    if(!kv.Value.IsUnderground())
                    {
                        stateCount += 1;
                    }
                }
            }

            if (stateCount > 0)
            {
                ForceActivateModule("TM_05B");
            }
        }
    }

    /// <summary>
    /// Highlights a worker, preferring its bounding box follower; with offset, the value is -15
    /// when the worker's x is above 0 and 15 otherwise. Nothing happens if the entity has no
    /// GameObject.
    /// </summary>
    public void WorkerRect(Entity entity, string id, string key, bool offset = false)
    {
        GameObject go = GetEntityGameobject(entity);

        if (go != null)
        {
            var boundingBoxFollower = go.GetComponentInChildren<BoundingBoxFollower>();
            if (offset)
            {
                Graphics.AddGraphicRect(id, key, boundingBoxFollower != null ? boundingBoxFollower.transform : go.transform, true, true, 10f, go.transform.position.x > 0 ? -15f : 15f, 0f);
            }
            else
            {
                Graphics.AddGraphicRect(id, key, boundingBoxFollower != null ? boundingBoxFollower.transform : go.transform, true, true, 10f, 0f, 0f);
            }
        }
    }

    /// <summary>
    /// Tries the spawned object behind MonoPrefabState first, then the room container for room
    /// entities; returns null if the entity is gone or has neither.
    /// </summary>
    GameObject GetEntityGameobject(Entity entity)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (entityManager.Exists(entity))
        {
            if (entityManager.HasComponent<MonoPrefabState>(entity))
            {
                var mono = entityManager.GetComponentData<MonoPrefabState>(entity);
                var spawnedObject = GameManager.AssetManager.GetSpawnedObject(mono.SpawnIndex);
                if (spawnedObject != null)
                {
                    return spawnedObject.gameObject;
                }
            }
            if (entityManager.HasComponent<RoomRendererState>(entity))
            {
                var box = entityManager.GetComponentData<RoomRendererState>(entity);
                return GameManager.RoomManager.GetRoomRenderData(box.RoomId).roomContainer;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the bark's own zoom duration when it is above 0, else the config default; e.g. 0 falls
    /// back to the default.
    /// </summary>
    public float CameraDuration()
    {
        if(_currentBark != null)
        {
            if (_currentBark.bark.cameraZoomDuration > 0)
                return _currentBark.bark.cameraZoomDuration;
        }

        return GameManager.Config.tutorial.tutorialData.cameraZoomDuration;
    }

    /// <summary>
    /// The three customer barks use the tutorial's configured spawn position; everything else uses
    /// the scene's.
    /// </summary>
    public int CustomerSpawnPosition()
    {
        if(IsTutorialEnabled(true, true))
        {
            if(_currentBark.bark.id == "TB_01.3" || _currentBark.bark.id == "TB_01.8" || _currentBark.bark.id == "TB_01.14")
            {
                return GameManager.Config.tutorial.tutorialData.customerSpawnPosition;
            }
        }
        return GameManager.HouseSceneManager.Scene.customerSpawnXPosition;
    }

    /// <summary>
    /// Goes through GameManager.Tutorial rather than this instance; hides the department banner
    /// only while TM_01 runs.
    /// </summary>
    public bool AllowDepartmentBanner()
    {
        if (GameManager.Tutorial.IsTutorialEnabled(true, true) && GameManager.Tutorial.CurrentModule.module.id == "TM_01")
        {
            return false;
        }
        return true;
    }
}
