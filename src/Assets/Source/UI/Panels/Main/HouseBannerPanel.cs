/*
 * Runs the dialog where the player names their house and picks a sigil sprite and colour.
 * Initialize gathers the cycleable sprites (base ones plus those of enabled DLC), loads the
 * current choices when customizing, builds one colour toggle per configured colour, and takes over
 * the Esc and Submit input actions. Accepting or cancelling both set IsDone, release the Esc
 * override and unsubscribe those handlers. Only accepting calls OnComplete with the typed name,
 * while cancelling sets IsCanceled instead. Name, Sigil and Color expose the current choice.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

public class HouseBannerPanel : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public TMP_InputField nameInput;
    public Button acceptButton;
    public TextMeshProUGUI acceptText;

    public Action<HouseBannerPanel, string> OnComplete;
    public bool IsDone { get; private set; }
    public string Name => nameInput.text;
    public string Sigil => sigilImage.sprite.name;
    /// <summary>
    /// Hex string of the sigil tint with alpha, in RRGGBBAA form without a leading '#'.
    /// </summary>
    public string Color => ColorUtility.ToHtmlStringRGBA(sigilImage.color);

    /// <summary>
    /// Sprites that the arrow buttons cycle through; GetSprites appends to this list and nothing
    /// clears it.
    /// </summary>
    private List<Sprite> _sprites = new List<Sprite>();
    /// <summary>
    /// Text length seen on the previous change, used to choose between the typing and deleting
    /// sounds.
    /// </summary>
    private int _textLength;
    /// <summary>
    /// Position in _sprites of the sprite shown; OnSigilChange steps from here.
    /// </summary>
    private int _currentSigil;
    public bool IsCanceled;

    public Image sigilImage;
    public HouseBannerToggle colorTogglePrefab;
    public Transform colorLayout;
    public ToggleGroup toggleGroup;
    public GameObject cancelButton;

    public void Initialize(bool customize = false)
    {
        GetSprites();
        
        titleText.SetText(customize ? Localize.GetText("WelcomePrompt/Customize") : Localize.GetText("WelcomePrompt/Caption"));
        cancelButton.SetActive(customize);

        AudioManager.PlayAudio("ui_event_window_appeared", gameObject);

        if (customize)
        {
            nameInput.SetTextWithoutNotify(GameManager.Instance.GetHouseName());
            // With no saved sigil, the defaults are shown and the default sprite's index is found,
            // so the arrows step from it; if the sprite isn't in the list, the index stays
            // unchanged.
            if (GameManager.Instance.GetHouseSigil() == null)
            {
                sigilImage.sprite = GameManager.Config.sigils.defaultSprite;
                sigilImage.color = GameManager.Config.sigils.defaultColor;
                
                for (int i = 0; i < _sprites.Count; i++)
                {
                    if (_sprites[i] == GameManager.Config.sigils.defaultSprite)
                    {
                        _currentSigil = i;
                        break;
                    }
                }
            }
            else
            {
                sigilImage.sprite = GameManager.Instance.GetHouseSigil();
                sigilImage.color = GameManager.Instance.GetHouseColor();
            }
        }
        
        // The placeholder shows the current house name, so an empty field still suggests it.
        nameInput.transform.Find("Text Area/Placeholder").GetComponent<TMP_Text>().text = GameManager.Instance.GetHouseName();

        for (int i = 0; i < GameManager.Config.sigils.colors.Count; i++)
        {
            Color color = GameManager.Config.sigils.colors[i].color;
            HouseBannerToggle toggle = Instantiate(colorTogglePrefab, colorLayout);
            toggle.Initialize(color, GameManager.Config.sigils.colors[i].name, toggleGroup);
            // color is declared inside the loop, so each listener captures its own toggle's
            // colour.
            toggle.toggle.onValueChanged.AddListener((bool value) => OnColorChange(value, color));
            
            if (customize)
            {
                // Setting isOn fires onValueChanged, so OnColorChange runs. When customizing, only
                // a toggle whose colour exactly matches the current tint is switched on. Otherwise
                // the first colour is switched on, which also gives a new sigil that tint.
                toggle.toggle.isOn = color == sigilImage.color;
            }
            else
            {
                toggle.toggle.isOn = i == 0;
            }
        }
        
        // Esc is claimed and both handlers stay subscribed until OnAcceptButton or OnCancelButton
        // removes them.
        GameManager.Input.OverrideEsc(true);
        GameManager.Input.Actions.MainView.PauseMenu.performed += OnCancelKey;
        GameManager.Input.Actions.MainView.Submit.performed += OnSubmitKey;
    }
    
    private void GetSprites()
    {
        for (int i = 0; i < GameManager.Config.sigils.sprites.Count; i++)
        {
            _sprites.Add(GameManager.Config.sigils.sprites[i]);
        }
        for (int i = 0; i < GameManager.Config.sigils.dlcSprites.Count; i++)
        {
            // A DLC's sprites join the cycle only when that DLC is enabled.
            if (GameManager.DLCManager.IsDLCEnabled(GameManager.Config.sigils.dlcSprites[i].dlc))
            {
                for (int j = 0; j < GameManager.Config.sigils.dlcSprites[i].sprites.Count; j++)
                {
                    _sprites.Add(GameManager.Config.sigils.dlcSprites[i].sprites[j]);
                }
            }
        }
    }

    public void OnTextChanged(string text)
    {
        // Names shorter than 2 characters disable accepting; for example, "A" is refused and "Al"
        // is allowed.
        if (text.Length < 2)
        {
            acceptButton.interactable = false;
            acceptText.color = StockColors.SmokeGrey;
        }
        else
        {
            acceptButton.interactable = true;
            acceptText.color = StockColors.CharcoalBlack;
        }

        // A longer text plays the typing sound, a shorter one plays the delete sound, and an equal
        // length plays nothing.
        if (nameInput.text.Length > _textLength)
        {
            AudioManager.PlayAudio("ui_type_letter", gameObject);
        }
        else if (nameInput.text.Length < _textLength)
        {
            AudioManager.PlayAudio("ui_delete_letter", gameObject);
        }

        _textLength = nameInput.text.Length;
    }

    public void OnSigilChange(int direction)
    {
        AudioManager.PlayAudio("ui_page_turn");
        
        // Wraps around at both ends: −1 from index 0 goes to the last sprite, and +1 from the last
        // goes to 0.
        _currentSigil += direction;
        if (_currentSigil < 0)
        {
            _currentSigil = _sprites.Count - 1;
        }
        else if (_currentSigil >= _sprites.Count)
        {
            _currentSigil = 0;
        }
        sigilImage.sprite = _sprites[_currentSigil];
    }

    public void OnColorChange(bool value, Color color)
    {
        // Toggles switching off as the group moves to another colour are ignored.
        if (value)
        {
            sigilImage.color = color;
            AudioManager.PlayAudio("ui_click_option_button_generic", gameObject);
        }
    }
    
    public void OnSubmitKey(InputAction.CallbackContext ctx)
    {
        // Submit is ignored while the name is too short, matching the disabled button.
        if (!acceptButton.interactable)
        {
            return;
        }
        OnAcceptButton();
    }

    public void OnAcceptButton()
    {
        IsDone = true;
        OnComplete?.Invoke(this, nameInput.text);
        AudioManager.PlayAudio("ui_event_window_accept", gameObject);
        
        GameManager.Input.OverrideEsc(false);
        
        GameManager.Input.Actions.MainView.PauseMenu.performed -= OnCancelKey;
        GameManager.Input.Actions.MainView.Submit.performed -= OnSubmitKey;
    }

    public void OnCancelKey(InputAction.CallbackContext ctx)
    {
        OnCancelButton();
    }

    public void OnCancelButton()
    {
        // Cancel doesn't invoke OnComplete; callers see the outcome through IsCanceled and IsDone.
        IsCanceled = true;
        IsDone = true;
        AudioManager.PlayAudio("ui_event_window_accept", gameObject);
        
        GameManager.Input.OverrideEsc(false);
        
        GameManager.Input.Actions.MainView.PauseMenu.performed -= OnCancelKey;
        GameManager.Input.Actions.MainView.Submit.performed -= OnSubmitKey;
    }
}

/// <summary>
/// Serializable pairing of a DLC number with a list of sprites, editable in the inspector.
/// </summary>
[Serializable]
public class HouseSigils
{
    public int dlc;
    public List<Sprite> sprites;
}
