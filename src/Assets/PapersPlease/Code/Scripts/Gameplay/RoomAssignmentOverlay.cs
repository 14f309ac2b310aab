/*
 * Draws a clickable highlight over one room while workers are being assigned. SetTarget converts
 * the room's cell bounds into a world-space size and centre, and builds a display name from the
 * room type or its name key. SetAssigned shows assigned rooms with a permanent border and a clear
 * fill, and unassigned rooms with a tinted fill. It also swaps the SpriteButton's hover colours to
 * match, and pointer events show the border on unassigned rooms only while hovered. Events are
 * forwarded through the callbacks the owner sets.
 */
using System;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Tilemaps;

public class RoomAssignmentOverlay : MonoBehaviour, IAssignmentOverlay
{
    public Action<IAssignmentOverlay> OnClick { get; set; }
    public Action<IAssignmentOverlay> OnMouseEnter { get; set; }
    public Action<IAssignmentOverlay> OnMouseExit { get; set; }

    public SpriteRenderer border;
    public SpriteRenderer overlay;
    public SpriteButton button;

    public Color assignedHoverColor;
    public Color unassignedColor;
    public Color unassignedHoverColor;

    private Entity _room;
    private string _roomName;
    private bool _isAssigned;
    private bool _isHovered;
    private bool _isAvailable;

    public Entity Target => _room;

    public string Name => _roomName;

    public bool IsAssigned => _isAssigned;

    private void Awake()
    {
        button.OnClick = OnButtonClick;
        button.OnPointerEnter = OnPointerEnter;
        button.OnPointerExit = OnPointerExit;
    }

    public void SetTarget(Entity room)
    {
        _room = room;

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Room roomData = entityManager.GetComponentData<Room>(_room);
        BoundsInt roomBounds = roomData.Bounds;

        // The fill is scaled to the world-space size, while the border size uses the raw cell
        // counts.
        Rect tilemapBounds = GameManager.RoomManager.CellToWorldBounds(roomBounds, true);
        border.size = new Vector2(roomBounds.size.x, roomBounds.size.y);
        overlay.transform.localScale = new Vector3(tilemapBounds.size.x, tilemapBounds.size.y, 1f);

        // Position overlay
        Tilemap tilemap = GameManager.RoomManager.horizontalTilemap;
        // BoundsInt.max is exclusive, so the last cell is max minus one. For min (0,0) and size
        // (4,2), the centres of cells (0,0) and (3,1) are averaged to give the middle of the
        // block.
        Vector3 min = tilemap.GetCellCenterWorld(roomBounds.min);
        Vector3 max = tilemap.GetCellCenterWorld(roomBounds.max - new Vector3Int(1, 1, 0));
        Vector3 center = (min + max) / 2f;
        transform.position = new Vector3(center.x, center.y, -1f);

        // The room type's name is tried first, and the room's NameKey is used when that localizes
        // to null or empty.
        string name = Localize.GetText(RoomManager.GetRoomName(roomData.Type).ToString());

        if (string.IsNullOrEmpty(name))
        {
            name = Localize.GetText(roomData.NameKey.ToString());
        }

        if (entityManager.HasComponent<PrefabInstanceId>(room))
        {
            PrefabInstanceId instanceId = entityManager.GetComponentData<PrefabInstanceId>(room);
            _roomName = name + " " + instanceId.Id;
        }
        else
        {
            _roomName = name;
        }
    }

    public void SetAssigned(bool assigned)
    {
        _isAssigned = assigned;
        if (_isAssigned)
        {
            border.gameObject.SetActive(true);
            // The fill colour is set now for the current hover state. The button's off and on
            // colours are swapped so later hover changes use the assigned pair.
            overlay.color = _isHovered ? assignedHoverColor : Color.clear;
            button.hoverOffColor = Color.clear;
            button.hoverOnColor = assignedHoverColor;
        }
        else
        {
            // The border is hidden for unassigned rooms. OnPointerEnter shows it again while
            // hovered.
            border.gameObject.SetActive(false);
            overlay.color = _isHovered ? unassignedHoverColor : unassignedColor;
            button.hoverOffColor = unassignedColor;
            button.hoverOnColor = unassignedHoverColor;
        }
    }

    public void SetAvailable(bool available)
    {
        // The button stays enabled. Availability only matters in OnButtonClick.
        _isAvailable = available;
    }

    private void OnButtonClick()
    {
        if (GameManager.UIManager.IsModalDimmerActive())
        {
            return;
        }

        if (_isAvailable && _isHovered)
        {
            AudioManager.PlayAudio("ui_ledger_common_button");
            OnClick?.Invoke(this);
        }
    }

    private void OnPointerEnter()
    {
        if (GameManager.UIManager.IsModalDimmerActive())
        {
            return;
        }

        // Assigned rooms always keep their border, so only unassigned rooms toggle it on hover.
        if (!_isAssigned)
        {
            border.gameObject.SetActive(true);
        }
        _isHovered = true;
        OnMouseEnter?.Invoke(this);
    }

    private void OnPointerExit()
    {
        // Exit is not gated by the modal dimmer, so the border and hover state still reset while a
        // dialog is open.
        if (!_isAssigned)
        {
            border.gameObject.SetActive(false);
        }
        _isHovered = false;
        OnMouseExit?.Invoke(this);
    }
}
