/*
 * Builds the generated input action set, hooks the pause, ledger, ledger page and scroll wheel
 * actions to UI handlers, and switches which action map is live. Initialize must run before
 * Shutdown or ChangeControls, since both use the action set it creates; Shutdown removes the same
 * handlers it added. ChangeControls keeps only one map enabled at a time by disabling every map
 * before enabling the requested one.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class InputManager : MonoBehaviour {
    InputActions _inputActions;
    
    /// <summary>
    /// When true, the pause action does nothing.
    /// </summary>
    private bool escOverride;

    /// <summary>
    /// Holds the exact delegate instances subscribed for the eight ledger page actions, because
    /// removing a freshly created lambda would not match and the handler would stay attached.
    /// </summary>
    private readonly System.Action<InputAction.CallbackContext>[] _ledgerSubHandlers = new System.Action<InputAction.CallbackContext>[8];

    public InputActions Actions => _inputActions;
    
    public void Initialize() {
        _inputActions = new InputActions();
        
        // MainView and Construction both route their Ledger and ScrollWheel actions to the same
        // handlers, so these work in either map.
        _inputActions.MainView.PauseMenu.performed += OnPauseKey;
        _inputActions.MainView.Ledger.performed += OnLedgerKey;
        _inputActions.Construction.Ledger.performed += OnLedgerKey;
        
        // The index 0 to 7 is the ledger page number passed to OnLedgerSubKey.
        _inputActions.MainView.LedgerRevenue.performed += _ledgerSubHandlers[0] = ctx => OnLedgerSubKey(ctx, 0);
        _inputActions.MainView.LedgerWorkers.performed += _ledgerSubHandlers[1] = ctx => OnLedgerSubKey(ctx, 1);
        _inputActions.MainView.LedgerIngredients.performed += _ledgerSubHandlers[2] = ctx => OnLedgerSubKey(ctx, 2);
        _inputActions.MainView.LedgerSegments.performed += _ledgerSubHandlers[3] = ctx => OnLedgerSubKey(ctx, 3);
        _inputActions.MainView.LedgerProducts.performed += _ledgerSubHandlers[4] = ctx => OnLedgerSubKey(ctx, 4);
        _inputActions.MainView.LedgerGoals.performed += _ledgerSubHandlers[5] = ctx => OnLedgerSubKey(ctx, 5);
        _inputActions.MainView.LedgerFactions.performed += _ledgerSubHandlers[6] = ctx => OnLedgerSubKey(ctx, 6);
        _inputActions.MainView.LedgerProduction.performed += _ledgerSubHandlers[7] = ctx => OnLedgerSubKey(ctx, 7);
        
        _inputActions.MainView.ScrollWheel.performed += OnScrollWheel;
        _inputActions.Construction.ScrollWheel.performed += OnScrollWheel;
        
        ChangeControls(_inputActions.MainView);
    }

    public void Shutdown() {
        _inputActions.MainView.PauseMenu.performed -= OnPauseKey;
        _inputActions.MainView.Ledger.performed -= OnLedgerKey;
        _inputActions.Construction.Ledger.performed -= OnLedgerKey;
        
        _inputActions.MainView.LedgerRevenue.performed -= _ledgerSubHandlers[0];
        _inputActions.MainView.LedgerWorkers.performed -= _ledgerSubHandlers[1];
        _inputActions.MainView.LedgerIngredients.performed -= _ledgerSubHandlers[2];
        _inputActions.MainView.LedgerSegments.performed -= _ledgerSubHandlers[3];
        _inputActions.MainView.LedgerProducts.performed -= _ledgerSubHandlers[4];
        _inputActions.MainView.LedgerGoals.performed -= _ledgerSubHandlers[5];
        _inputActions.MainView.LedgerFactions.performed -= _ledgerSubHandlers[6];
        _inputActions.MainView.LedgerProduction.performed -= _ledgerSubHandlers[7];
        
        _inputActions.MainView.ScrollWheel.performed -= OnScrollWheel;
        _inputActions.Construction.ScrollWheel.performed -= OnScrollWheel;
    }

    void OnPauseKey(InputAction.CallbackContext ctx) {
        if (!escOverride) GameManager.UIManager.OnPauseKey(ctx);
    }

    /// <summary>
    /// Ignored while the game isn't running, info mode is on or a modal dimmer is shown; the ledger
    /// page keys have no such checks.
    /// </summary>
    void OnLedgerKey(InputAction.CallbackContext ctx) {
        if (!GameManager.IsGameRunning 
            || GameManager.InfoMode.InfoModeActive
            || GameManager.UIManager.IsModalDimmerActive())
            return;
        GameManager.UIManager.ToggleLedger();
    }
    
    /// <summary>
    /// Toggles the page: an open page closes and a closed page opens.
    /// </summary>
    void OnLedgerSubKey(InputAction.CallbackContext ctx, int value) {
        if (GameManager.UIManager.ledgerPanel.LedgerPageOpen(value))
            GameManager.UIManager.ledgerPanel.CloseLedgerPage(value);
        else
            GameManager.UIManager.ledgerPanel.OpenLedgerPage(value);
    }

    void OnScrollWheel(InputAction.CallbackContext ctx) {
        GameManager.UIManager.OnScrollWheel(ctx);
    }

    public void ChangeControls(InputActionMap newMap) {
        // Returns early when the map is already enabled, so the other maps are left as they are.
        if (newMap.enabled) return;
        _inputActions.Disable();
        newMap.Enable();
        Debug.Log("Enabled action map with name '" + newMap.name + "'");
    }

    public void OverrideEsc(bool value) {
        escOverride = value;
    }
}
