/*
 * Converts an authored interactable into an entity with its interaction animation names and an
 * empty reservation buffer. When a default skin is set, it also adds a starting animation, a skin
 * and, if the Spine prefab has an anchor point, an anchor offset read from that prefab after
 * loading it synchronously.
 */
using System;
using Spine;
using Spine.Unity;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class NPCInteractAnimationsAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
  public AssetReference             monoPrefab;
  public int                        maxUsers;
  public string                     defaultAnimationSkin;
  public string                     onAnimation;
  public string                     offAnimation;
  public string                     npcStartAnimation;
  public string                     npcLoopAnimation;
  public string                     npcStopAnimation;

  public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
  {
    dstManager.AddComponentData(entity, new NPCInteractAnimations
    {
      MaxUsers             = maxUsers,
      OnAnimation          = onAnimation,
      OffAnimation         = offAnimation,
      NPCStartAnimation    = npcStartAnimation,
      NPCLoopAnimation     = npcLoopAnimation,
      NPCStopAnimation     = npcStopAnimation
    });

    // Starts empty; NPCInteraction.RemoveReservation removes entries from such a buffer by NPC
    // entity.
    dstManager.AddBuffer<NPCInteraction.Reserved>(entity);

    // Without a default skin, the entity gets no animation state, skin or anchor.
    if (!String.IsNullOrEmpty(defaultAnimationSkin))
    {
      dstManager.AddComponentData(entity, new AnimationState
      {
        Animation              = offAnimation
      });

      dstManager.AddComponentData(entity, new AnimationSkin
      {
        DefaultSkinName        = defaultAnimationSkin,
        FixedSortingGroup      = true
      });

      AsyncOperationHandle<GameObject> loadOperation = Addressables.LoadAssetAsync<GameObject>(monoPrefab);
      GameObject anchorInstance = loadOperation.WaitForCompletion();
      // The slot and the attachment are both named Anchorpoint; if the attachment is missing or is
      // not a point, no AnimationAnchor is added.
      if (anchorInstance.GetComponent<SkeletonAnimation>().Skeleton.GetAttachment("Anchorpoint", "Anchorpoint") is
        PointAttachment anchor)
      {
        dstManager.AddComponentData(entity,
          new AnimationAnchor {AnchorOffset = new Unity.Mathematics.float3(anchor.X, anchor.Y, 0f)});
      }

      Addressables.Release(anchorInstance);
    }
  }
}
