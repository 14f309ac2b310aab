/*
 * A toggled info panel with tutorial controls. Show and Hide are guarded by IsVisible, so repeated
 * calls play no extra sound and do not call the base panel twice. Show also sets the tutorial
 * button label, and the reset button restarts the tutorial and turns it back on.
 */
using TMPro;
using UnityEngine;

public class InfoPanel : MonoUIPanel, IHideable
{
    public bool IsVisible { get; private set; }
    private bool IsInitialized = false;
    
    public TextMeshProUGUI showTutorialButton;

    public override void Show()
    {
        if (IsVisible)
        {
            return;
        }

        AudioManager.PlayAudio("ui_menu_option_open", gameObject);
        
        // Initialize runs at most once, on the first Show, because it flips IsInitialized.
        if (!IsInitialized) Initialize();
        
        gameObject.SetActive(true);
        IsVisible = true;
        
        base.Show();

        showTutorialButton.SetText(Localize.GetText("Tutorial/HideTutorial"));
    }

    public override void Hide()
    {
        if (IsVisible)
        {
            AudioManager.PlayAudio("ui_menu_option_close", gameObject);
            gameObject.SetActive(false);
            IsVisible = false;
            base.Hide();
        }
    }
    
    void Initialize()
    {
        if (!IsInitialized)
        {
            Debug.Log("Info panel initialized");
            IsInitialized = true;
        }
    }

    public void OnShowTutorialButton()
    {
        AudioManager.PlayAudio("ui_menu_option_button_radio_press", gameObject);
        // Hide is a no-op when the panel is already hidden, so this only closes an open panel.
        Hide();
    }
    
    public void OnResetTutorialButton()
    {
        // The reset comes before the toggle, so the tutorial is switched on from its reset state.
        GameManager.Tutorial.ResetTutorial();
        GameManager.Tutorial.ToggleTutorial(true);
    }
}
