/*
 * Tracks one transient popup and one pinned popup for the ledger, instantiating popups from
 * Addressables beside an anchor rect. Pinning moves a popup from _popup to _pinnedPopup through
 * its OnIsPinnedChange event, so a fresh transient popup can open next to it. Transient popups
 * close when the pointer leaves both popup and anchor, when the ledger hides, or through
 * HidePopup; the scrollbar margin counts as inside so the pointer can pass over it.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;

public class LedgerStickyPopupManager : MonoBehaviour
{
    public RectTransform scrollbarMargin;
    public float popupMargin;
    
    private PinnablePopup _pinnedPopup;
    public PinnablePopup PinnedPopup => _pinnedPopup;

    public bool OverrideParentHide { get; set; }
    
    private PinnablePopup _popup;
    
    private void Start()
    {
        GameManager.UIManager.ledgerPanel.OnHide += OnLedgerHide;
    }

    /// <summary>
    /// Returns null when the current popup already shows the same data or anchor, so callers must
    /// handle null. WaitForCompletion loads and instantiates synchronously, blocking the frame.
    /// </summary>
    public GameObject ShowPopup(AssetReference popupAsset, RectTransform anchorTransform, string data = null)
    {
        if (_popup != null)
        {
            if ((data != null && _popup.SourceData == data) || _popup.SourceObject == anchorTransform)
                return null;
        }

        if (_popup != null)
        {
            _popup.Hide();
            _popup = null;
        }
        
        GameObject popupObject = Addressables.InstantiateAsync(popupAsset).WaitForCompletion();
        _popup = popupObject.GetComponent<PinnablePopup>();
        _popup.SourceObject = anchorTransform;
        _popup.SourceData = data;
        _popup.OnFocusChange += OnPopupFocus;
        _popup.OnIsPinnedChange += OnIsPinnedChange;

        RectTransform popupRect = (RectTransform)popupObject.transform;
        popupRect.SetParent(GameManager.UIManager.popupCanvas, false);
        popupRect.anchoredPosition = UIHelpers.CalculateTooltipPosition(anchorTransform, popupRect) + new Vector2(popupMargin, 0);
        
        return popupObject;
    }

    public void HidePopup(bool force = false)
    {
        if (_popup == null)
        {
            return;
        }
        
        // Without force, a popup stays while overridden, hovered or pinned, or while the mouse is
        // over it or the scrollbar margin; force skips both checks.
        if (OverrideParentHide || _popup.HasFocus || _popup.IsPinned)
        {
            if (!force)
            {
                return;
            }
        }

        var screenPos = Mouse.current.position.ReadValue();

        if (RectTransformUtility.RectangleContainsScreenPoint(_popup.transform as RectTransform, screenPos)
            || RectTransformUtility.RectangleContainsScreenPoint(scrollbarMargin, screenPos))
        {
            if (!force)
            {
                return;
            }
        }

        _popup.Hide();
        _popup = null;
    }

    private void OnLedgerHide()
    {
        // A popup under the pointer survives the ledger closing.
        if (_popup != null && !_popup.HasFocus)
        {
            _popup.Hide();
            _popup = null;
        }
    }

    public void HideAllPopups()
    {
        HidePopup(true);

        if (_pinnedPopup != null)
        {
            _pinnedPopup.Hide();
            _pinnedPopup = null;
        }
    }

    public void OnIsPinnedChange(PinnablePopup popup, bool isPinned)
    {
        if (isPinned)
        {
            _pinnedPopup = popup;
            _popup = null;
        }
        else
        {
            // Unpinning hides the pinned popup rather than returning it to the transient slot.
            _pinnedPopup.Hide();
            _pinnedPopup = null;
        }
    }

    private void OnPopupFocus(PinnablePopup popup, bool hasFocus)
    {
        if (!hasFocus && !popup.IsPinned)
        {
            var screenPos = Mouse.current.position.ReadValue();

            // A popup with no anchor always closes; otherwise it stays if the pointer moved onto
            // its anchor or the scrollbar margin.
            if (popup.SourceObject == null || (!RectTransformUtility.RectangleContainsScreenPoint(popup.SourceObject, screenPos)
                                           && !RectTransformUtility.RectangleContainsScreenPoint(scrollbarMargin, screenPos)))
            {
                popup.Hide();
                if (_popup == popup)
                    _popup = null;
            }
        }
    }
}
