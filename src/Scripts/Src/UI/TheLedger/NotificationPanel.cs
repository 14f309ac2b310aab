/*
 * Keeps a scrollable list of NotificationLine objects keyed by notification id, fed by UpdatePanel
 * with the current notifications. Each new id gets a line, updates the minimized reminder line and
 * starts a timed highlight that fades the panel groups to full opacity. UpdatePanel fades them
 * back to 0.3 once the highlight time has passed, the pointer is outside and no forced highlight
 * is set. All lines are destroyed after a save load. The slider and scroll rect mirror each other
 * through ChangeScrollPosition and ChangeSliderValue.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Unity.Collections;
using Unity.Entities;

public class NotificationPanel : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public NotificationPanelManager panelManager;
    public Transform layout;
    public GameObject linePrefab;

    private ScrollRect _scrollRect;
    private Dictionary<int, NotificationLine> _lines = new Dictionary<int, NotificationLine>();
    private bool _isHighlighted, _isFocused;
    private float _highlightEndTime;
    private bool _forcedHightlight;

    public Slider slider;
    private bool _movingSlider;

    /// <summary>
    /// _movingSlider is true only while the scroll position is assigned, so a ChangeSliderValue
    /// call made during that assignment leaves the slider untouched.
    /// </summary>
    public void ChangeScrollPosition()
    {
        _movingSlider = true;

        if (_scrollRect != null)
        {
            _scrollRect.verticalNormalizedPosition = slider.value;
        }

        _movingSlider = false;
    }

    public void ChangeSliderValue()
    {
        if (!_movingSlider && _scrollRect != null)
        {
            slider.value = _scrollRect.verticalNormalizedPosition;
        }
    }
    /// <summary>
    /// Initializes now or waits for GameManager; Initialize unsubscribes itself, so it runs once
    /// either way.
    /// </summary>
    private void Start()
    {
        if (GameManager.IsInitialized)
        {
            Initialize();
        }
        else
        {
            GameManager.Instance.OnInitialized += Initialize;
        }
    }
    
    private void Initialize()
    {
        GameManager.Instance.OnInitialized -= Initialize;
        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
        _scrollRect = GetComponentInChildren<ScrollRect>();
        // A normalized vertical position of 0 is the bottom, where the newest lines are.
        _scrollRect.verticalNormalizedPosition = 0;
    }

    private void OnAfterLoad(EntityManager manager)
    {
        foreach (NotificationLine line in _lines.Values)
        {
            Destroy(line.gameObject);
        }
        
        _lines.Clear();
    }

    public void AddNotification(Notification n)
    {
        NotificationLine notificationLine = Instantiate(linePrefab).GetComponent<NotificationLine>();
        notificationLine.transform.SetParent(layout, false);
        notificationLine.SetNotification(n);
        // Dictionary.Add throws on a repeated id; UpdatePanel checks ContainsKey before calling.
        _lines.Add(n.Id, notificationLine);
        
        // Update reminder
        panelManager.minimizedLine.SetNotification(n);
        panelManager.RefreshPanels();

        // Coroutines cannot start on an inactive object, so a hidden panel skips the scroll.
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        StartCoroutine(ScrollToBottom());
    }
    
    /// <summary>
    /// Scans every line and rebuilds each one whose stored notification has the same id.
    /// </summary>
    public void UpdateNotification(Notification n)
    {
        foreach (NotificationLine line in _lines.Values)
        {
            if (line.Notification.Id == n.Id)
            {
                line.SetNotification(n);
            }
        }
        
        // Update reminder
        panelManager.RefreshPanels();
    }

    IEnumerator ScrollToBottom()
    {
        // Waiting for the end of the frame lets layout include the new line before scrolling to
        // the bottom.
        yield return new WaitForEndOfFrame();

        if (_scrollRect != null)
        {
            _scrollRect.verticalNormalizedPosition = 0;
        }
    }

    public void RemoveNotification(int id)
    {
        if(_lines.ContainsKey(id))
        {
            Destroy(_lines[id].gameObject);
            _lines.Remove(id);
        }
    }

    public void RefreshLines()
    {
        foreach(NotificationLine line in _lines.Values)
        {
            line.SetNotification(line.Notification);
        }

        panelManager.RefreshPanels();
    }

    public void UpdatePanel(NativeArray<Notification> notifications)
    {
        bool newNotification = false;
        
        foreach (Notification n in notifications)
        {
            if (!_lines.ContainsKey(n.Id))
            {
                AddNotification(n);
                newNotification = true;
            }
        }

        if (newNotification)
        {
            // Show notifications automatically if there is a new addition
            Highlight();
        }

        // For example, with a highlight time of 5 and a new notification at time 10, the first
        // UpdatePanel after time 15 fades the groups back, unless the pointer is over the panel or
        // a forced highlight is set.
        if (!_forcedHightlight && _isHighlighted && !_isFocused && Time.time > _highlightEndTime)
        {
            _isHighlighted = false;
            panelManager.FadeGroups(0.3f, 0.3f);
        }
    }

    /// <summary>
    /// A mouse-over leaves the end time unchanged, so hovering does not extend the timer. Every
    /// call resets _forcedHightlight, so a later unforced call also clears forcing.
    /// </summary>
    public void Highlight(bool mouseOver = false, bool forcedHightlight = false)
    {
        _forcedHightlight = forcedHightlight;

        if (!mouseOver)
        {
            _highlightEndTime = Time.time + GameManager.Config.ui.newNotificationHighlightTime;
        }
        
        _isHighlighted = true;
        panelManager.FadeGroups(1f, 0.3f);
    }
    
    public void OnPointerEnter(PointerEventData data)
    {
        Highlight(true);
        _isFocused = true;
    }

    public void OnPointerExit(PointerEventData data)
    {
        _isFocused = false;
    }

    public void StopForcedHighlight()
    {
        _forcedHightlight = false;
    }
}
