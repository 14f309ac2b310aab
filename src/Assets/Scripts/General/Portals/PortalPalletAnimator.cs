/*
 * Plays a pallet's Spine delivery animation on any frame its ECS entity reports a portal transfer,
 * then returns it to its idle loop. It reads the flags that ProcessPortalPallets sets during the
 * simulation.
 */
using Spine;
using Spine.Unity;
using Unity.Entities;
using UnityEngine;

public class PortalPalletAnimator : MonoBehaviour
{
    public string onAnimation;
    public string deliveryAnimation;

    private void Update()
    {
        // Entity.Null means this GameObject has no linked entity yet. The Exists check below
        // covers entities that have since been destroyed.
        var entity = GameManager.AssetManager.GetEntity(gameObject);
        if (entity == Entity.Null)
            return;

        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (!manager.Exists(entity))
            return;

        var animationState = GetComponent<SkeletonAnimation>().AnimationState;

        // The receiver is checked first, so an entity with both components only reacts to its
        // receiver flag.
        if (manager.HasComponent<PortalPalletReceiver>(entity))
        {
            var receiver = manager.GetComponentData<PortalPalletReceiver>(entity);
            if (receiver.ReceivedItemsThisFrame)
            {
                // The delivery clip plays once on track 0. The on clip is queued to loop straight
                // after it.
                animationState.SetAnimation(0, deliveryAnimation, false);
                animationState.AddAnimation(0, onAnimation, true, 0f);
            }
        }
        else if (manager.HasComponent<PortalPalletSender>(entity))
        {
            var sender = manager.GetComponentData<PortalPalletSender>(entity);
            if (sender.SentItemsThisFrame)
            {
                animationState.SetAnimation(0, deliveryAnimation, false);
                animationState.AddAnimation(0, onAnimation, true, 0f);
            }
        }
    }
}
