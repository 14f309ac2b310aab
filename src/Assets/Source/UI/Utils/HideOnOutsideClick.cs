/*
 * Hides a panel when a left click both starts and ends outside it. Pointer enter and exit track
 * whether the pointer is over the object. A press outside sets _clicked, and the following release
 * outside hides the panel: through onHide if it has inspector listeners, otherwise through
 * IHideable.Hide, otherwise by deactivating the object. Visibility comes from the IHideable when
 * one exists, else from activeSelf.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class HideOnOutsideClick : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public UnityEvent onHide;
    public bool disableModalCheck;

    private IHideable _hideable;
    private bool _hasFocus;
    private bool _clicked;
    private bool _firstFrame;

    void Start()
    {
        _hideable = GetComponent<IHideable>();
        // The first Update after Start returns early, so no click is handled on that frame.
        _firstFrame = true;
    }

    void OnDisable()
    {
        // Clearing the flags on disable means a re-enabled panel starts with no pending click or
        // hover.
        _clicked = false;
        _hasFocus = false;
    }

    void Update()
    {
        if (_firstFrame)
        {
            _firstFrame = false;
            return;
        }

        if (_hideable != null ? _hideable.IsVisible : gameObject.activeSelf)
        {
            // While the modal dialog canvas is shown, the pointer counts as outside, so any click
            // can close this panel.
            if (!disableModalCheck && GameManager.UIManager.modalDialogCanvas.gameObject.activeSelf)
            {
                _hasFocus = false;
            }

            if (Mouse.current.leftButton.wasPressedThisFrame && !_hasFocus)
            {
                _clicked = true;
            }

            if (Mouse.current.leftButton.wasReleasedThisFrame)
            {
                if (_clicked && !_hasFocus)
                {
                    // GetPersistentEventCount counts only listeners set in the inspector;
                    // listeners added in code don't make this branch run.
                    if (onHide?.GetPersistentEventCount() > 0)
                    {
                        onHide.Invoke();
                    }
                    else if (_hideable != null)
                    {
                        _hideable.Hide();
                    }
                    else
                    {
                        gameObject.SetActive(false);
                    }
                }

                // Any release clears the pending press, so a press inside and a release outside
                // does nothing.
                _clicked = false;
            }
        }
    }

    public void OnPointerEnter(PointerEventData data)
    {
        _hasFocus = true;
    }

    public void OnPointerExit(PointerEventData data)
    {
        _hasFocus = false;
    }
}
