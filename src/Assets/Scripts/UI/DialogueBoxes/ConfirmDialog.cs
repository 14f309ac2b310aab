/*
 * A generic modal dialog. The caller sets the text properties, then calls Show with a callback.
 * Each button hides the dialog and reports Ok, Cancel or Option. Setting the cancel or option text
 * to null or empty hides that button. Keyboard and gamepad navigation events are off from Show
 * until Hide, and PanelFader fades the dialog in and out.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class ConfirmDialog : MonoBehaviour
{
    public TextMeshProUGUI title;
    public TextMeshProUGUI details;
    public Toggle toggle;
    public TextMeshProUGUI toggleText;
    public TextMeshProUGUI cancelText;
    public TextMeshProUGUI optionText;
    public TextMeshProUGUI confirmText;
    public GameObject okButton;
    public GameObject cancelButton;
    public GameObject optionButton;

    private Action<ConfirmDialogResult> _callback;

    public string Title
    {
        get => title.text;
        set => title.text = value;
    }

    public string Details
    {
        get => details.text;
        set => details.text = value;
    }
    
    public string CancelButtonText
    {
        get => cancelText.text;
        set
        {
            cancelText.text = value;
            // The cancel button is optional, so it is null-checked, and it is shown only when the
            // text is non-empty.
            if(cancelButton != null) cancelButton.SetActive(!string.IsNullOrEmpty(value));
        }
    }
    
    public string OptionButtonText
    {
        get => optionText.text;
        set
        {
            optionText.text = value;
            if (optionButton != null) optionButton.SetActive(!string.IsNullOrEmpty(value));
        }
    }

    public string ConfirmButtonText
    {
        get => confirmText.text;
        set => confirmText.text = value;
    }

    public void Show(Action<ConfirmDialogResult> callback)
    {
        AudioManager.PlayAudio("ui_event_window_appeared", gameObject);
        _callback = callback;

        // Navigation events stay off until Hide turns them back on.
        EventSystem.current.sendNavigationEvents = false;

        GetComponent<PanelFader>().Show(true, null, 0);
        okButton.GetComponent<Button>().interactable = true;
        if(cancelButton != null) cancelButton.GetComponent<Button>().interactable = true;
        if(optionButton != null) optionButton.GetComponent<Button>().interactable = true;

        // Being the last sibling draws the dialog above the other siblings under the same parent.
        transform.SetAsLastSibling();
    }

    public void Hide()
    {
        GetComponent<PanelFader>().Show(false, null, 0);
        // The buttons become non-interactable while the dialog fades out, so they can't be pressed
        // again.
        okButton.GetComponent<Button>().interactable = false;
        if(cancelButton != null) cancelButton.GetComponent<Button>().interactable = false;
        if(optionButton != null) optionButton.GetComponent<Button>().interactable = false;
        
        EventSystem.current.sendNavigationEvents = true;
    }

    public void OnCancelButton()
    {
        AudioManager.PlayAudio("ui_event_window_reject", gameObject);
        Hide();
        // The dialog hides first and then reports the result, so a callback that calls Show again
        // leaves it open.
        _callback?.Invoke(ConfirmDialogResult.Cancel);
    }

    public void OnOptionButton()
    {
        // An option button with text reports Option before hiding, and plays no sound. Otherwise
        // the same input flips the toggle if it is active.
        if (optionButton != null && !string.IsNullOrEmpty(optionText.text))
        {
            _callback?.Invoke(ConfirmDialogResult.Option);
            Hide();
        }
        else if (toggle != null && toggle.gameObject.activeInHierarchy)
        {
            toggle.isOn = !toggle.isOn;
        }
    }

    public void OnConfirmButton()
    {
        AudioManager.PlayAudio("ui_event_window_accept", gameObject);
        Hide();
        // Like cancel, the dialog hides before reporting, so a callback that reopens it isn't
        // undone.
        _callback?.Invoke(ConfirmDialogResult.Ok);
    }
}
