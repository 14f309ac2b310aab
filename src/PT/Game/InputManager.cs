using UnityEngine;
using UnityEngine.InputSystem;

public class InputManager : MonoBehaviour {
    InputActions _inputActions;
    
    private bool escOverride;

    public InputActions Actions => _inputActions;
    
    public void Initialize() {
        _inputActions = new InputActions();
        
        _inputActions.MainView.PauseMenu.performed += OnPauseKey;
        _inputActions.MainView.Ledger.performed += OnLedgerKey;
        _inputActions.Construction.Ledger.performed += OnLedgerKey;
        
        _inputActions.MainView.LedgerRevenue.performed += ctx => OnLedgerSubKey(ctx, 0);
        _inputActions.MainView.LedgerWorkers.performed += ctx => OnLedgerSubKey(ctx, 1);
        _inputActions.MainView.LedgerIngredients.performed += ctx => OnLedgerSubKey(ctx, 2);
        _inputActions.MainView.LedgerSegments.performed += ctx => OnLedgerSubKey(ctx, 3);
        _inputActions.MainView.LedgerProducts.performed += ctx => OnLedgerSubKey(ctx, 4);
        _inputActions.MainView.LedgerGoals.performed += ctx => OnLedgerSubKey(ctx, 5);
        _inputActions.MainView.LedgerFactions.performed += ctx => OnLedgerSubKey(ctx, 6);
        _inputActions.MainView.LedgerProduction.performed += ctx => OnLedgerSubKey(ctx, 7);
        
        _inputActions.MainView.ScrollWheel.performed += ctx => OnScrollWheel(ctx);
        _inputActions.Construction.ScrollWheel.performed += ctx => OnScrollWheel(ctx);
        
        ChangeControls(_inputActions.MainView);
    }

    public void Shutdown() {
        _inputActions.MainView.PauseMenu.performed -= OnPauseKey;
        _inputActions.MainView.Ledger.performed -= OnLedgerKey;
        _inputActions.Construction.Ledger.performed -= OnLedgerKey;
        
        _inputActions.MainView.LedgerRevenue.performed -= ctx => OnLedgerSubKey(ctx, 0);
        _inputActions.MainView.LedgerWorkers.performed -= ctx => OnLedgerSubKey(ctx, 1);
        _inputActions.MainView.LedgerIngredients.performed -= ctx => OnLedgerSubKey(ctx, 2);
        _inputActions.MainView.LedgerSegments.performed -= ctx => OnLedgerSubKey(ctx, 3);
        _inputActions.MainView.LedgerProducts.performed -= ctx => OnLedgerSubKey(ctx, 4);
        _inputActions.MainView.LedgerGoals.performed -= ctx => OnLedgerSubKey(ctx, 5);
        _inputActions.MainView.LedgerFactions.performed -= ctx => OnLedgerSubKey(ctx, 6);
        _inputActions.MainView.LedgerProduction.performed -= ctx => OnLedgerSubKey(ctx, 7);
        
        _inputActions.MainView.ScrollWheel.performed -= ctx => OnScrollWheel(ctx);
        _inputActions.Construction.ScrollWheel.performed -= ctx => OnScrollWheel(ctx);
    }

    void OnPauseKey(InputAction.CallbackContext ctx) {
        if (!escOverride) GameManager.UIManager.OnPauseKey(ctx);
    }

    void OnLedgerKey(InputAction.CallbackContext ctx) {
        if (!GameManager.IsGameRunning 
            || GameManager.InfoMode.InfoModeActive
            || GameManager.UIManager.IsModalDimmerActive())
            return;
        GameManager.UIManager.ToggleLedger();
    }
    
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
        if (newMap.enabled) return;
        _inputActions.Disable();
        newMap.Enable();
        Debug.Log("Enabled action map with name '" + newMap.name + "'");
    }

    public void OverrideEsc(bool value) {
        escOverride = value;
    }
}
