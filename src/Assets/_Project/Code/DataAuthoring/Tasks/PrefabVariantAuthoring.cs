/*
 * Fills in each variant entry with the addressable file name of its prefab. For animated variants,
 * it also loads the prefab synchronously and copies the positions of Spine point attachments into
 * the entry's anchor offsets. The entries are changed in place and then registered with
 * PrefabVariantManager under this object's EntityPrefabId. Non-animated variants marked
 * updateSprite add a PrefabSpriteVariant component to the entity instead.
 */
using Unity.Entities;
using System.Collections.Generic;
using System.IO;
using Spine.Unity;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using Spine;

public class PrefabVariantAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public List<MonoPrefabVariantEntry> variants;
    
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        foreach (var variant in variants)
        {
            // Look up the asset ID
            foreach (var locator in Addressables.ResourceLocators)
            {
                // The first locator that resolves the key wins. If none does, prefabId keeps
                // whatever value it already had.
                if (locator.Locate(variant.monoPrefab.RuntimeKey, null, out var locations))
                {
                    variant.prefabId = Path.GetFileNameWithoutExtension(locations[0].InternalId);
                    break;
                }
            }
            
            // find out if we should check for bone information to determine placement
            if (variant.useAnimations)
            {
                // WaitForCompletion blocks conversion until the prefab is loaded. The handle is
                // released once the offsets have been read.
                var prefab = Addressables.LoadAssetAsync<GameObject>(variant.monoPrefab).WaitForCompletion();
                var skel = prefab.GetComponent<SkeletonAnimation>();
                // The two side anchors are only looked at when the main "Anchorpoint" slot exists.
                if (skel.Skeleton.FindSlotIndex("Anchorpoint") != -1)
                {
                    // Any attachment that is missing or is not a point attachment comes back null
                    // and leaves the old offset untouched. Z is set to zero because the attachment
                    // only gives X and Y.
                    var attachment = skel.Skeleton.GetAttachment("Anchorpoint","Anchorpoint") as PointAttachment;
                    if (attachment != null)
                        variant.animationAnchorOffset = new float3(attachment.X, attachment.Y, 0);
                    if (skel.Skeleton.FindSlotIndex("Anchorpoint 1") != -1)
                    {
                        // The attachment names differ from the slot names here: "Anchorpoint L"
                        // sits in slot "Anchorpoint 1" and "Anchorpoint R" in slot "Anchorpoint
                        // 2".
                        var attachment1 = skel.Skeleton.GetAttachment("Anchorpoint 1","Anchorpoint L") as PointAttachment;
                        if (attachment1 != null)
                            variant.animationAnchor1Offset = new float3(attachment1.X, attachment1.Y, 0);
                    }
                    if (skel.Skeleton.FindSlotIndex("Anchorpoint 2") != -1)
                    {
                        var attachment2 = skel.Skeleton.GetAttachment("Anchorpoint 2","Anchorpoint R") as PointAttachment;
                        if (attachment2 != null)
                            variant.animationAnchor2Offset = new float3(attachment2.X, attachment2.Y, 0);
                    }
                }
                Addressables.Release(prefab);
            }
            else if (variant.updateSprite)
            {
                // Because of the else, an animated variant never gets this component, even if
                // updateSprite is set.
                dstManager.AddComponent<PrefabSpriteVariant>(entity);
            }
        }
        
        // Registration comes after the loop, so the manager receives the ids and offsets filled in
        // above.
        PrefabVariantManager.RegisterVariants(GetComponent<EntityPrefabId>().Id, variants);
    }
}
