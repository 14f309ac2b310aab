/*
 * Converts a decoration GameObject into an entity tagged as Decor, with its prefab asset id and
 * construction data marked for instant build. Decorations in the artifacts group also get an
 * Artifact tag. When animations are enabled, conversion loads the addressable prefab synchronously
 * to read its Spine skeleton. It then adds the starting animation and skin and records the
 * skeleton's anchor point as an offset before releasing the loaded asset.
 */
using System.IO;
using Spine.Unity;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

[RequireComponent(typeof(EntityPrefabId))]
public class DecorAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public AssetReference monoPrefab;
    public string previewSpriteAtlasName;
    public AssetReferenceSprite previewSprite;
    public int cost;
    public Vector2Int size;
    public ConstructionDataGroup constructionGroup;
    public RoomContentType contentType;
    public RoomType allowedRoomTypes;
    public bool wallPlacementAllowed;
    public Vector2 previewOffset;
    public Vector2 placementOffset;

    public bool useAnimations;
    public string defaultAnimationName;
    public string defaultAnimationSkin;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponentData(entity, new Decor());

        string assetId = null;

        // The asset id comes from the first resolving locator: the file name of its first match
        // without extension, or null when no locator resolves the key.
        foreach (var resolver in Addressables.ResourceLocators)
        {
            if (resolver.Locate(monoPrefab.RuntimeKey, null, out var matches))
            {
                assetId = Path.GetFileNameWithoutExtension(matches[0].InternalId);
                break;
            }
        }

        dstManager.AddComponentData(entity, new MonoPrefab
        {
            AssetId = assetId
        });
        dstManager.AddComponentData(entity, new ConstructionData
        {
            Id = GetComponent<EntityPrefabId>().Id,
            Group = constructionGroup,
            ContentType = contentType,
            AllowedRoomTypes = allowedRoomTypes,
            Cost = cost,
            Size = size,
            PreviewSpriteAtlasId = previewSpriteAtlasName,
            PreviewSpriteName = previewSprite.SubObjectName,
            PreviewOffset = previewOffset,
            PlacementOffset = placementOffset,
            WallPlacementAllowed = wallPlacementAllowed,
            InstantBuild = true
        });
        if (constructionGroup == ConstructionDataGroup.Artifacts)
        {
            dstManager.AddComponent<Artifact>(entity);
        }

        if (useAnimations)
        {
            // WaitForCompletion blocks conversion until the prefab is loaded, so the skeleton can
            // be read in this same call.
            var handle = Addressables.LoadAssetAsync<GameObject>(monoPrefab);
            var go = handle.WaitForCompletion();
            var skeleton = go.GetComponent<SkeletonAnimation>();
            
            dstManager.AddComponentData(entity, new AnimationState
            {
                Animation = defaultAnimationName
            });
            dstManager.AddComponentData(entity, new AnimationSkin
            {
                DefaultSkinName = defaultAnimationSkin,
                FixedSortingGroup = true
            });

            // FindSlotIndex gives -1 when the skeleton has no "Anchorpoint" slot, and the cast
            // gives null when that slot's attachment is missing or not a point. The anchor
            // component is added only when both exist.
            var slotId = skeleton.Skeleton.FindSlotIndex("Anchorpoint");

            if (slotId != -1)
            {
                var attachment = skeleton.Skeleton.GetAttachment(slotId, "Anchorpoint") as Spine.PointAttachment;

                if (attachment != null)
                {
                    // The point's local X and Y become the offset, with Z fixed at 0.
                    dstManager.AddComponentData(entity, new AnimationAnchor
                    {
                        AnchorOffset = new float3(attachment.X, attachment.Y, 0.0f)
                    });
                }
            }

            // Releases the asset taken by LoadAssetAsync above.
            Addressables.Release(go);
        }

        dstManager.AddComponentData(entity, new RoomPosition());
        dstManager.AddComponentData(entity, new Translation());
    }
}
