
/*
 * Places and reveals the minimized form of a tutorial bark. Show first moves both the goal panel
 * and the separate maximize button to the bark's minimized placement. It then reveals either the
 * goal panel, after storing the module and running SetupGoals, or the separate maximize button.
 * Hide turns both off, so it undoes either outcome.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TutorialMinimizedPanel : MonoBehaviour
{
    public RectTransform goalPanel;
    public GameObject goalsTextPrefab;
    public GameObject maximizeButton;
    public RectTransform maximizeButtonSeparate;

    private TutorialData.TutorialModule _module;

    /// <summary>
    /// Selects which element Show reveals; _module is stored only on the goal-panel path.
    /// </summary>
    public bool showGoals;

    public void Show(TutorialData.TutorialModule module_, TutorialData.TutorialBark bark_, TutorialPanel panel_)
    {
        SetupPositions(bark_, panel_);

        if (showGoals)
        {
            _module = module_;

            SetupGoals();

            goalPanel.gameObject.SetActive(true);
        }
        else
        {
            maximizeButtonSeparate.gameObject.SetActive(true);
        }
    }

    public void Hide()
    {
        maximizeButtonSeparate.gameObject.SetActive(false);
        goalPanel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Both elements get the same placement, so whichever one Show reveals appears in the same
    /// spot. A minimized mode that matches none of the three branches leaves their positions
    /// unchanged.
    /// </summary>
    public void SetupPositions(TutorialData.TutorialBark bark_, TutorialPanel panel)
    {
        if (bark_.minimized == TutorialData.MinimizedPosition.DefaultPosition)
        {
            goalPanel.SetPosition(RectTransformPositions.BottomCenter);
            maximizeButtonSeparate.SetPosition(RectTransformPositions.BottomCenter);
        }
        else if (bark_.minimized == TutorialData.MinimizedPosition.ParentPosition)
        {
            goalPanel.position = panel.transform.position;
            maximizeButtonSeparate.position = panel.transform.position;
        }
        else if (bark_.minimized == TutorialData.MinimizedPosition.SeparatePosition)
        {
            goalPanel.SetPosition(bark_.minimizedPosition, bark_.minimizedOffset);
            maximizeButtonSeparate.SetPosition(bark_.minimizedPosition, bark_.minimizedOffset);
        }
    }

    public void SetupGoals()
    {
    }
}
