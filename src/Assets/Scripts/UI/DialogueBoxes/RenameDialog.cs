/*
 * Confirming, by the button or by submitting the field, reports the trimmed text through
 * OnComplete, and cancelling reports the text the field held at Start.
 */
using System;
using TMPro;
using UnityEngine;

public class RenameDialog : MonoBehaviour
{
    public TMP_InputField nameInput;

    public Action<RenameDialog, string> OnComplete;

    private string _originalName;

    private void Start()
    {
        _originalName = nameInput.text;
        nameInput.onSubmit.AddListener(OnSubmit);
    }

    private void OnSubmit(string text)
    {
        OnConfirmButton();
    }

    public void OnConfirmButton()
    {
        string newName = nameInput.text.Trim();
        // A name made only of spaces trims to empty, so nothing is played or reported.
        if (string.IsNullOrEmpty(newName))
        {
            return;
        }

        AudioManager.PlayAudio("ui_event_window_accept", gameObject);
        OnComplete?.Invoke(this, newName);
    }

    // Cancelling completes the dialog with the name it started with.
    public void OnCancelButton()
    {
        AudioManager.PlayAudio("ui_event_window_reject", gameObject);
        OnComplete?.Invoke(this, _originalName);
    }
}
