/*
 * Drives a UGUI time-control panel. Input actions and button clicks never change time directly;
 * they create ChangeGameSpeed events built from the panel's cached pause state and speed.
 * UpdatePanel copies a GameTime into those caches and into the pause sprite, speed label and
 * day/clock text. Start registers this instance with UpdateGameTimeUISystem and binds the input
 * actions only after localization is ready. OnDestroy unbinds the actions only while GameManager
 * still exists.
 */
using System.Collections;
using System.Globalization;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using BrunoMikoski.AnimationSequencer;
using PixelCrushers.DialogueSystem;

public class TimePanel : MonoBehaviour
{
    public Image pauseButton;
    public Sprite pauseButtonNormal;
    public Sprite pauseButtonActive;
    public TextMeshProUGUI dayText;
    public TextMeshProUGUI timeText;
    public TextMeshProUGUI fastForwardLabel;
    public AnimationSequencerController newDayAnimation;

    /// <summary>
    /// The pause button's own hover sprite, saved in Awake so it can be restored after unpausing.
    /// </summary>
    Sprite _defaultPauseButtonHover;
    /// <summary>
    /// These hold the last values seen by UpdatePanel, and the buttons build their requests from
    /// them, so before the first update they are false and 0.
    /// </summary>
    bool _isPaused;
    int _currentSpeed;

    private void Awake()
    {
        var buttonSelectable = pauseButton.GetComponent<Selectable>();
        _defaultPauseButtonHover = buttonSelectable.spriteState.highlightedSprite;
    }

    /// <summary>
    /// UpdatePanel calls Localize.GetText, so the system receives this panel only after the
    /// localization wait below.
    /// </summary>
    IEnumerator Start()
    {
        // wait for translations to be loaded
        yield return LocalizationSettings.InitializationOperation;

        Debug.Log("*** TIMEPANEL");
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateGameTimeUISystem>().timePanel = this;

        GameManager.Input.Actions.MainView.PauseToggle.performed += OnPauseToggle;
        GameManager.Input.Actions.MainView.NormalSpeed.performed += OnNormalSpeed;
        GameManager.Input.Actions.MainView.FastForward.performed += OnFastForward;
    }

    private void OnEnable()
    {
    }

    /// <summary>
    /// The HasInstance check avoids reaching into GameManager after it is gone.
    /// </summary>
    void OnDestroy()
    {
        if (GameManager.HasInstance)
        {
            GameManager.Input.Actions.MainView.PauseToggle.performed -= OnPauseToggle;
            GameManager.Input.Actions.MainView.NormalSpeed.performed -= OnNormalSpeed;
            GameManager.Input.Actions.MainView.FastForward.performed -= OnFastForward;
        }
    }

    public void PlayNewDayAnimation()
    {
        newDayAnimation?.Play();
        AudioManager.PlayAudio("ui_new_dawn_working_day_notification_st", gameObject);
    }

    /// <summary>
    /// All three input callbacks use the same gate. They do nothing until GameManager is
    /// initialized, and also while the Lua console is visible, time control is blocked, or the
    /// tutorial's PauseState returns true.
    /// </summary>
    public void OnPauseToggle(InputAction.CallbackContext ctx)
    {
        if (!GameManager.IsInitialized || LuaConsole.Instance.IsVisible || GameManager.UIManager.BlockTimeControl || GameManager.Tutorial.PauseState())
        {
            return;
        }

        OnPauseButton();
    }

    public void OnNormalSpeed(InputAction.CallbackContext ctx)
    {
        if (!GameManager.IsInitialized || LuaConsole.Instance.IsVisible || GameManager.UIManager.BlockTimeControl || GameManager.Tutorial.PauseState())
        {
            return;
        }

        OnNormalSpeedButton();
    }

    public void OnFastForward(InputAction.CallbackContext ctx)
    {
        if (!GameManager.IsInitialized || LuaConsole.Instance.IsVisible || GameManager.UIManager.BlockTimeControl || GameManager.Tutorial.PauseState())
        {
            return;
        }

        OnFastForwardButton();
    }

