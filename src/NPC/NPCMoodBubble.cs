/*
 * Shows an icon bubble above an NPC's Spine "Head" bone and keeps it in place each frame. The
 * name-based ShowIcon tries three icon registries in turn, while the potion-based overload shows a
 * bottle sprite and can add a no-sign overlay. Update does nothing while the bubble is inactive;
 * otherwise it places the bubble relative to the head and mirrors it to match the skeleton's
 * facing. Start caches the animation and head bone that Update reads.
 */
using System;
using Unity.Collections;
using Spine.Unity;
using UnityEngine;
using Object = UnityEngine.Object;

public class NPCMoodBubble : MonoBehaviour
{
    /// <summary>
    /// Name of the icon shown by the name-based ShowIcon; Hide clears it to empty, and the potion
    /// overload leaves it unchanged.
    /// </summary>
    public FixedString128 BubbleName { get; private set; }
    public GameObject bubble;
    public SpriteRenderer icon;
    public SpriteRenderer noSign;
    public float xOffset;
    public float yOffset;

    SkeletonAnimation _animation;
    Spine.Bone _head;
    private float _startTime;

    private void Start()
    {
        _animation = GetComponent<SkeletonAnimation>();
        // Cached once, because Update reads this bone's position on every frame while the bubble
        // is active.
        _head = _animation.Skeleton.FindBone("Head");
    }

    public void ShowIcon(FixedString128 iconName)
    {
        Debug.Log($"SHOWICON {iconName}");
        // An empty name acts as a hide request, so callers can clear the bubble through the same
        // method.
        if (iconName.IsEmpty)
        {
            Hide();
            return;
        }
        
        bubble.gameObject.SetActive(true);
        noSign.gameObject.SetActive(false);
        
        BubbleName = iconName;
        
        var registry = GameManager.UIManager.IconRegistry;
        // The lookup tries the customer signal atlas, then notification icons, then small trait
        // icons, and the first non-null sprite wins.
        icon.sprite = registry.customerSignalsAtlas.GetSprite(iconName.ToString());
        if (icon.sprite == null)
            icon.sprite = registry.GetNotificationIcon(iconName.ToString());
        if (icon.sprite == null)
            icon.sprite = registry.GetTraitIconByName(iconName.ToString(), small: true);
        
        _startTime = GameManager.Singletons.Get<GameTime>().Time;
    }

    public void ShowIcon(Guid potionId, bool showNoSign)
    {
        var unit = Inventory.Database.GetUnit(potionId);
        var sprite = GameManager.UIManager.bottleIconManager.GetBottleSprite(unit.entity, true);
        icon.sprite = sprite;
        
        bubble.gameObject.SetActive(true);
        noSign.gameObject.SetActive(showNoSign);
        _startTime = GameManager.Singletons.Get<GameTime>().Time;
    }

    public void Hide()
    {
        bubble.gameObject.SetActive(false);
        BubbleName = "";
    }
    
    private void Update()
    {
        if (!bubble.gameObject.activeSelf)
            return;
        
        // Mathf.Sign returns 1 or -1 (1 for zero), so with xOffset 0.5 and a negative ScaleX the
        // bubble sits at -0.5, on the other side of the head.
        var flip = Mathf.Sign(_animation.Skeleton.ScaleX);
        var xFlippedOffset = xOffset * flip;
        bubble.transform.localPosition = _head.GetSkeletonSpacePosition() + new Vector2(xFlippedOffset, yOffset);
        // The bubble and icon take the same flip so the icon stays mirrored together with its
        // bubble.
        bubble.transform.localScale = new Vector3(flip, 1, 0);
        icon.transform.localScale = new Vector3(flip, 1, 0);
    }
}
