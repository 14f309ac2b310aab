/*
 * Shows either a start or a stop button for one tutorial module, and starts or ends the tutorial
 * through GameManager.Tutorial. Stopping a running tutorial asks for confirmation, except on bark
 * "TB_01.16", where it stops at once and restarts this module.
 */
using UnityEngine;
using PixelCrushers.DialogueSystem;
using System;

public class TutorialButton : MonoBehaviour
{
    public string moduleId;
    public GameObject buttonStart, buttonStop;

    /// <summary>
    /// Exactly one of the two buttons is visible: true shows start, false shows stop.
    /// </summary>
    public void ToggleButtons(bool start)
    {
        buttonStart.SetActive(start);
        buttonStop.SetActive(!start);
    }

    public void StartModule()
    {
        // A null or empty moduleId makes this a no-op.
        if (!string.IsNullOrEmpty(moduleId))
        {
            GameManager.Tutorial.ActivateModule(moduleId, true);
        }
    }

    public void StopModule()
    {
        if (GameManager.Tutorial.IsTutorialEnabled(true, true))
        {
            if (GameManager.Tutorial.CurrentBark.bark.id == "TB_01.16") // Disable confirmation if on first module bark
            {
                ToggleButtons(true);
                GameManager.Tutorial.StopTutorial();
                StartModule();
            }
            else
            {
                GameManager.UIManager.ShowConfirmDialog(Localize.GetText("Tutorial/ConfirmEnd/Title"), Localize.GetText("Tutorial/ConfirmEnd/Text"), Localize.GetText("UI/Ok"), Localize.GetText("UI/Cancel"), new Action<ConfirmDialogResult>((ConfirmDialogResult result) =>
                {
                    OnConfirmEndTutorial(result);
                }), false);
            }
        }
        else
        {
            // With no tutorial running, the stop button acts as a start button.
            StartModule();
        }
    }

    /// <summary>
    /// Any result other than Ok leaves the tutorial running and the stop button showing.
    /// </summary>
    private void OnConfirmEndTutorial(ConfirmDialogResult result)
    {
        if (result == ConfirmDialogResult.Ok)
        {
            ToggleButtons(true);
            GameManager.Tutorial.StopTutorial();
        }
    }
}
