/*
 * While the pointer is over a processed ingredient's icon, shows a second icon built from a fresh
 * Ingredient with the same id, placed just behind the hovered one. It listens to the sibling
 * IngredientIcon's HoverOn and HoverOff events while enabled. The copy is created from iconPrefab
 * under the same parent, with matching anchors and position, and its anchored position is resynced
 * every frame. The copy is destroyed on hover exit or when a drag starts on the icon.
 */
using UnityEngine;

public class IngredientIconFullHover : MonoBehaviour
{
    public GameObject iconPrefab = default!;
    private IngredientIcon? _icon;
    private IngredientIcon? _hover;

    private DragStarter? _drag;

    private void Awake()
    {
        _icon = GetComponent<IngredientIcon>();
    }

    private void OnEnable()
    {
        _icon.HoverOn += HoverOn;
        _icon.HoverOff += HoverOff;
    }

    private void OnDisable()
    {
        _icon.HoverOn -= HoverOn;
        _icon.HoverOff -= HoverOff;
    }

    void Update()
    {
        if(_hover == null)
        {
            return;
        }

        RectTransform parentTransform = (RectTransform)_icon.transform;
        ((RectTransform)_hover.transform).anchoredPosition = parentTransform.anchoredPosition;
    }

    private void HoverOn(IngredientIcon icon)
    {
        Ingredient ingredient = icon.Ingredient;
        // Skipped while dragging, for ingredients with no processes, or when a copy already
        // exists, so at most one copy exists at a time.
        if (GameManager.UIManager.alchemyView.IsDragging || ingredient.Processes.Value == 0 || _hover != null)
        {
            return;
        }

        Ingredient drugIngredient = new Ingredient(ingredient.Id);
        _hover = Instantiate(iconPrefab).GetComponent<IngredientIcon>();
        RectTransform hoverTransform = (RectTransform)_hover.transform;
        hoverTransform.SetParent(_icon.transform.parent);
        // One index below the icon, clamped at 0, so the copy is drawn before it and therefore
        // behind it.
        hoverTransform.SetSiblingIndex(Mathf.Max(_icon.transform.GetSiblingIndex() - 1, 0));

        RectTransform iconTransform = (RectTransform)_icon.transform;
        hoverTransform.anchorMin = iconTransform.anchorMin;
        hoverTransform.anchorMax = iconTransform.anchorMax;
        hoverTransform.anchoredPosition = iconTransform.anchoredPosition;
        hoverTransform.pivot = new Vector2(0.5f, 0.5f);
        hoverTransform.localScale = Vector3.one;

        _hover.SetIngredient(drugIngredient);
        _hover.Size = icon.Size;

        // Stored so HoverOff can remove the subscription.
        _drag = icon.GetComponent<DragStarter>();
        if (_drag != null)
        {
             _drag.OnDragStarted+= OnDragStarted;
        }
    }

    private void HoverOff(IngredientIcon icon)
    {
        if (_drag != null)
        {
            _drag.OnDragStarted -= OnDragStarted;
            _drag = null;
        }
        if (_hover != null)
        {
            Destroy(_hover.gameObject);
            _hover = null;
        }
    }

    /// <summary>
    /// Removes the copy when a drag begins; unsubscribing from the sender again is harmless if
    /// HoverOff already did it.
    /// </summary>
    private void OnDragStarted(DragStarter drag, object dragData)
    {
        HoverOff(_icon);
        drag.OnDragStarted -= OnDragStarted;
    }
}
