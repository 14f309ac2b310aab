/*
 * The EventSystem calls the three explicit interface handlers, which update IsHovered and the
 * sprite tint where they apply and then raise the matching Action, so callers subscribe to
 * OnClick, OnPointerEnter and OnPointerExit.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

// A clickable world-space sprite: raises its callbacks on pointer events and tints its sprite while hovered.
public class SpriteButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    public SpriteRenderer spriteRenderer;
    public Color hoverOnColor = Color.white;
    public Color hoverOffColor = Color.white;

    public Action OnClick;
    public Action OnPointerEnter;
    public Action OnPointerExit;

    public bool IsHovered { get; private set; }

    void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
    {
        if (enabled)
            OnClick?.Invoke();
    }

    void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
    {
        if (!enabled)
            return;
        IsHovered = true;
        if (spriteRenderer != null)
            spriteRenderer.color = hoverOnColor;
        OnPointerEnter?.Invoke();
    }

    void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
    {
        // Exit is not gated by enabled, so a hover begun before the component was disabled still
        // ends and restores hoverOffColor.
        IsHovered = false;
        if (spriteRenderer != null)
            spriteRenderer.color = hoverOffColor;
        OnPointerExit?.Invoke();
    }
}
