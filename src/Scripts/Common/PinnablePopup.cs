/*
 * Wraps a popup that reports hover and pin changes through events, can be dragged only while
 * pinned, and calls an optional refresh callback every five seconds. Hide delegates to the first
 * IHideable found in its children at Awake.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class PinnablePopup : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IDragHandler
{
    public System.Action<PinnablePopup, bool> OnFocusChange;
    public System.Action<PinnablePopup, bool> OnIsPinnedChange;
    public bool IsPinned { get; private set; }
    public bool HasFocus { get; private set; }
    public RectTransform SourceObject { get; set; }
    public string SourceData { get; set; }

    public System.Action<PinnablePopup> UpdateCallback;
    public float LastUpdateTime { get; set; }

    protected IHideable _hideable;
    protected object _popupData;
    
    private void Awake()
    {
        _hideable = GetComponentInChildren<IHideable>();
        LastUpdateTime = Time.time;
    }

    public void Hide()
    {
        _hideable.Hide();
    }

    public void SetPinned(bool pinned)
    {
        if (pinned != IsPinned)
        {
            IsPinned = pinned;
            OnIsPinnedChange?.Invoke(this, IsPinned);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        HasFocus = true;
        OnFocusChange?.Invoke(this, true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        HasFocus = false;
        OnFocusChange?.Invoke(this, false);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!IsPinned)
            return;
        
        // Moves by the pointer delta, then clamps the anchored position. Example: a 1920x1080
        // reference resolution and a 400x200 popup keep x in 0..1520 and y in 100..980.
        transform.position += (Vector3)eventData.delta;

        var self = (RectTransform) transform;
        var pos = self.anchoredPosition;
        var screenRect = UIManager.ReferenceResolution;
        pos.x = Mathf.Clamp(pos.x, 0, screenRect.x - self.rect.width);
        pos.y = Mathf.Clamp(pos.y, self.rect.height / 2.0f, screenRect.y - self.rect.height / 2.0f);
        self.anchoredPosition = pos;
    }

    protected void Update()
    {
        // Fires on the first frame more than five seconds after the previous call or after Awake.
        if (UpdateCallback != null && Time.time > (LastUpdateTime + 5))
        {
            UpdateCallback(this);
            LastUpdateTime = Time.time;
        }
    }
}
