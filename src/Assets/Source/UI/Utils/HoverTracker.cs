/*
 * Forwards pointer enter and exit on this UI object to OnHoverStateChanged as true and false, when
 * a listener is set.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class HoverTracker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Action<bool> OnHoverStateChanged;

    public void OnPointerEnter(PointerEventData data)
    {
        OnHoverStateChanged?.Invoke(true);
    }

    public void OnPointerExit(PointerEventData data)
    {
        OnHoverStateChanged?.Invoke(false);
    }
}
