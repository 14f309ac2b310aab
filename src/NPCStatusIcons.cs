/*
 * Keeps one status icon above an NPC's Spine skeleton. SetHeadIcon chooses the sprite and toggles
 * visibility. Update moves the icon each frame to the "Head" bone's position, raised by yOffset.
 * Update does nothing until Start has cached the SkeletonAnimation.
 */
using Spine;
using Spine.Unity;
using Unity.Mathematics;
using UnityEngine;

public class NPCStatusIcons : MonoBehaviour
{
    public SpriteRenderer headIcon;
    public float yOffset;

    public NPCStatusIcon.IconType HeadIcon
    {
        get;
        private set;
    }

    public WorkerTrait HeadTrait
    {
        get;
        private set;
    }

    private float _sideOffset;
    private SkeletonAnimation _animation;
    private Bone _head;

    void Start()
    {
        _animation = GetComponent<SkeletonAnimation>();
        // The bone is looked up by name once here and then read on every Update.
        _head = _animation.Skeleton.FindBone("Head");
    }

    public void SetHeadIcon(NPCStatusIcon.IconType type, WorkerTrait trait)
    {
        if (type == NPCStatusIcon.IconType.None)
        {
            headIcon.gameObject.SetActive(false);
        }
        else
        {
            headIcon.gameObject.SetActive(true);
            // The Trait type takes the registry's active trait icon. Every other type goes through
            // GetIcon.
            headIcon.sprite = (type == NPCStatusIcon.IconType.Trait ) ? GameManager.UIManager.IconRegistry.GetTraitIcon(trait, true, TraitIconState.Active) : GetIcon(type);
        }

        HeadIcon = type;
        HeadTrait = trait;
    }

    void Update()
    {
        if (_animation == null)
            return;

        if (headIcon.gameObject.activeInHierarchy)
        {
            // The bone's skeleton-space position is used directly as the icon's local position,
            // then raised by yOffset.
            headIcon.transform.localPosition = _head.GetSkeletonSpacePosition() + new Vector2(0, yOffset);
        }
    }

    Sprite GetIcon(NPCStatusIcon.IconType type)
    {
        switch (type)
        {
            case NPCStatusIcon.IconType.Boosted:
                return GameManager.UIManager.IconRegistry.GetNotificationIcon("notification-icon-worker-boosted");

            case NPCStatusIcon.IconType.Efficient: 
                return GameManager.UIManager.IconRegistry.GetNotificationIcon("notification-icon-worker-efficiency-increased");

            case NPCStatusIcon.IconType.PromotionReady:
                return GameManager.UIManager.IconRegistry.GetNotificationIcon("signal-worker-promotion");

            case NPCStatusIcon.IconType.Tired:
                return GameManager.UIManager.IconRegistry.GetNotificationIcon("signal-worker-tired");
        }

        // Types without a case, such as Trait, get no sprite from here.
        return null;
    }
}
