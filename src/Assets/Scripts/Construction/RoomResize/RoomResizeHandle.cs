/*
 * Lets the player resize one room by dragging the sprite that covers its tile bounds, and carries
 * a child button that removes the room. RoomResizeManager creates each handle, calls Initialize
 * and then SetRoom, and turns dragging on only for the handle under the mouse. A click on an
 * enabled handle records which edges the mouse tile lies on. On each later frame the mouse tile
 * becomes requested bounds, and any change is sent to the manager, which checks it and calls
 * SetRoom back with bounds it accepts. Releasing the button keeps the result, while the Cancel
 * action ends the drag as cancelled.
 */
using Unity.Entities;
using Unity.Entities.Serialization;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class RoomResizeHandle : MonoBehaviour
{
    public GameObject removeButtonPrefab;
    RoomResizeManager _manager;

    SpriteRenderer _handle;
    int _roomId;
    /// <summary>
    /// Accepted room bounds in tile cells, with max exclusive. The sprite, the button position and
    /// the edge tests all derive from it, and only SetRoom changes it.
    /// </summary>
    BoundsInt _bounds;
    /// <summary>
    /// Bounds requested during a drag. A rejected request stays here, so the same mouse tile is not
    /// sent to the manager again each frame. SetRoom and EndDrag reset it to _bounds.
    /// </summary>
    BoundsInt _targetBounds;
    /// <summary>
    /// Set by the manager for the hovered handle only; Update starts a drag only while it is true.
    /// </summary>
    bool _isEnabled;
    public bool IsDragging { get; private set; }

    // Used when dragging
    bool _leftDrag;
    bool _rightDrag;
    bool _topDrag;
    bool _bottomDrag;

    Transform _removeButton;

    public BoundsInt Bounds
    {
        get
        {
            return _bounds;
        }
    }

    public void Initialize(RoomResizeManager manager)
    {
        _manager = manager;

        // The button is parented with worldPositionStays false, so the local offset set in
        // UpdatePositionAndSize is relative to the handle. Its click asks the manager to remove
        // whichever room id the handle holds at that moment.
        _removeButton = Instantiate(removeButtonPrefab).transform;
        _removeButton.SetParent(transform, false);
        _removeButton.GetComponent<SpriteButton>().OnClick = () =>
        {
            _manager.OnRemoveButton(_roomId);
        };
    }

    // build state:	this is called when the room is focused
    // while resizing a different room: this is called with the ORIGINAL room data
    // resizing this room: these are called with the room's new data as drag is updated
    public void SetRoom(int roomId, BoundsInt bounds)
    {
        // Fetched lazily here because SetDragEnabled and UpdatePositionAndSize both use it, so
        // SetRoom must run before either of them.
        if (_handle == null)
        {
            _handle = GetComponent<SpriteRenderer>();
        }

        _roomId = roomId;
        _bounds = bounds;
        _targetBounds = _bounds;

        UpdatePositionAndSize();
    }

    public void SetDragEnabled(bool enabled)
    {
        _isEnabled = enabled;
        // The hovered handle draws at full white; the others are tinted to 80% grey at 80% alpha.
        _handle.color = enabled ? Color.white : new Color(0.8f, 0.8f, 0.8f, 0.8f);
    }

    void OnEnable()
    {
        // The null check covers OnEnable running during Instantiate, before Initialize has created
        // the button.
        if (_removeButton != null)
        {
            _removeButton.gameObject.SetActive(true);
        }
    }

    void OnDisable()
    {
        if (_removeButton != null)
        {
            _removeButton.gameObject.SetActive(false);
        }
    }

    void UpdatePositionAndSize()
    {
        // Cell corners are converted to world space and the handle is centred between them, at z
        // -0.5.
        Vector3 worldMin = GameManager.RoomManager.horizontalTilemap.CellToWorld(new Vector3Int(_bounds.min.x, _bounds.min.y, 0));
        Vector3 worldMax = GameManager.RoomManager.horizontalTilemap.CellToWorld(new Vector3Int(_bounds.max.x, _bounds.max.y, 0));
        Vector3 worldPos = (worldMin + worldMax) / 2f;
        worldPos.z = -0.5f;
        transform.position = worldPos;

        // The sprite size equals the room size in tiles; for example, 6 by 4 bounds give a 6x4
        // sprite.
        _handle.size = new Vector2(_bounds.size.x, _bounds.size.y);
        // Places the remove button one unit in from the top-right corner, in front of the sprite:
        // for a 6x4 room the local offset is (2, 1, -1).
        _removeButton.localPosition = new Vector3((_bounds.size.x / 2f) - 1f, (_bounds.size.y / 2f) - 1f, -1);
    }

    void Update()
    {
        var drag = GameManager.Input.Actions.Construction.Drag;
        if (IsDragging)
        {
            if (GameManager.Input.Actions.Construction.Cancel.WasPerformedThisFrame())
            {
                // Always exit drag when build is canceled (e.g. when hitting the back key)
                EndDrag(true);
            }
            else if (Mouse.current.leftButton.wasReleasedThisFrame)
            {
                // A release ends the drag as not cancelled. Until then, each frame updates the
                // requested bounds.
                EndDrag(false);
            }
            else
            {
                UpdateDragBounds();
            }
        }
        else if (_isEnabled && Mouse.current.leftButton.wasPressedThisFrame)
        {
            // Only the handle the manager marked as hovered reacts to a press, so overlapping
            // handles do not all start dragging.
            StartDrag();
        }
    }

    void StartDrag()
    {
        IsDragging = true;

        // Check which edges are being dragged
        Vector3Int mousePos = GameManager.UIManager.GetMouseTile();
        // A tile on the left column, the right column (max.x - 1, as max is exclusive) or the top
        // row marks that edge. A corner tile marks two edges, and a tile on none of them marks
        // nothing, so that drag changes no bounds.
        if (mousePos.x == _bounds.min.x)
        {
            _leftDrag = true;
        }
        if (mousePos.x == _bounds.max.x - 1)
        {
            _rightDrag = true;
        }
        if (mousePos.y == _bounds.max.y - 1)
        {
            _topDrag = true;
        }

        // The manager records this handle as active and tells the room builder that a resize has
        // started.
        _manager.StartDrag(this, _roomId);
    }

    void UpdateDragBounds()
    {
        Vector3Int mousePos = GameManager.UIManager.GetMouseTile();

        Vector3Int targetMin = _targetBounds.min;
        Vector3Int targetMax = _targetBounds.max;

        if (_leftDrag)
        {
            targetMin.x = mousePos.x;
        }
        if (_rightDrag)
        {
            // Max is exclusive, so the dragged edge is the mouse tile plus one: a mouse at x 7
            // gives max.x 8, and the room keeps column 7.
            targetMax.x = mousePos.x + 1;
        }
        if (_bottomDrag)
        {
            targetMin.y = mousePos.y;
        }
        if (_topDrag)
        {
            targetMax.y = mousePos.y + 1;
        }

        // Only a change is reported. The manager may reject it; if it accepts, it calls SetRoom on
        // this handle, which resets _targetBounds to match.
        if (targetMin != _targetBounds.min || targetMax != _targetBounds.max)
        {
            _targetBounds.SetMinMax(targetMin, targetMax);
            _manager.DragUpdated(this, _roomId, _targetBounds);
        }
    }

    void EndDrag(bool cancelled)
    {
        IsDragging = false;
        _leftDrag = _rightDrag = _topDrag = _bottomDrag = false;
        // Clearing the flags and the request makes the next drag start from the current bounds.
        _targetBounds = _bounds;

        if (cancelled)
        {
            // On cancel, the sprite is laid out again from _bounds before the manager and builder
            // are told.
            UpdatePositionAndSize();
        }

        _manager.EndDrag(_roomId, cancelled);
    }
}
