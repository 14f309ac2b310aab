/*
 * Central controller for the game's screen UI and main camera: it finds cameras and canvases at
 * startup, preloads UI assets, and turns mouse, keyboard and action-map input into camera panning,
 * cursor-anchored zooming, save/load hotkeys and pause-menu toggling each frame. Entity panels are
 * instanced from addressable prefabs into the popup canvas and tracked per world object so they
 * can be hidden, released and cleared before a save is loaded. The Block* flags are shared gates
 * that other code, and the end-scene sequence here, set to suppress input and panels. A modal
 * dimmer and a loading overlay fade in and out with tweens, optionally pausing game time while
 * shown. StartEndScene must run before ReturnFromEndScene, which unloads the scene handle the
 * first one stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using PixelCrushers.Wrappers;
using Spine.Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Entities;

/// <summary>
/// Expects to sit on the same GameObject as an IconRegistry component, and expects scene objects
/// with the exact names looked up in Awake.
/// </summary>
public class UIManager : MonoBehaviour
{
    public Transform popupCanvas;
    public Transform removeButtonCanvas;
    public Transform modalDialogCanvas;
    public Image modalDialogDimmer;
    public GameObject loadingSpinner;

    /// <summary>
    /// Assigned in Initialize from a sibling component, so it is null until that coroutine has
    /// started.
    /// </summary>
    public IconRegistry IconRegistry { get; private set; }

    public WholesalePanel wholesalePanel;

    public AlchemyView alchemyView;
    public Button alchemyButton;

    public ConstructionButtonPanel constructionButtons;
    public AssignWorkerPanel assignWorkerPanel;
    public NotificationPanel notificationPanel;
    public ConfirmDialog confirmDialog;
    public Image testSprite;

    public PauseMenuPanel menuPanel;
    public GameSettingsPanel settingsPanel;
    public CreditsPanel creditsPanel;

    public LedgerPanel ledgerPanel;
    public BottleIconManager bottleIconManager;

    public ResearchTree researchTree;

    public Newspaper newspaper;

    public NotificationDialogue notificationDialogue;
    public TargetCamera targetCamera;

    public Image saveIcon;

    /// <summary>
    /// Seconds the loading overlay takes to fade to opaque at the start of the end scene.
    /// </summary>
    public float fadeOutToEndSceneDuration;

    public WorkerPopupPanel workerPopupPanel;
    public WorkerPromotionPanel workerPromotion;
    public WorkerAssignment workerAssignment;

    public BankModule bankModule;

	// Canvases
    public Canvas loadingOverlayCanvas;
    /// <summary>
    /// These four canvases are toggled together by ShowUICanvases and ShowOverlayCanvases.
    /// </summary>
    private GameObject _topUICanvas;
    private GameObject _infoModeCanvas;
    private GameObject _timePanelCanvas;
    private GameObject _constructionCanvas;

    private Camera _mainCamera;
    public Camera MainCamera => _mainCamera;
    private Camera _backgroundCamera;
    /// <summary>
    /// Unshaken, clamped base position of the main camera; MoveCamera offsets from this instead of
    /// from the transform, so the shake offset does not build into the base.
    /// </summary>
    private Vector3 _cameraPosition;

    /// <summary>
    /// Written only by the punch tween in ShakeScreen and added to the camera position at the end
    /// of Update.
    /// </summary>
    private Vector3 _screenShakeOffset = Vector3.zero;
    private Tweener _shakeTween;
    private Camera _skyCamera;
    /// <summary>
    /// World-space cursor position, refreshed in Update unless the console, alchemy view or
    /// research tree is open, so it can lag behind while those are visible.
    /// </summary>
    private Vector3 _mousePosition;

    private bool _isOverGameObject;
    public static Vector2 ReferenceResolution => _referenceResolution;

    private Coroutine _saveIconRoutine;

    /// <summary>
    /// Kept so ReturnFromEndScene can unload the scene StartEndScene loaded.
    /// </summary>
    private AsyncOperationHandle<SceneInstance> _endScene;
    /// <summary>
    /// Held from Initialize until Shutdown releases the preloaded assets.
    /// </summary>
    private AsyncOperationHandle _preloadHandle;

    // Panels
    private Dictionary<GameObject, ActivePanel> _panels;        // list of all active entity panels, to track and auto hide them
    private GameObject _currentPopup;							// entity of current popup

    /// <summary>
    /// Changed only through SetState, which also fires OnStateChanged.
    /// </summary>
    private UIState _state = UIState.None;
    public UIState State => _state;
    public Action<UIState> OnStateChanged;

    /// <summary>
    /// Gates checked by this class and other callers; OnBeforeLoad clears only BlockPopups and
    /// BlockEntityPanels, while the end-scene methods set and clear all five.
    /// </summary>
    public bool BlockPopups { get; set; } = false;
    public bool BlockEntityPanels { get; set; } = false;
    public bool BlockTimeControl { get; set; } = false;
    public bool BlockCameraControls { get; set; } = false;
    public bool BlockPauseMenu { get; set; } = false;

    /// <summary>
    /// The single universal panel; ShowUIPanel hides the previous one before replacing it, so at
    /// most one is tracked.
    /// </summary>
    public MonoUIPanel ActiveMonoPanel { get; set; }

    /// <summary>
    /// Reused by both zoom handlers so each raycast does not allocate a new list.
    /// </summary>
    private List<RaycastResult> _raycastResults = new List<RaycastResult>();

    public List<InventoryFilterFound> inventoryFilters = new List<InventoryFilterFound>();

    public bool IsPointerOverGameObject => _isOverGameObject;

    /// <summary>
    /// GameObject.Find returns null for a missing name, so a renamed camera or canvas fails here
    /// with a NullReferenceException. Seeding _cameraPosition keeps the first MoveCamera from
    /// jumping away from the scene's placement.
    /// </summary>
    private void Awake()
    {
        GameManager.AssetManager.RegisterInitializer(Initialize);

        _mainCamera = GameObject.Find("Main Camera").GetComponent<Camera>();
        _backgroundCamera = GameObject.Find("Background Camera").GetComponent<Camera>();
        _skyCamera = GameObject.Find("Sky Camera").GetComponent<Camera>();

        _topUICanvas = GameObject.Find("TopUIPanelCanvas");
        _infoModeCanvas = GameObject.Find("InfoModeCanvas");
        _timePanelCanvas = GameObject.Find("TimePanelCanvas");
        _constructionCanvas = GameObject.Find("ConstructionUICanvas");

        _cameraPosition = _mainCamera.transform.position;
    }

	/// <summary>
	/// Registered with the asset manager in Awake and run as a coroutine. The asset preload and
	/// icon registry load start first and run alongside the synchronous setup calls; the two yields
	/// at the end hold the caller until both have finished.
	/// </summary>
	public IEnumerator Initialize()
    {
        Debug.Log("UIManager.Initialize");

        notificationDialogue = DialogueManager.Instance.GetComponent<NotificationDialogue>();

        _panels = new Dictionary<GameObject, ActivePanel>();

        // Union merge loads every GameObject tagged with either key, not only those that carry
        // both.
        _preloadHandle = Addressables.LoadAssetsAsync<GameObject>(new List<string> { "Preload", "UIPanel" }, null, Addressables.MergeMode.Union);

        IconRegistry = GetComponent<IconRegistry>();
        Coroutine _iconHandle = StartCoroutine(IconRegistry.Initialize());

        bottleIconManager.Initialize();

        bankModule.Initialize();

        // Hooks OnBeforeLoad so that every save load first tears down the UI this class knows
        // about.
        GameManager.SaveManager.AddPreLoadCallback(OnBeforeLoad);

        creditsPanel = FindObjectOfType<CreditsPanel>();

        ledgerPanel.StartupInitializers();

        yield return _preloadHandle;

        yield return _iconHandle;
    }

    /// <summary>
    /// Releases what Initialize acquired; calling it before Initialize has set _preloadHandle and
    /// IconRegistry would leave nothing valid to release.
    /// </summary>
    public void Shutdown()
    {
        Addressables.Release(_preloadHandle);
        IconRegistry.Shutdown();
    }

    /// <summary>
    /// Clears every kind of open UI before a load, so no panel keeps pointing at entities from the
    /// old world. The block flags are reset first, so entity panels can open again after loading.
    /// </summary>
    private void OnBeforeLoad(EntityManager manager)
    {
        // Universal panel
        if (ActiveMonoPanel != null)
        {
            ActiveMonoPanel.Hide();
            ActiveMonoPanel = null;
        }

        // Popups
        foreach (Transform child in popupCanvas)
        {
            // Prefab popups are not tracked in _panels, so they are found by scanning the popup
            // canvas children; children without the component are skipped.
            var popup = child.GetComponent<MonoPrefabPopupPanel>();
            if (popup != null)
            {
                popup.Hide();
            }
        }

        ledgerPanel.popupManager.HideAllPopups();

        BlockEntityPanels = false;
        BlockPopups = false;
        HideAllEntityPanels();

        // Ledger
        ledgerPanel.Hide();

        // Dialogue
        DialogueManager.StopConversation();
    }

    /// <summary>
    /// Converts the world-space mouse position from the last Update into a tile coordinate.
    /// </summary>
    public Vector3Int GetMouseTile()
    {
        return House.WorldToTile(_mousePosition);
    }

    /// <summary>
    /// Snaps to half-unit steps by doubling, truncating toward zero and halving: x = 3.7 gives 7.4,
    /// then 7, then 3.5; x = -1.3 gives -2.6, then -2, then -1.0. The z component is always 2 / 2 =
    /// 1.
    /// </summary>
    public Vector3 GetMouseHalfTile()
    {
        return new Vector3(
            (int) (_mousePosition.x * 2),
            (int) (_mousePosition.y * 2),
            2) / 2;
    }

    /// <summary>
    /// Construction state disables the alchemy button. Every other state hides the construction
    /// buttons and re-enables it. Listeners are notified after these changes.
    /// </summary>
    public void SetState(UIState state)
    {
        _state = state;
        if (_state == UIState.Construction)
        {
            alchemyButton.interactable = false;
        }
        else
        {
            constructionButtons.Hide();
            alchemyButton.interactable = true;
        }
        OnStateChanged?.Invoke(state);
    }

    /// <summary>
    /// The checks run in priority order. Blocked, settings-open, not-running or dialogue states
    /// ignore the key. An open worker assignment or active construction consumes it as a cancel.
    /// Otherwise the pause menu toggles, unless the main menu sub-panel or a modal dialog is open.
    /// </summary>
    public void OnPauseKey(InputAction.CallbackContext ctx)
    {
        if (BlockPauseMenu)
        {
            return;
        }

        if (settingsPanel.IsVisible || !GameManager.IsGameRunning)
        {
            return;
        }

        if (DialogueManager.IsConversationActive || notificationDialogue.IsVisible)
        {
            return;
        }

        if (GameManager.WorkerAssignmentManager.IsVisible)
        {
            GameManager.WorkerAssignmentManager.Cancel();
            return;
        }

        if (GameManager.ConstructionManager.IsActive)
        {
            GameManager.ConstructionManager.OnCancelKey(ctx);
            return;
        }

        if (menuPanel.mainMenuPanel.IsVisible || modalDialogCanvas.gameObject.activeSelf)
        {
            return;
        }

        if (!menuPanel.IsVisible)
        {
            menuPanel.Show();
        }
        else
        {
            menuPanel.Hide(false);
        }
    }

    public void Update()
    {
        // Cached once per frame for IsPointerOverGameObject, before the early return, so it stays
        // current even while the full-screen views are open.
        _isOverGameObject = EventSystem.current.IsPointerOverGameObject();

        // While any of these views is open, mouse tracking, hotkeys, camera movement and the shake
        // offset are all skipped for the frame.
        if (LuaConsole.Instance.IsVisible || alchemyView.IsVisible || researchTree.IsVisible)
        {
            return;
        }

        _mousePosition = _mainCamera.ScreenToWorldPoint(Mouse.current.position.ReadValue());

        // Digit keys act on release, and only the first released digit in 0–9 order is handled in
        // a frame; holding Shift turns a save into a load.
        if (!BlockCameraControls && !BlockTimeControl)
        {
            if (Keyboard.current.digit0Key.wasReleasedThisFrame)
            {
                SaveOrLoadGame(0);
            }
            else if (Keyboard.current.digit1Key.wasReleasedThisFrame)
            {
                SaveOrLoadGame(1);
            }
            else if (Keyboard.current.digit2Key.wasReleasedThisFrame)
            {
                SaveOrLoadGame(2);
            }
            else if (Keyboard.current.digit3Key.wasReleasedThisFrame)
            {
                SaveOrLoadGame(3);
            }
            else if (Keyboard.current.digit4Key.wasReleasedThisFrame)
            {
                SaveOrLoadGame(4);
            }
            else if (Keyboard.current.digit5Key.wasReleasedThisFrame)
            {
                SaveOrLoadGame(5);
            }
            else if (Keyboard.current.digit6Key.wasReleasedThisFrame)
            {
                SaveOrLoadGame(6);
            }
            else if (Keyboard.current.digit7Key.wasReleasedThisFrame)
            {
                SaveOrLoadGame(7);
            }
            else if (Keyboard.current.digit8Key.wasReleasedThisFrame)
            {
                SaveOrLoadGame(8);
            }
            else if (Keyboard.current.digit9Key.wasReleasedThisFrame)
            {
                SaveOrLoadGame(9);
            }
            
        }

        if (!BlockCameraControls)
        {
            // When both maps are enabled, MainView's values are read and Construction's are
            // ignored.
            if (GameManager.Input.Actions.MainView.enabled || GameManager.Input.Actions.Construction.enabled)
            {
                var move = Vector2.zero;
                var zoom = 0f;
                if (GameManager.Input.Actions.MainView.enabled)
                {
                    move = GameManager.Input.Actions.MainView.Move.ReadValue<Vector2>();
                    zoom = GameManager.Input.Actions.MainView.Zoom.ReadValue<float>();
                }
                else if (GameManager.Input.Actions.Construction.enabled)
                {
                    move = GameManager.Input.Actions.Construction.Move.ReadValue<Vector2>();
                    zoom = GameManager.Input.Actions.Construction.Zoom.ReadValue<float>();
                }
                // Runs even with zero movement, so the camera is re-clamped every frame and the
                // transform is reset to _cameraPosition before the shake offset is added.
                MoveCamera(move);
                if (zoom != 0)
                {
                    OnZoomKey(zoom);
                }
            }
        }

        // Apply screen shake.
        _mainCamera.transform.position += _screenShakeOffset;
    }

    /// <summary>
    /// Does nothing while saving and loading are disabled, as during the end scene. Slot 3, for
    /// example, maps to SavedGame_3.sav in the persistent data folder.
    /// </summary>
    public void SaveOrLoadGame(int slot)
    {
        if (!GameManager.SaveManager.EnableSaveLoad)
        {
            return;
        }

        var saveFile = Path.Combine(Application.persistentDataPath, string.Format("SavedGame_{0}.sav", slot));

        if (Keyboard.current.shiftKey.isPressed)
        {
            Debug.Log("*** LOAD " + slot);
            GameManager.SaveManager.Load(saveFile, OnGameLoaded);
        }
        else
        {
            Debug.Log("*** SAVE " + slot);
            GameManager.SaveManager.Save(saveFile, false, false, false);
        }
    }

    /// <summary>
    /// A successful load resets the ledger; any other result shows the save manager's error dialog.
    /// </summary>
    private void OnGameLoaded(SaveManager.LoadGameResult result)
    {
        if (result.Result == SaveManager.Result.Ok)
        {
            GameManager.UIManager.ledgerPanel.ResetLedger();
        }
        else
        {
            GameManager.SaveManager.ShowLoadErrorDialog(result);
        }
    }

    /// <summary>
    /// Scrolling up gives a positive y, which the negation turns into a smaller orthographic size,
    /// so the view zooms in. The value is scaled by the configured sensitivity and frame time.
    /// </summary>
    public void OnScrollWheel(InputAction.CallbackContext ctx)
    {
        if (!GameManager.IsGameRunning)
        {
            return;
        }

        if (EventSystem.current == null)
        {
            return;
        }

        if (alchemyView.IsVisible || researchTree.IsVisible)
        {
            return;
        }

        if (!GameManager.Input.Actions.MainView.enabled && !GameManager.Input.Actions.Construction.enabled)
        {
            return;
        }

        // Any UI element under the cursor tagged "Block Zoom" or carrying a ScrollRect cancels the
        // zoom, so scrolling a list does not also zoom the world.
        var pointer = new PointerEventData(EventSystem.current) { pointerId = -1 };
        pointer.position = Input.mousePosition;
        EventSystem.current.RaycastAll(pointer, _raycastResults);
        foreach (var result in _raycastResults)
        {
            if (result.gameObject.CompareTag("Block Zoom") || result.gameObject.GetComponent<ScrollRect>() != null)
            {
                return;
            }
        }

        ChangeCameraZoom(-ctx.ReadValue<Vector2>().y * GameManager.Config.camera.scrollWheelSensitivity * Time.deltaTime);
    }

    /// <summary>
    /// Called from Update with the action map's zoom axis. Unlike the scroll wheel, the value is
    /// not negated, and the action-map check is left to Update.
    /// </summary>
    public void OnZoomKey(float zoom)
    {
        if (!GameManager.IsGameRunning)
        {
            return;
        }

        if (EventSystem.current == null)
        {
            return;
        }

        if (alchemyView.IsVisible || researchTree.IsVisible)
        {
            return;
        }

        var pointer = new PointerEventData(EventSystem.current) { pointerId = -1 };
        pointer.position = Input.mousePosition;
        EventSystem.current.RaycastAll(pointer, _raycastResults);
        foreach (var result in _raycastResults)
        {
            if (result.gameObject.CompareTag("Block Zoom") || result.gameObject.GetComponent<ScrollRect>() != null)
            {
                return;
            }
        }

        ChangeCameraZoom(zoom * GameManager.Config.camera.zoomKeySensitivity * Time.deltaTime);
    }

    /// <summary>
    /// zoomLevel is 0 at the minimum orthographic size and 1 at the maximum. Pan speed scales by 1
    /// + zoomLevel * cameraMoveZoomFactor; with a factor of 2, a half-zoomed-out camera (0.5) pans
    /// twice as fast as a fully zoomed-in one.
    /// </summary>
    public void MoveCamera(Vector2 move)
    {
        var config = GameManager.Config;
        var zoomLevel = Mathf.InverseLerp(config.camera.cameraSizeMin, config.camera.cameraSizeMax, _mainCamera.orthographicSize);
        // Dragging with the middle or right button replaces the keyboard or stick vector with the
        // mouse delta, with optional per-axis inversion from config.
        if (Mouse.current.middleButton.isPressed || Mouse.current.rightButton.isPressed)
        {
            move = Mouse.current.delta.ReadValue() * GameManager.Config.ui.middleMouseSensitivity;
            if (GameManager.Config.ui.middleMouseInvertX) move.x = -move.x;
            if (GameManager.Config.ui.middleMouseInvertY) move.y = -move.y;
        }

        var movement = new Vector3(move.x, move.y) * config.camera.cameraMoveSensitivity * Time.deltaTime * (1f + (zoomLevel * config.camera.cameraMoveZoomFactor));
        var targetPos = _cameraPosition + movement;

        SetCameraPosition(targetPos, zoomLevel);

        // Tutorial graphics refresh only on frames with actual movement input.
        if (move != Vector2.zero)
        {
            GameManager.Tutorial.Graphics.UpdateGraphicsDelayed();
        }
    }

    /// <summary>
    /// A zoomLevel of 0 is treated as "not given" and recomputed from the current orthographic
    /// size; a true level of 0 also comes out of that recomputation as 0.
    /// </summary>
    public void SetCameraPosition(Vector3 pos, float zoomLevel = 0f)
    {
        var config = GameManager.Config;
        if (zoomLevel == 0)
        {
            zoomLevel = Mathf.InverseLerp(config.camera.cameraSizeMin, config.camera.cameraSizeMax, _mainCamera.orthographicSize);
        }

        var bounds = GameManager.HouseSceneManager.Scene.cameraWorldBounds;

        // Bounds widen by the full adjustment when fully zoomed in (zoomLevel 0) and not at all
        // when fully zoomed out (zoomLevel 1); at 0.25 each side grows by 75% of the configured
        // amount.
        bounds.xMin -= GameManager.Config.camera.boundsZoomAdjustmentX * (1f - zoomLevel);
        bounds.xMax += GameManager.Config.camera.boundsZoomAdjustmentX * (1f - zoomLevel);
        bounds.yMin -= GameManager.Config.camera.boundsZoomAdjustmentY * (1f - zoomLevel);
        bounds.yMax += GameManager.Config.camera.boundsZoomAdjustmentY * (1f - zoomLevel);

        pos.x = Mathf.Clamp(pos.x, bounds.min.x, bounds.max.x);
        pos.y = Mathf.Clamp(pos.y, bounds.min.y, bounds.max.y);
        _mainCamera.transform.position = pos;
        _cameraPosition = pos;

        // The background camera follows x exactly and y by a config factor; its depth moves from
        // backgroundCameraZMax toward backgroundCameraZMin as the view zooms out, for a parallax
        // effect.
        var pos2 = _backgroundCamera.transform.position;
        pos2.x = _mainCamera.transform.position.x;
        pos2.y = _mainCamera.transform.position.y * config.camera.backgroundCameraYFollow;
        pos2.z = Mathf.Lerp(config.camera.backgroundCameraZMax, config.camera.backgroundCameraZMin, zoomLevel);
        _backgroundCamera.transform.position = pos2;

        // The sky camera follows horizontally only.
        var pos3 = _skyCamera.transform.position;
        pos3.x = _mainCamera.transform.position.x;
        _skyCamera.transform.position = pos3;
    }

    /// <summary>
    /// A new shake is ignored while one is still running, so overlapping shakes do not stack. The
    /// punch is vertical only, with 10 vibrations and elasticity 1, after the optional delay.
    /// </summary>
    public void ShakeScreen(float magnitude, float duration, float delay = 0f)
    {
        if (_shakeTween != null && _shakeTween.IsActive())
        {
            return;
        }

        _shakeTween = DOTween.Punch(
            () => _screenShakeOffset,
            val => _screenShakeOffset = val,
            new Vector3(0f, magnitude, 0f),
            duration, 10, 1f).SetDelay(delay);
    }

    /// <summary>
    /// Keeps the world point under the cursor fixed on screen. For example, size 5 and aspect 2
    /// give a 20×10 view; a cursor 4 units right of centre has ratio 0.2. After zooming to size 4
    /// the view is 16×8, so the camera is placed 3.2 units left of that world point. Clamping in
    /// SetCameraPosition can still shift it near the bounds.
    /// </summary>
    public void ChangeCameraZoom(float change)
    {
        var mousePos = (Vector3)Mouse.current.position.ReadValue();
        var mouseWorldPos = _mainCamera.ScreenToWorldPoint(mousePos);
        var viewSize = new Vector3(
            _mainCamera.orthographicSize * 2 * _mainCamera.aspect,
            _mainCamera.orthographicSize * 2);
        var viewRatio = new Vector3(
            (mouseWorldPos.x - _mainCamera.transform.position.x) / viewSize.x,
            (mouseWorldPos.y - _mainCamera.transform.position.y) / viewSize.y,
            0f);

        SetCameraZoom(_mainCamera.orthographicSize + change);

        var viewSize2 = new Vector3(
            _mainCamera.orthographicSize * 2 * _mainCamera.aspect,
            _mainCamera.orthographicSize * 2);
        SetCameraPosition(mouseWorldPos - new Vector3(viewRatio.x * viewSize2.x, viewRatio.y * viewSize2.y));

        GameManager.Tutorial.Graphics.UpdateGraphicsDelayed();
    }

    /// <summary>
    /// Size is clamped to the configured range, so a change past either limit stops at the limit.
    /// </summary>
    public void SetCameraZoom(float zoom)
    {
        _mainCamera.orthographicSize = Mathf.Clamp(zoom, GameManager.Config.camera.cameraSizeMin, GameManager.Config.camera.cameraSizeMax);
        GameManager.Tutorial.Graphics.UpdateGraphicsDelayed();
    }

    public void OnLedgerButton()
    {
        ToggleLedger();
    }

    /// <summary>
    /// Opening closes the universal panel and all entity panels first. It is refused while the
    /// alchemy view or research tree is visible; closing is always allowed.
    /// </summary>
    public void ToggleLedger()
    {
        if (ledgerPanel.IsVisible)
        {
            ledgerPanel.Hide();
        }
        else
        {
            if (!alchemyView.IsVisible && !researchTree.IsVisible)
            {
                HideUIPanels();
                HideAllEntityPanels();
                ledgerPanel.Show(false);
            }
        }
    }

    public void OnWholesalesButton()
    {
        if (wholesalePanel.IsVisible)
        {
            wholesalePanel.Hide();
        }
        else
        {
            wholesalePanel.Show();
        }
    }

    /// <summary>
    /// Ignored until GameManager reports initialization, so early button presses do nothing.
    /// </summary>
    public void OnAlchemyButton()
    {
        if (!GameManager.IsInitialized)
        {
            return;
        }

        if (alchemyView.IsVisible)
        {
            alchemyView.Hide();
        }
        else
        {
            alchemyView.Show();
        }
    }

    public void OnMenuButton()
    {
        if (!GameManager.IsInitialized)
        {
            return;
        }

        menuPanel.Show();
    }

    /// <summary>
    /// Unless keepDimmer is set, the dimmer is shown here and hidden again before the caller's
    /// callback runs. Pass true when an outer dialog already owns the dimmer.
    /// </summary>
    public void ShowConfirmDialog(string title, string details, string confirm, string cancel,
        Action<ConfirmDialogResult> callback, bool keepDimmer = false)
    {
        if (!keepDimmer)
        {
            ShowModalDimmer(true);
        }

        confirmDialog.Title = title;
        confirmDialog.Details = details;
        confirmDialog.ConfirmButtonText = confirm;
        confirmDialog.CancelButtonText = cancel;
        confirmDialog.Show(delegate(ConfirmDialogResult result)
        {
            if (!keepDimmer)
            {
                ShowModalDimmer(false);
            }

            callback?.Invoke(result);
        });
    }

    /// <summary>
    /// Showing pauses game time only if it is not already paused. The fade starts only when the
    /// canvas is inactive, so repeated show calls do not restart it. Hiding resumes time once the
    /// fade ends whenever pauseResume is true, without checking whether the matching show paused
    /// it.
    /// </summary>
    public void ShowModalDimmer(bool show, bool pauseResume = true)
    {
        if (show)
        {
            if (pauseResume)
            {
                var gameTimeSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
                if (!gameTimeSystem.IsPaused)
                {
                    gameTimeSystem.PauseGame(true);
                }
            }

            if (!modalDialogCanvas.gameObject.activeSelf)
            {
                modalDialogCanvas.gameObject.SetActive(true);
                modalDialogDimmer.color = new Color(0.125f, 0.125f, 0.125f, 0f);
                modalDialogDimmer.DOFade(0.5f, 0.3f);
            }
        }
        else
        {
            modalDialogDimmer.DOFade(0, 0.3f).OnComplete(delegate
            {
                modalDialogCanvas.gameObject.SetActive(false);
                if (pauseResume)
                {
                    World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();
                }
            });
        }
    }

    /// <summary>
    /// Returns the fade tween so callers can wait on it. Showing fades from clear to opaque; hiding
    /// starts from solid black and deactivates the canvas when the fade completes.
    /// </summary>
    public Tweener ShowLoadingOverlay(bool show, float fadeDuration)
    {
        var overlay = loadingOverlayCanvas.transform.Find("Overlay").GetComponent<Image>();

        if (show)
        {
            loadingOverlayCanvas.gameObject.SetActive(true);
            overlay.color = Color.clear;
            return overlay.DOFade(1f, fadeDuration);
        }
        else
        {
            loadingOverlayCanvas.gameObject.SetActive(true);
            overlay.color = Color.black;
            return overlay.DOFade(0f, fadeDuration).OnComplete(delegate
            {
                loadingOverlayCanvas.gameObject.SetActive(false);
            });
        }
    }

    /// <summary>
    /// Same as ShowUICanvases, but also toggles the popup canvas.
    /// </summary>
    public void ShowOverlayCanvases(bool show)
    {
        popupCanvas.gameObject.SetActive(show);
        _topUICanvas.SetActive(show);
        _infoModeCanvas.SetActive(show);
        _timePanelCanvas.SetActive(show);
        _constructionCanvas.SetActive(show);
    }

    public void ShowLoadingSpinner(bool show)
    {
        loadingSpinner.SetActive(show);
    }

    /// <summary>
    /// Dimming here always uses the default pause behaviour, and camera, time and info-mode input
    /// are blocked for as long as the mode is on.
    /// </summary>
    public void SetModalDialogMode(bool enabled)
    {
        ShowModalDimmer(enabled);
        BlockCameraControls = enabled;
        BlockTimeControl = enabled;
        GameManager.InfoMode.BlockInfoMode(enabled);
    }

    public bool IsModalDimmerActive()
    {
        return modalDialogCanvas.gameObject.activeSelf;
    }

    public void ShowUICanvases(bool show)
    {
        _topUICanvas.SetActive(show);
        _infoModeCanvas.SetActive(show);
        _timePanelCanvas.SetActive(show);
        _constructionCanvas.SetActive(show);
    }

    /// <summary>
    /// The previous panel is only hidden, not shown; the caller is expected to show the new panel.
    /// </summary>
    public void ShowUIPanel(MonoUIPanel panel)
    {
        ActiveMonoPanel?.Hide();
        ActiveMonoPanel = panel;
    }

    public void HideUIPanels()
    {
        ActiveMonoPanel?.Hide();
    }

    /// <summary>
    /// Returns null when panels are blocked, a conversation is active, or the object already has a
    /// panel. The current popup is hidden before that duplicate check. The prefab is instanced
    /// synchronously with WaitForCompletion, so this call blocks until the instance exists.
    /// </summary>
    public EntityUIPanel ShowEntityPanel(Entity entity, GameObject obj, AssetReference prefab, UIPanelOptions options)
    {
        if (BlockEntityPanels || DialogueManager.IsConversationActive)
        {
            return null;
        }

        // Ensure only one popup is visible at a time; don't hide itself
        if (_currentPopup != null && _panels.ContainsKey(_currentPopup))
        {
            _panels[_currentPopup].panel.Hide();
        }

        // Ensure panel does not already exist for this object
        if (_panels.ContainsKey(obj))
        {
            return null;
        }

        var panelObj = Addressables.InstantiateAsync(prefab, null, false, true).WaitForCompletion();
        panelObj.transform.SetParent(popupCanvas);
        _currentPopup = obj;

        // Grabbing the script in the prefab panel template
        var panel = panelObj.GetComponent<EntityUIPanel>();
        // The entry is keyed by the world object and keeps the instance so OnEntityPanelHide can
        // release it through Addressables.
        _panels.Add(obj, new ActivePanel() {panel = panel, panelObject = panelObj});
        panel.PanelOptions = options;
        panel.OnHide = OnEntityPanelHide;
        panel.Show(entity, obj, popupCanvas);

        return panel;
    }

    /// <summary>
    /// Iterating a copy keeps the loop valid if a Hide call removes entries through
    /// OnEntityPanelHide. The dictionary is cleared afterwards in any case.
    /// </summary>
    public void HideAllEntityPanels()
    {
        foreach (var panel in new List<ActivePanel>(_panels.Values))
        {
            panel.panel.Hide();
        }
        _panels.Clear();
    }

    /// <summary>
    /// Only hides the panel; removing the entry and releasing the instance are left to
    /// OnEntityPanelHide.
    /// </summary>
    public void HideEntityPanel(GameObject obj)
    {
        if (_currentPopup == obj)
        {
            _currentPopup = null;
        }

        if (_panels.ContainsKey(obj))
        {
            _panels[obj].panel.Hide();
        }
    }

    /// <summary>
    /// Wired as each entity panel's OnHide. It clears ActiveMonoPanel when it refers to this panel,
    /// then releases the addressable instance and drops the entry, so a later ShowEntityPanel for
    /// the same object can create a fresh panel.
    /// </summary>
    public void OnEntityPanelHide(GameObject obj)
    {
        if (_panels.ContainsKey(obj))
        {
            if (ActiveMonoPanel == _panels[obj].panel)
            {
                ActiveMonoPanel = null;
            }
            _panels[obj].panel.Hide();
            Addressables.ReleaseInstance(_panels[obj].panelObject);
            _panels.Remove(obj);
        }
    }

    /// <summary>
    /// Starts the blink only when none is running; the routine clears the handle itself when it
    /// ends.
    /// </summary>
    public void ShowSaveIcon()
    {
        if (_saveIconRoutine == null)
        {
            _saveIconRoutine = StartCoroutine(BlinkSaveIcon());
        }
    }

    /// <summary>
    /// Fades in over 0.3 s, then pulses between full and 0.3 alpha. It stays for at least one
    /// second and until no save is in progress, then fades out over 0.3 s and hides.
    /// </summary>
    private IEnumerator BlinkSaveIcon()
    {
        saveIcon.gameObject.SetActive(true);
        saveIcon.color = new Color(1f, 1f, 1f, 0f);
        var endTime = Time.time + 1f;

        Sequence seq = DOTween.Sequence();
        seq.Append(saveIcon.DOFade(1, 0.3f));
        seq.Append(saveIcon.DOFade(0.3f, 1f).SetLoops(-1, LoopType.Yoyo));
        while (Time.time < endTime || GameManager.SaveManager.IsSaveInProgress())
        {
            yield return null;
        }

        seq.Kill();
        yield return saveIcon.DOFade(0, 0.3f).WaitForCompletion();

        saveIcon.gameObject.SetActive(false);
        _saveIconRoutine = null;
    }

    public GameObject VIPPotionSelectionPanelPrefab;
    private VIPPotionSelectionPanel _VIPPotionSelectionPanel;
    /// <summary>
    /// The panel is instanced once and reused on later calls. If the prefab lacks the component,
    /// the method returns without showing anything. Show runs before Initialize receives the new
    /// data.
    /// </summary>
    public void SpawnVIPPotionSelectionPanel(List<InventoryUnit> data, int amount, bool forceSelection = false, Action<List<InventoryUnit>> onPotionsSelected = null)
    {
        if (_VIPPotionSelectionPanel == null)
        {
            GameObject VIPPotionSelectionPanel = Instantiate(VIPPotionSelectionPanelPrefab, popupCanvas);
            _VIPPotionSelectionPanel = VIPPotionSelectionPanel.GetComponent<VIPPotionSelectionPanel>();
            if (_VIPPotionSelectionPanel == null)
            {
                return;
            } 
        }
        
        _VIPPotionSelectionPanel.Show();

        _VIPPotionSelectionPanel.Initialize(data, amount, forceSelection, onPotionsSelected);
    }

    /// <summary>
    /// Unlike entity panels, these are not tracked in _panels; OnBeforeLoad finds them by scanning
    /// the popup canvas. Passing false to SetParent keeps the prefab's local layout.
    /// </summary>
    public MonoPrefabPopupPanel ShowMonoPrefabPopupPanel(Entity entity, GameObject obj, AssetReference prefab)
    {
        if (DialogueManager.IsConversationActive)
        {
            return null;
        }
        var panelObj = Addressables.InstantiateAsync(prefab, null, false, true).WaitForCompletion();
        panelObj.transform.SetParent(popupCanvas, false);

        // Grabbing the script in the prefab panel template
        var panel = panelObj.GetComponent<MonoPrefabPopupPanel>();
        panel.Show(entity, obj, popupCanvas);

        return panel;
    }

    /// <summary>
    /// Must run as a coroutine. Every input gate, save/load and the running flag are turned off
    /// first, and the game is paused. The overlay fades to opaque, then waits three more seconds
    /// before the game cameras are turned off. The end scene then loads additively, and its
    /// EndSceneManager is started with the given skin.
    /// </summary>
    public IEnumerator StartEndScene(string regentSkin)
    {
        // Disable input
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);
        BlockCameraControls = true;
        BlockTimeControl = true;
        BlockPopups = true;
        BlockEntityPanels = true;
        BlockPauseMenu = true;
        GameManager.SaveManager.EnableSaveLoad = false;
        GameManager.IsGameRunning = false;

        // Music fade out and change
        AudioManager.SetGameState("Throne_Room");
        AudioManager.SetSubMusicState("Throne_Room_Internal");

        // Loading overlay
        var loading = ShowLoadingOverlay(true, fadeOutToEndSceneDuration);
        yield return loading.WaitForCompletion();
        yield return new WaitForSeconds(3f);

        // Deactivate cameras
        _mainCamera.enabled = false;
        _backgroundCamera.enabled = false;

        // Load end scene
        _endScene = Addressables.LoadSceneAsync("Scenes/End Scene", LoadSceneMode.Additive, activateOnLoad: true, priority: 100);
        yield return _endScene;
        FindObjectOfType<EndSceneManager>().StartScene(regentSkin);
    }

    /// <summary>
    /// Reverses StartEndScene using the stored scene handle, so it is valid only after that
    /// coroutine has loaded the scene. The balloons are instanced without waiting for them. Input
    /// gates and save/load are re-enabled last, after the cameras, canvases, overlay fade, time and
    /// music are restored.
    /// </summary>
    public IEnumerator ReturnFromEndScene()
    {
        Debug.Log("ReturnFromEndScene");
        GameManager.IsGameRunning = true;

        // Instantiate the balloons
        Addressables.InstantiateAsync("EndSceneBalloons", null, false, true);

        // Unload end scene
        var end = Addressables.UnloadSceneAsync(_endScene);
        yield return end;

        // Reactivate cameras
        _mainCamera.enabled = true;
        _backgroundCamera.enabled = true;

        // Make sure all canvases are on
        GameManager.UIManager.ShowOverlayCanvases(true);

        // Remove loading overlay
        ShowLoadingOverlay(false, 1f);

        // Resume and restore game
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();
        AudioManager.SetGameState("MainSession");
        AudioManager.SetCurrentTimeOfDay();

        // Enable input
        BlockCameraControls = false;
        BlockTimeControl = false;
        BlockPopups = false;
        BlockEntityPanels = false;
        BlockPauseMenu = false;
        GameManager.SaveManager.EnableSaveLoad = true;
    }

    /// <summary>
    /// Pairs a panel's script with its root instance, which is what Addressables.ReleaseInstance
    /// needs.
    /// </summary>
    private class ActivePanel
    {
        public EntityUIPanel panel;
        public GameObject panelObject;
    }

    /// <summary>
    /// Exposed through the static ReferenceResolution property.
    /// </summary>
    private static Vector2 _referenceResolution = new Vector2(1920, 1080);
}
