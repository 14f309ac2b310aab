/*
 * Draws a clickable marker over one equipment entity while workers are being assigned. SetTarget
 * reads the entity's prefab name, optional instance number and world bounds, then sizes and places
 * a border and a status icon. SetAvailable and SetAssigned choose the icon and gate input. Awake
 * routes the SpriteButton's pointer events into local hover state and forwards them through the
 * OnClick, OnMouseEnter and OnMouseExit callbacks that the owner assigns.
 */
using System;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Tilemaps;

public class EquipmentAssignmentOverlay : MonoBehaviour, IAssignmentOverlay
{
    public Action<IAssignmentOverlay> OnClick { get; set; }
    public Action<IAssignmentOverlay> OnMouseEnter { get; set; }
    public Action<IAssignmentOverlay> OnMouseExit { get; set; }

    public SpriteRenderer border;
    public SpriteRenderer checkmark;
    public SpriteButton button;

    public Sprite checkmarkSprite;
    public Sprite crossSprite;
    public Sprite unavailableSprite;

    private Entity _target;
    private string _targetName;
    private bool _isAssigned;
    private bool _isHovered;
    private bool _isAvailable;

    public Entity Target => _target;

    public string Name => _targetName;

    public bool IsAssigned => _isAssigned;

    private void Awake()
    {
        button.OnClick = OnButtonClick;
        button.OnPointerEnter = OnPointerEnter;
        button.OnPointerExit = OnPointerExit;
    }

    public void SetTarget(Entity target)
    {
        _target = target;

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // The target must carry EntityPrefab and RoomContent, because both are read with
        // GetComponentData.
        EntityPrefab entityPrefab = entityManager.GetComponentData<EntityPrefab>(target);
        // The localization key is the prefab name with "/Name" appended.
        string name = Localize.GetText(entityPrefab.PrefabName + "/Name");

        if (entityManager.HasComponent<PrefabInstanceId>(target))
        {
            PrefabInstanceId instanceId = entityManager.GetComponentData<PrefabInstanceId>(target);
            // With a localized name of "Desk" and an instance Id of 3, the label becomes "Desk 3".
            _targetName = name + " " + instanceId.Id;
        }
        else
        {
            _targetName = name;
        }

        // Get bounds
        RoomContent roomContent = entityManager.GetComponentData<RoomContent>(target);
        Bounds worldBounds = roomContent.WorldBounds;
        border.size = new Vector2(worldBounds.size.x, worldBounds.size.y);
        // The BoxCollider2D on the border is resized to match, so the pointer area covers the same
        // rectangle that is drawn.
        border.GetComponent<BoxCollider2D>().size = border.size;

        // Position overlay
        Tilemap tilemap = GameManager.RoomManager.horizontalTilemap;
        // The overlay sits at z -1.5, while room overlays use -1.
        transform.position = new Vector3(worldBounds.center.x, worldBounds.center.y, -1.5f);

        // The icon is centred horizontally and placed one world unit above the bottom edge of the
        // bounds.
        checkmark.transform.position = new Vector3(worldBounds.center.x, worldBounds.min.y + 1f, 0f);
    }

    public void SetAssigned(bool assigned)
    {
        _isAssigned = assigned;
        if (_isAssigned)
        {
            checkmark.sprite = checkmarkSprite;
        }
        else
        {
            // This reads _isAvailable as it is at the time of the call, so SetAvailable has to run
            // before SetAssigned for the cross or unavailable icon to be current.
            checkmark.sprite = _isAvailable ? crossSprite : unavailableSprite;
        }
    }

    public void SetAvailable(bool available)
    {
        _isAvailable = available;
        // The button component is disabled for unavailable targets, and OnButtonClick checks
        // _isAvailable again.
        button.enabled = available;
    }

    private void OnButtonClick()
    {
        if (GameManager.UIManager.IsModalDimmerActive())
        {
            return;
        }

        // A click counts only while the pointer is recorded as over this overlay.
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

        _isHovered = true;
        OnMouseEnter?.Invoke(this);
    }

    private void OnPointerExit()
    {
        // Exit is not gated by the modal dimmer, so hover state still clears while a dialog is
        // open.
        _isHovered = false;
        OnMouseExit?.Invoke(this);
    }
}
