/*
 * Drives the ledger window: Show and Hide manage visibility, sound and the Cancel/PauseMenu
 * bindings, while a row of Toggles picks one of eight pages, each backed by a GameObject in
 * ledgerPanels and a page panel component. A toggle turning on reaches SetToggle, which calls
 * SetMode to activate the matching page object and ChangeMode to initialize its panel and set the
 * tutorial bark states of the other pages. While shown, a coroutine refreshes the active page's
 * panel every five seconds, or at once on request for the Potions page. Both ledgerPanels and
 * Toggles are indexed by Mode's integer value, so their order must follow the enum.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Toggle = UnityEngine.UI.Toggle;

public class LedgerPanel : MonoBehaviour, IHideable, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Current page; its integer value indexes ledgerPanels and Toggles.
    /// </summary>
    private Mode _mode;
    /// <summary>
    /// False until the first Show wires the toggle listeners; later shows skip Initialize.
    /// </summary>
    private bool _isInitialized;

    public bool IsVisible { get; private set; }
    public bool HasFocus { get; private set; }
    /// <summary>
    /// Set by other code to ask for an immediate refresh; acted on only on the Potions page, and
    /// cleared by UpdateRoutine every frame.
    /// </summary>
    public bool ShouldUpdate { get; set; }
    public float LastUpdateTime => _lastUpdate;

    /// <summary>
    /// Invoked by Hide while IsVisible is still true, before the object is deactivated.
    /// </summary>
    public System.Action OnHide;
    
    public List<GameObject> ledgerPanels = new List<GameObject>();
    public List<Toggle> Toggles = new List<Toggle>();
    public List<LedgerSigilButton> ledgerSigils = new List<LedgerSigilButton>();

    public LedgerRevenuesPanel revenuesPanel;
    public LedgerWorkersPanel workersPanel;
    public LedgerIngredientsPanel ingredientsPanel;
    public LedgerSegmentsPanel segmentsPanel;
    public LedgerProductsPanel productsPanel;
    public LedgerGoalsPanel goalsPanel;
    public LedgerFactionsPanel factionsPanel;
    public LedgerProductionPanel productionPanel;
    public LedgerStickyPopupManager popupManager;

    public LedgerElementManager CurrentManager;
    
    
    public Button pinButton;
    [Header("Unpinned")]
    public SpriteState unpinnedButtonState;
    [Header("Pinned")]
    public SpriteState pinnedButtonState;
    /// <summary>
    /// While true, Cancel and PauseMenu presses no longer hide the ledger and HideOnOutsideClick is
    /// disabled, so only direct Hide calls close it.
    /// </summary>
    public bool IsPinned { get; set; }
    private Coroutine _updateRoutine;
    /// <summary>
    /// Last page picked through a toggle; OpenPreviousLedgerPage reopens it.
    /// </summary>
    private int _previousPage;

    /// <summary>
    /// Set around programmatic page changes so SetToggle skips the button click sound.
    /// </summary>
    private bool _toggleLedger;
    private float _lastUpdate;
    public HideOnOutsideClick hideOnOutsideClick;
    
    public enum Mode
    {
        Revenues,
        Workers,
        Ingredients,
        Segments,
        Potions,
        Goals,
        Factions,
        Production
    }

    /// <summary>
    /// noModeChange skips re-initializing the current page on a repeat show, for callers that
    /// switch pages themselves right after.
    /// </summary>
    public void Show(bool noModeChange = false)
    {
        if (IsVisible)
        {
            return;
        }
        
        AudioManager.PlayAudio("ui_ledger_open",gameObject);
        // Overrides Esc handling and routes PauseMenu to OnCancelKey; Hide undoes both, and these
        // subscriptions must stay paired with its unsubscriptions or OnCancelKey would fire twice
        // per press.
        ToggleEsc(true);
        GameManager.Input.Actions.MainView.Cancel.performed += OnCancelKey;
        
        IsVisible = true;
        gameObject.SetActive(true);

        // The first show wires the toggles and opens Revenues; later shows re-initialize whatever
        // page was last active.
        if (!_isInitialized)
        {
            Initialize();
        }
        else
        {
            if (!noModeChange) ChangeMode();
        }

        // Unity can't start a coroutine on an inactive object, so the refresh loop starts only
        // when the parents are also active; any older loop is stopped first so just one runs.
        if (gameObject.activeInHierarchy)
        {
            if (_updateRoutine != null) StopCoroutine(_updateRoutine);
            _updateRoutine = StartCoroutine(UpdateRoutine());
        }
    }

    public void Hide()
    {
        if (IsVisible)
        {
            AudioManager.PlayAudio("ui_ledger_close",gameObject);
            ToggleEsc(false);
            GameManager.Input.Actions.MainView.Cancel.performed -= OnCancelKey;

            CurrentManager = null;

            // Each toggle turned off reaches SetToggle with false, which changes no page, and
            // leaves every toggle off so the next page-opening call raises a change event.
            for (int i = 0; i < Toggles.Count; i++)
            {
                Toggles[i].isOn = false;
            }
            
            OnHide?.Invoke();
            IsVisible = false;
            HasFocus = false;
            gameObject.SetActive(false);

            if (_updateRoutine != null)
            {
                StopCoroutine(_updateRoutine);
                _updateRoutine = null;
            }
        }
        
        // Runs even when the ledger was already hidden, setting these tutorial bark graphics to
        // fixed states.
        GameManager.Tutorial.SetBarkGraphicState("TB_01.5", 0);
        
        GameManager.Tutorial.SetBarkGraphicState("TB_03B.8", 0);
        
        GameManager.Tutorial.SetBarkGraphicState("TB_04B.1", 0);
        GameManager.Tutorial.SetBarkGraphicState("TB_04B.2", 0);
        GameManager.Tutorial.SetBarkGraphicState("TB_04B.3", 3);
        
        GameManager.Tutorial.SetBarkGraphicState("TB_06A.1", 0);

        GameManager.Tutorial.SetBarkGraphicState("TB_13B.3", 0);
        GameManager.Tutorial.SetBarkGraphicState("TB_13B.4", 2);

        GameManager.Tutorial.SetBarkGraphicState("TB_14B.1", 0);
        GameManager.Tutorial.SetBarkGraphicState("TB_14B.2", 1);
        GameManager.Tutorial.SetBarkGraphicState("TB_14B.3", 1);

        GameManager.Tutorial.SetBarkGraphicState("TB_15B.2", 2);
        GameManager.Tutorial.SetBarkGraphicState("TB_15B.3", 2);
    }

    /// <summary>
    /// Must be called in matched true/false pairs, since each true adds another PauseMenu
    /// subscription.
    /// </summary>
    public void ToggleEsc(bool toggle)
    {
        GameManager.Input.OverrideEsc(toggle);

        if (toggle)
        {
            GameManager.Input.Actions.MainView.PauseMenu.performed += OnCancelKey;
        }
        else
        {
            GameManager.Input.Actions.MainView.PauseMenu.performed -= OnCancelKey;
        }
    }
    /// <summary>
    /// Adds or removes only the Cancel binding; Show already adds one, so enabling it while shown
    /// makes OnCancelKey run twice per press.
    /// </summary>
    public void EnableBindings(bool enable)
    {
        if (enable)
        {
            GameManager.Input.Actions.MainView.Cancel.performed += OnCancelKey;
        }
        else
        {
            GameManager.Input.Actions.MainView.Cancel.performed -= OnCancelKey;
        }
    }

    private IEnumerator UpdateRoutine()
    {
        // Starting five seconds back means the check passes on the first frame where Time.time has
        // moved past its start value, so the page refreshes almost at once.
        _lastUpdate = Time.time - 5;
        while (true)
        {
            // Example: a refresh at 12.0 s sets _lastUpdate to 12.0, so the next timed refresh
            // comes on the first frame after 17.0 s; on the Potions page a ShouldUpdate request
            // skips the wait.
            if ((Time.time > (_lastUpdate + 5)) || ((_mode == Mode.Potions) && ShouldUpdate))
            {
                switch (_mode)
                {
                    case Mode.Ingredients:
                        ingredientsPanel.UpdateRoutine();
                        break;
                    case Mode.Potions:
                        productsPanel.UpdateRoutine();
                        break;
                    case Mode.Revenues:
                        revenuesPanel.UpdateRoutine();
                        break;
                    case Mode.Segments:
                        segmentsPanel.UpdateRoutine();
                        break;
                    case Mode.Workers:
                        workersPanel.UpdateRoutine();
                        break;
                    case Mode.Goals:
                        goalsPanel.UpdateRoutine();
                        break;
                    case Mode.Factions:
                        factionsPanel.UpdateRoutine();
                        break;
                    case Mode.Production:
                        productionPanel.UpdateRoutine();
                        break;
                }
                
                _lastUpdate = Time.time;
            }

            // Cleared after each check, so a request made in another mode is dropped and one made
            // between frames is seen exactly once.
            ShouldUpdate = false;
            yield return null;
        }
    }

    private void Initialize()
    {
        for (int i = 0; i < Toggles.Count; i++)
        {
            // A copy per pass: the lambda would otherwise capture the single loop variable and
            // every toggle would report Toggles.Count.
            var currentI = i;
            Toggles[i].onValueChanged.AddListener(value => SetToggle(value, currentI));
        }

        // Index 0 is Revenues.
        SetMode(0);
        _isInitialized = true;
    }

    private void SetMode(int newMode)
    {
        // The cast does no range check; an index past the enum activates no page object and
        // matches no case in ChangeMode.
        _mode = (Mode)newMode;
        
        for (int i = 0; i < ledgerPanels.Count; i++)
        {
            // Only the object whose list position equals the mode stays active.
            ledgerPanels[i].SetActive(i == (int)_mode);
        }
        ChangeMode();
    }

    private void ChangeMode()
    {
        switch (_mode)
        {
            case Mode.Revenues:
                revenuesPanel.Initialize();
                break;
            case Mode.Workers:
                workersPanel.Initialize();
                break;
            case Mode.Ingredients:
                ingredientsPanel.Initialize();
                break;
            case Mode.Segments:
                segmentsPanel.Initialize();
                break;
            case Mode.Potions:
                productsPanel.Initialize();
                break;
            case Mode.Goals:
                goalsPanel.Initialize();
                break;
            case Mode.Factions:
                factionsPanel.Initialize();
                break;
            case Mode.Production:
                productionPanel.Initialize();
                break;
        }
        
        // Each page other than the current one has its tutorial bark graphics set to fixed states;
        // the values are passed as they stand.
        if (_mode != Mode.Workers) GameManager.Tutorial.SetBarkGraphicState("TB_06A.1", 3);
        
        if (_mode != Mode.Ingredients)
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_04B.2", 4);
            GameManager.Tutorial.SetBarkGraphicState("TB_04B.3", 4);
        }
        
        if (_mode != Mode.Production) GameManager.Tutorial.SetBarkGraphicState("TB_03B.8", 2);

        if (_mode != Mode.Factions)
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_13B.3", 3);
            GameManager.Tutorial.SetBarkGraphicState("TB_13B.4", 3);
        }

        if (_mode != Mode.Goals)
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_15B.2", 1);
            GameManager.Tutorial.SetBarkGraphicState("TB_15B.3", 1);
        }
        
        if (_mode != Mode.Segments)
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_14B.1", 2);
            GameManager.Tutorial.SetBarkGraphicState("TB_14B.2", 2);
            GameManager.Tutorial.SetBarkGraphicState("TB_14B.3", 2);
        }
    }

    /// <summary>
    /// Only the sign of the horizontal axis matters and zero does nothing; turning a toggle on goes
    /// through SetToggle and SetMode, so tab keys and clicks share one path.
    /// </summary>
    private void ChangeTab(UnityEngine.InputSystem.InputAction.CallbackContext ctx)
    {
        var value = ctx.ReadValue<Vector2>();

        if (value.x > 0) //Going right
        {
            int nextTab = (int)_mode;
            nextTab++;
            nextTab = ValidMode(nextTab);
            Toggles[nextTab].isOn = true;
        }
        else if (value.x < 0) //Going left
        {
            int prevTab = (int)_mode;
            prevTab--;
            prevTab = ValidMode(prevTab);
            Toggles[prevTab].isOn = true;
        }
    }

    /// <summary>
    /// Wraps an out-of-range tab index: with eight modes, 8 (right from Production) becomes 0 and
    /// -1 (left from Revenues) becomes 7.
    /// </summary>
    private int ValidMode(int value)
    {
        int maxValues = Enum.GetValues(typeof(Mode)).Length;
        
        if (value >= maxValues) return 0;
        if (value < 0) value = maxValues - 1;

        return value;
    }
    
    private void OnCancelKey(UnityEngine.InputSystem.InputAction.CallbackContext ctx)
    {
        // Cancel and PauseMenu are ignored while construction is active or the ledger is pinned.
        if (!GameManager.ConstructionManager.IsActive && !IsPinned)
        {
            Hide();
        }
    }

    public void OnHideLedger()
    {
        _toggleLedger = true;
        Hide();
        _toggleLedger = false;
    }

    public void CustomizeHouse()
    {
        GameManager.Instance.CustomizeHouse();
    }

    public void SetToggle(bool value, int buttonId)
    {
        // The sound plays only for clicks that turn a toggle on; & evaluates both operands but
        // gives the same result as && here.
        if(!_toggleLedger & value) AudioManager.PlayAudio("ui_ledger_hierarchy_button", gameObject);
        if (value)
        {
            // Remembered before switching so the sigil button can reopen this page.
            _previousPage = buttonId;
            SetMode(buttonId);
        }
    }

    /// <summary>
    /// Show(true) skips ChangeMode because turning the toggle on switches and initializes the page
    /// itself. If that toggle is already on, Unity raises no change event and the page is not
    /// re-initialized. pageId is not bounds-checked.
    /// </summary>
    public void OpenLedgerPage(int pageId)
    {
        _toggleLedger = true;
        Show(true);
        Toggles[pageId].isOn = true;
        _toggleLedger = false;
    }

    public void OpenPreviousLedgerPage()
    {
        _toggleLedger = true;
        Show(true);
        Toggles[_previousPage].isOn = true;
        _toggleLedger = false;
    }

    /// <summary>
    /// Hides only when the given page is the current one; Hide itself does nothing if the ledger is
    /// already closed.
    /// </summary>
    public void CloseLedgerPage(int pageId)
    {
        _toggleLedger = true;
        if((int)_mode == pageId) Hide();
        _toggleLedger = false;
    }

    public bool LedgerPageOpen(int pageId)
    {
        return IsVisible && (int)_mode == pageId;
    }
    
    public void OnPointerEnter(PointerEventData data)
    {
        HasFocus = true;
    }

    public void OnPointerExit(PointerEventData data)
    {
        HasFocus = false;
    }

    // Opens the ledger on the revenues page
    public void ShowRevenue()
    {
        OpenLedgerPage(0);
    }
    
    // Opens the ledger on the workers page and switches it to its second tab
    public void ShowHireWorkers()
    {
        OpenLedgerPage(1);
        workersPanel.Toggles[1].isOn = true;
    }

    /// <summary>
    /// Refreshes the products list only when that page is on screen.
    /// </summary>
    public void UpdateProducts()
    {
        if (IsVisible && _mode == Mode.Potions) productsPanel.GetPotions();
    }
    
    public bool CheckMode(Mode checkMode)
    {
        return checkMode == _mode;
    }

    /// <summary>
    /// Mode is reset before Hide so the next Show re-initializes Revenues; the workers panel is
    /// reset after hiding. Nothing happens while the ledger is closed.
    /// </summary>
    public void ResetLedger()
    {
        if (IsVisible)
        {
            SetMode(0);
            Hide();
            
            workersPanel.Reset();
        }
    }
    
    // ---============= Startup Helpers
    public void StartupInitializers()
    {
        GameManager.SaveManager.AddPreLoadCallback(OnBeforeLoad);
        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
        
        workersPanel.StartupInitializer();
    }
    
    public void OnPinButton()
    {
        // Both the button's sprite set and its current image follow the new state.
        IsPinned = !IsPinned;
        pinButton.spriteState = IsPinned ? pinnedButtonState : unpinnedButtonState;
        pinButton.GetComponent<Image>().sprite = IsPinned ? pinnedButtonState.selectedSprite : unpinnedButtonState.selectedSprite;
        hideOnOutsideClick.enabled = !IsPinned;
    }

    /// <summary>
    /// Stops the refresh loop so no page panel updates while a save is being loaded.
    /// </summary>
    public void OnBeforeLoad(Unity.Entities.EntityManager manager)
    {
        if (_updateRoutine != null)
        {
            StopCoroutine(_updateRoutine);
            _updateRoutine = null;
        }
    }
    public void OnAfterLoad(Unity.Entities.EntityManager manager)
    {
        // Returns to Revenues and clears the timer and remembered page; a zero _lastUpdate passes
        // the refresh check on the next frame of a running loop.
        SetMode(0);
        _lastUpdate = 0;
        _previousPage = 0;
        ingredientsPanel.ForceIngredientDataUpdate();
        ChangeLedgerButton();
    }

    /// <summary>
    /// With no house sigil every sigil button hides, which brings back its generic button;
    /// otherwise all show the sigil.
    /// </summary>
    public void ChangeLedgerButton()
    {
        if (GameManager.Instance.GetHouseSigil() == null)
        {
            for (int i = 0; i < ledgerSigils.Count; i++)
            {
                ledgerSigils[i].Hide();
            }
            return;
        }
        
        for (int i = 0; i < ledgerSigils.Count; i++)
        {
            ledgerSigils[i].Show();
        }
    }
}
