/*
 * Shows a clickable overlay sized to a placed room content's bounds while construction mode is
 * active. Initialize must run first. It stores the entity and its ConstructionData, creates a
 * remove button and, when the content has prefab variants, two arrow buttons, then lays them all
 * out through SetPosition. Hovering in the None state highlights the item, shows the arrows, sets
 * construction tooltips and subscribes the rotate and variant keys on the shared input actions.
 * Leaving the overlay or destroying it removes those subscriptions. Rotation and variant changes
 * go to the construction manager's room content builder, and the data it returns replaces _data.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Cursor = UnityEngine.Cursor;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class RoomContentConstructionOverlay : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Only changes the sprite tint in SetState, but hover behaviour in OnPointerEnter and
    /// OnPointerExit also reads it: highlight, arrows, key bindings and tooltips apply only in
    /// None.
    /// </summary>
    public enum State
    {
        None,
        Move,
        Remove,
    };

    public Color validColor, moveColor, removeColor;
    public GameObject removeButtonPrefab, guidanceSignRotateButtonPrefab, variantButtonPrefab, highlight;

    private SpriteRenderer _sprite;
    private Transform _removeButton, _signButton;               // for removing and rotating sign content
    private SpriteButton _leftVariantButton, _rightVariantButton;

    /// <summary>
    /// Collider size multiplied by local scale, computed once in Initialize and used by SetPosition
    /// to inset the arrow buttons from the overlay edges.
    /// </summary>
    private Vector2 _variantButtonSize;

    private Entity _entity;
    private ConstructionData _data;
    private Action _clickCallback;
    State _state;

    private bool _canBeRotated = false;
    private bool _hasVariants = false;
    private bool _hasFocus = false;

    /// <summary>
    /// Set in Initialize and cleared by the first Update, so OnPointerClick ignores any click
    /// delivered before the overlay has run one Update.
    /// </summary>
    private bool _firstFrame;

    public bool CanRotate => _canBeRotated;
    public bool HasVariants => _hasVariants;

    /// <summary>
    /// Must be called before SetPosition or SetState, because _sprite is fetched here. The
    /// removeCallback goes to the remove button, and the clickCallback runs on a left click of the
    /// overlay itself.
    /// </summary>
    public void Initialize(Entity entity, Bounds bounds, Action clickCallback, Action removeCallback, ConstructionData data)
    {
        _entity = entity;
        _sprite = GetComponent<SpriteRenderer>();
        _sprite.color = validColor;
        _data = data;
        _clickCallback = clickCallback;
        _firstFrame = true;

        _removeButton = Instantiate(removeButtonPrefab).transform;
        _removeButton.SetParent(transform, false);
        _removeButton.GetComponent<SpriteButton>().OnClick = removeCallback;

        _hasFocus = false;
        _canBeRotated = false;
        // Reads the GuidanceSign component, so a CustomerGuide entity is expected to carry one.
        // Department signs stay fixed; other guide signs may be rotated.
        if (data.ContentType == RoomContentType.CustomerGuide)
        {
            var manager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
            var sign = manager.GetComponentData<GuidanceSign>(entity);
            if (!sign.IsDepartmentSign)
                _canBeRotated = true;
        }

        // Decor and artifacts are rotatable regardless of the sign check above.
        if(data.ContentType == RoomContentType.Decor ||
            data.Group == ConstructionDataGroup.Artifacts)
            _canBeRotated = true;

        //This is for items that have different prefab/appearance variants

        if (PrefabVariantManager.NumVariants(data.Id) > 0)
        {
            _hasVariants = true;
            _leftVariantButton = Instantiate(variantButtonPrefab).GetComponent<SpriteButton>();
            _leftVariantButton.transform.SetParent(transform, false);
            _leftVariantButton.GetComponent<SpriteButton>().OnClick = () => OnChangeVariant(-1);

            _rightVariantButton = Instantiate(variantButtonPrefab).GetComponent<SpriteButton>();
            _rightVariantButton.transform.SetParent(transform, false);
            // The right arrow reuses the same prefab, turned 180 degrees so it points the other
            // way.
            _rightVariantButton.transform.localRotation = Quaternion.Euler(0, 0, 180);
            _rightVariantButton.GetComponent<SpriteButton>().OnClick = () => OnChangeVariant(1);

            _variantButtonSize = _leftVariantButton.GetComponent<BoxCollider2D>().size * _leftVariantButton.transform.localScale;

            // Arrows stay hidden until OnPointerEnter shows them.
            _leftVariantButton.gameObject.SetActive(false);
            _rightVariantButton.gameObject.SetActive(false);
        }


        // Runs last because it positions the arrows using _variantButtonSize.
        SetPosition(bounds);
    }

    /// <summary>
    /// Removing a handler that was never added leaves an event unchanged, so all three handlers are
    /// removed without checking _canBeRotated or _hasVariants.
    /// </summary>
    void OnDestroy()
    {
        GameManager.Input.Actions.Construction.Rotate.performed -= OnRotateKey;

        GameManager.Input.Actions.Construction.PreviousVariant.performed -= OnPreviousVariantKey;
        GameManager.Input.Actions.Construction.NextVariant.performed -= OnNextVariantKey;
    }

    /// <summary>
    /// Matches the sprite, highlight and collider to the bounds and keeps the buttons at the edges.
    /// For example, bounds of 3 by 2 put the remove button at (1, 0.5, -1), half a unit inside the
    /// top right corner.
    /// </summary>
    public void SetPosition(Bounds bounds)
    {
        transform.position = bounds.center;
        _sprite.size = new Vector2(bounds.size.x, bounds.size.y);
        highlight.transform.localScale = new Vector3(bounds.size.x, bounds.size.y, 1);
        GetComponent<BoxCollider2D>().size = new Vector2(bounds.size.x, bounds.size.y);

        _removeButton.localPosition = new Vector3(bounds.size.x / 2 - 0.5f, bounds.size.y / 2 - 0.5f, -1);

        if (_hasVariants)
        {
            // Each arrow sits on a side edge, pushed a quarter unit outward. With a width of 3 and
            // a 0.5-wide button, the left arrow is at x = -1.5 + 0.25 - 0.25 = -1.5, and the right
            // arrow at 1.5.
            _leftVariantButton.transform.localPosition = new Vector3(-(float)bounds.size.x / 2 + _variantButtonSize.x / 2 - 0.25f, 0, -2);
            _rightVariantButton.transform.localPosition = new Vector3((float)bounds.size.x / 2 - _variantButtonSize.x / 2 + 0.25f, 0, -2);
        }

        // For a 1 by 1 item the base position is (0, 0, -1), the tile centre. Adding (0.5, 0.5,
        // -1) moves the button to the corner at (0.5, 0.5, -2).
        if(bounds.size.x == 1 && bounds.size.y == 1)
        {
            _removeButton.localPosition += new Vector3(0.5f, 0.5f, -1);
        }
    }


    public void SetState(State state)
    {
        _state = state;

        switch (state)
        {
            case State.None:
                _sprite.color = validColor;
                break;
            case State.Move:
                _sprite.color = moveColor;
                break;
            case State.Remove:
                _sprite.color = removeColor;
                break;
        }
    }

    public void OnPointerClick(PointerEventData data)
    {
        if (_firstFrame) return;

        if (data.button == PointerEventData.InputButton.Left)
        {
            _clickCallback?.Invoke();
        }
    }

    /// <summary>
    /// Does nothing while the construction manager is building, so _hasFocus stays false then.
    /// Content with an UnderConstruction component gets focus but no highlight, bindings or
    /// tooltip.
    /// </summary>
    public void OnPointerEnter(PointerEventData data)
    {
        if (GameManager.ConstructionManager.IsBuilding) return;

        _hasFocus = true;

        var manager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        bool isUnderRemodeling = manager.HasComponent<UnderConstruction>(_entity);

        if (_state == State.None && !isUnderRemodeling)
        {
            highlight.SetActive(true);

            if (_canBeRotated)
            {
                GameManager.Input.Actions.Construction.Rotate.performed += OnRotateKey;
            }

            if(_hasVariants)
            {
                GameManager.Input.Actions.Construction.PreviousVariant.performed += OnPreviousVariantKey;
                GameManager.Input.Actions.Construction.NextVariant.performed += OnNextVariantKey;

                _leftVariantButton.gameObject.SetActive(true);
                _rightVariantButton.gameObject.SetActive(true);
            }

            // Picks the tooltip set from the two capabilities. Move is always listed, and
            // BrowseStyles and Rotate are added when variants or rotation apply.
            if (_canBeRotated && _hasVariants)
                GameManager.ConstructionManager.SetTooltip( ConstructionTooltip.TooltipType.Move, ConstructionTooltip.TooltipType.BrowseStyles, ConstructionTooltip.TooltipType.Rotate);
            else if (_canBeRotated)
                GameManager.ConstructionManager.SetTooltip(ConstructionTooltip.TooltipType.Move, ConstructionTooltip.TooltipType.Rotate);
            else if (_hasVariants)
                GameManager.ConstructionManager.SetTooltip(ConstructionTooltip.TooltipType.Move, ConstructionTooltip.TooltipType.BrowseStyles);
            else
                GameManager.ConstructionManager.SetTooltip(ConstructionTooltip.TooltipType.Move);
        }
    }

    /// <summary>
    /// Always hides the highlight and drops the key bindings. The tooltip is cleared only when not
    /// building and in the None state, matching the case where OnPointerEnter set it.
    /// </summary>
    public void OnPointerExit(PointerEventData data)
    {
        highlight.SetActive(false);
        _hasFocus = false;

        if (_canBeRotated)
        {
            GameManager.Input.Actions.Construction.Rotate.performed -= OnRotateKey;
        }
        if (_hasVariants)
        {
            GameManager.Input.Actions.Construction.PreviousVariant.performed -= OnPreviousVariantKey;
            GameManager.Input.Actions.Construction.NextVariant.performed -= OnNextVariantKey;
        }
        if (!GameManager.ConstructionManager.IsBuilding && _state == State.None)
        {
            GameManager.ConstructionManager.SetTooltip();
        }
    }

    private void Update()
    {
        _firstFrame = false;

        // Hides the arrows once the pointer has left the overlay and neither arrow is hovered, so
        // moving from the overlay onto an arrow keeps both visible.
        if (_hasVariants && !_hasFocus && _leftVariantButton.gameObject.activeSelf)
        {
            if(!_leftVariantButton.IsHovered && !_rightVariantButton.IsHovered)
            {
                _leftVariantButton.gameObject.SetActive(false);
                _rightVariantButton.gameObject.SetActive(false);
            }
        }
    }

    private void OnRotateKey(InputAction.CallbackContext ctx)
    {
        Rotate();
    }

    private void OnPreviousVariantKey(InputAction.CallbackContext ctx)
    {
        OnChangeVariant(-1);
    }

    private void OnNextVariantKey(InputAction.CallbackContext ctx)
    {
        OnChangeVariant(1);
    }

    /// <summary>
    /// Steps through the variant list with wraparound. With 3 variants and the current one at index
    /// 0, a direction of -1 gives -1, which wraps to 2. A current variant not found in the list
    /// counts as index 0, so +1 then selects index 1.
    /// </summary>
    private void OnChangeVariant(int direction)
    {
        var variants = PrefabVariantManager.GetVariants(_data.Id);
        if (variants == null || variants.Count == 0) return;
        var variantId = _data.VariantId;
        int index = variants.FindIndex(v => v.variantId.Guid == variantId);
        if(index == -1)
        {
            index = 0;
        }
        index += direction;
        if(index < 0)
        {
            index = variants.Count - 1;
        }
        else if(index >= variants.Count)
        {
            index = 0;
        }
        // The builder returns the updated data, which replaces _data so later steps start from the
        // new VariantId.
        _data = GameManager.ConstructionManager.roomContentBuilder.SetVariant(_entity, variants[index]);
    }

    public void Rotate()
    {
        GameManager.ConstructionManager.roomContentBuilder.RotateContent(_entity);
    }
}