    /// <summary>
    /// The click sound plays before the checks, so it is heard even when the request is refused
    /// because time control is blocked or the dialogue UI was minimized.
    /// </summary>
    public void OnPauseButton()
    {
        AudioManager.PlayAudio("ui_time_manager_stop", gameObject);

        if (GameManager.UIManager.BlockTimeControl) return;
        if (((EventDialogueUI)DialogueManager.DialogueUI).WasMinimized) return;

        // Flips the cached pause flag and keeps the cached speed; the panel's own state changes
        // only when UpdatePanel receives the result.
        GameEvent.Create(new ChangeGameSpeed { NewGameSpeed = _currentSpeed, IsPaused = !_isPaused, IsUserInput = true });
    }

    public void OnNormalSpeedButton()
    {
        AudioManager.PlayAudio("ui_time_manager_play", gameObject);

        if (GameManager.UIManager.BlockTimeControl) return;
        if (((EventDialogueUI)DialogueManager.DialogueUI).WasMinimized) return;

        GameEvent.Create(new ChangeGameSpeed { NewGameSpeed = 1, IsPaused = false, IsUserInput = true });
    }

    public void OnFastForwardButton()
    {
        AudioManager.PlayAudio("ui_time_manager_fast_forward", gameObject);

        if (GameManager.UIManager.BlockTimeControl) return;
        if (((EventDialogueUI)DialogueManager.DialogueUI).WasMinimized) return;

        // Cycles 1 to 2, 2 to 4, 4 to 8, 8 to 16 and 16 back to 1. The first if stands outside the
        // else-if chain, so speed 1 becomes 2 and the chain leaves it alone. Any other value,
        // including 0 before the first update, falls back to 1.
        int newSpeed = 1;

        if (_currentSpeed == 1)
        {
            newSpeed = 2;
        }
        if (_currentSpeed == 2)
        {
            newSpeed = 4;
        }
        else if (_currentSpeed == 4)
        {
            newSpeed = 8;
        }
        else if (_currentSpeed == 8)
        {
            newSpeed = 16;
        }
        else if (_currentSpeed == 16)
        {
            newSpeed = 1;
        }


        // Keeps the current pause state, so only the speed is requested to change.
        GameEvent.Create(new ChangeGameSpeed { NewGameSpeed = newSpeed, IsPaused = _isPaused, IsUserInput = true });
    }

    /// <summary>
    /// The sprites and speed label are rewritten only when the cached values differ; the day and
    /// clock text is rebuilt on every call.
    /// </summary>
    public void UpdatePanel(GameTime gameTime)
    {
        if (_isPaused != gameTime.IsPaused)
        {
            _isPaused = gameTime.IsPaused;
            pauseButton.sprite = _isPaused ? pauseButtonActive : pauseButtonNormal;
            var buttonSelectable = pauseButton.GetComponent<Selectable>();
            var buttonSpriteState = buttonSelectable.spriteState;
            // While paused, hovering shows the same active sprite, so the paused look stays;
            // unpaused, it returns to the sprite saved in Awake.
            buttonSpriteState.highlightedSprite = _isPaused ? pauseButtonActive : _defaultPauseButtonHover;
            buttonSelectable.spriteState = buttonSpriteState;
        }

        if (_currentSpeed != gameTime.CurrentGameSpeed)
        {
            _currentSpeed = gameTime.CurrentGameSpeed;
            // Example: speed 4 shows as "4X".
            fastForwardLabel.text = $"{_currentSpeed}X";
        }

        var time = gameTime.GetWorldTime();
        var day = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Localize.GetText("Plural/day/0"));
        // The world-time day is shown one-based and truncated: Day 0.7 becomes (int)1.7 = 1.
        dayText.text = $"{day} {(int)(time.Day + 1f)},";
        // Hour and minute are truncated and zero-padded, so 9.5 hours and 5.9 minutes give 09:05.
        timeText.text = $"{((int)time.Hour):D2}:{((int)time.Minute):D2}";
    }
}
