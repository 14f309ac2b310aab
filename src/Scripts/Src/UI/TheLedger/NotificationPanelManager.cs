/*
 * Switches the ledger notification area between normal, hidden and minimized layouts. Setting
 * State, or calling one of the Show, Hide, Minimize or Maximize methods, stores the state and
 * calls RefreshPanels. RefreshPanels activates exactly one of the three panel objects, moves the
 * quest reminder layout to match and updates a tutorial bark graphic state. FadeGroups tweens the
 * alpha of every listed CanvasGroup, and NotificationPanel and NotificationPanelMinimized use it
 * for highlight and hover fading.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

public class NotificationPanelManager : MonoBehaviour
{
    private NotificationPanelStates _notificationPanelState;
    public NotificationPanelStates State
    {
        get { return _notificationPanelState; }
        set
        {
            _notificationPanelState = value;
            RefreshPanels();
        }
    }

    public List<CanvasGroup> canvasGroups = new List<CanvasGroup>();

    public GameObject notificationPanel;
    public GameObject hiddenPanel;
    public GameObject minimizedPanel;
    public float hiddenReminderLayoutY;

    public NotificationLine minimizedLine;
    public RectTransform minimizedPanelForm;
    public RectTransform questReminderLayout;
    float _originalQuestReminderY;

    public enum NotificationPanelStates
    {
        normal,
        hidden,
        minimized
    }

    void Awake()
    {
        // Cached once so the normal state can restore the reminder layout's starting height.
        _originalQuestReminderY = questReminderLayout.anchoredPosition.y;
    }

    public void FadeGroups(float amount, float duration)
    {
        for (int i = 0; i < canvasGroups.Count; i++)
        {
            canvasGroups[i].DOFade(amount, duration);
        }
    }

    public void HidePanel()
    {
        _notificationPanelState = NotificationPanelStates.hidden;
        RefreshPanels();
    }

    public void ShowPanel()
    {
        _notificationPanelState = NotificationPanelStates.normal;
        RefreshPanels();
    }

    public void MinimizePanel()
    {
        _notificationPanelState = NotificationPanelStates.minimized;
        RefreshPanels();
    }

    public void MaximizePanel()
    {
        _notificationPanelState = NotificationPanelStates.normal;
        RefreshPanels();
    }

    public void RefreshPanels()
    {
        switch(_notificationPanelState)
        {
            case NotificationPanelStates.normal:
                notificationPanel.SetActive(true);
                hiddenPanel.SetActive(false);
                minimizedPanel.SetActive(false);
                
                questReminderLayout.anchoredPosition = new Vector2(questReminderLayout.anchoredPosition.x, _originalQuestReminderY);
                GameManager.Tutorial.SetBarkGraphicState("TB_01.12", 1);
                break;
            case NotificationPanelStates.hidden:
                notificationPanel.SetActive(false);
                hiddenPanel.SetActive(true);
                minimizedPanel.SetActive(false);
                
                questReminderLayout.anchoredPosition = new Vector2(questReminderLayout.anchoredPosition.x, hiddenReminderLayoutY);
                // The hidden and minimized states write 2 or 3 only when the stored value is not
                // 1, so a 1 set by the normal state is kept.
                if (GameManager.Tutorial.GetBarkGraphicState("TB_01.12") != 1) {
                  GameManager.Tutorial.SetBarkGraphicState("TB_01.12", 2);
                }
                break;
            case NotificationPanelStates.minimized:
                notificationPanel.SetActive(false);
                hiddenPanel.SetActive(false);
                minimizedPanel.SetActive(true);
               
               // The layout is rebuilt first so rect.height matches the current minimized line
               // text. The reminder then sits 30 units above it, so a height of 50 gives a Y of
               // 80.
               UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(minimizedPanelForm);
               questReminderLayout.anchoredPosition = new Vector2(questReminderLayout.anchoredPosition.x, minimizedPanelForm.rect.height + 30);
               if (GameManager.Tutorial.GetBarkGraphicState("TB_01.12") != 1) {
                 GameManager.Tutorial.SetBarkGraphicState("TB_01.12", 3);
               }
                break;
        }
    }
}
