/*
 * Converts a storage GameObject into the ECS prefab components that Storage.InstantiateStorage and
 * the storage systems read. It adds an empty StorageUnit, a Pallet when isPallet is set, and the
 * OpenToCustomers tag. It also adds construction settings and a MonoPrefab id resolved through the
 * Addressables locators. When animations are used, it adds animation state, skin and an anchor
 * read from the prefab's Spine skeleton.
 */
using Unity.Entities;
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine;
using AK.Wwise;
using Unity.Collections;
using UnityEngine.ResourceManagement.AsyncOperations;
using Unity.Mathematics;
using Unity.Transforms;

/// <summary>
/// Convert reads EntityPrefabId.Id for ConstructionData, so that component must be present.
/// </summary>
[RequireComponent(typeof(EntityPrefabId))]
public class StorageAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public ConstructionDataGroup constructionGroup;
    public RoomType allowedRoomTypes;
    public int cost;
    /// <summary>
    /// A value of 0 makes the building instant, so its inventory is never tagged Closed.
    /// </summary>
    public int buildTime = 1;
    public int buildLevel = 1;
    public Vector2Int size;

    public bool isPallet;
    /// <summary>
    /// Values above 0 fix a pallet's slot count; 0 lets UpdatePalletSize derive it from room depth.
    /// </summary>
    public int fixedStorageCapacity = 0;
    public bool openToCustomers;
    
    public AssetReference monoPrefab;
    public string previewSpriteAtlasName;
    public AssetReferenceSprite previewSprite;
    public bool useAnimations;
    public string defaultAnimationName;
    public string defaultAnimationSkin;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponentData(entity, new Storage.StorageUnit { });
        
        string prefabAssetId = null;
        
        // The first locator that resolves the reference wins, and the id is that location's file
        // name without extension; for example "Assets/Prefabs/Shelf.prefab" gives "Shelf". If no
        // locator resolves it, AssetId stays null.
        foreach (var iLocator in Addressables.ResourceLocators)
        {
            if (iLocator.Locate(monoPrefab.RuntimeKey, null, out IList<IResourceLocation> locations))
            {
                prefabAssetId = Path.GetFileNameWithoutExtension(locations[0].InternalId);
                break;
            }
        }

        if (isPallet)
        {
            dstManager.AddComponentData(entity, new Storage.Pallet 
            { 
                Width = size.x,
                MaxSlots = 0, //Determined by width and room depth  
                FixedMaxSlots = fixedStorageCapacity
            });
        }

        if (openToCustomers)
        {
            dstManager.AddComponent<Storage.OpenToCustomers>(entity);
        }
        
        dstManager.AddComponent<EquipmentStatus>(entity);
        
        dstManager.AddComponentData(entity, new MonoPrefab {AssetId = prefabAssetId});

        // ContentType follows the same rule InstantiateStorage uses: ShopCabinet when open to
        // customers, otherwise Storage.
        dstManager.AddComponentData(entity, new ConstructionData
        {
            //Settings
            Id              = GetComponent<EntityPrefabId>().Id,
            Group           = constructionGroup,
            ContentType     = openToCustomers ? RoomContentType.ShopCabinet : RoomContentType.Storage,
            AllowedRoomTypes= allowedRoomTypes,
            Cost            = cost,
            Size            = size,
            Workload        = buildTime,
            BuildLevel      = buildLevel,
            InstantBuild    = buildTime == 0,
            //Graphics
            PreviewSpriteAtlasId = previewSpriteAtlasName,
            PreviewSpriteName    = previewSprite.SubObjectName
        });

        if (useAnimations)
        {
            // Loads the prefab synchronously, blocking conversion until it finishes; it is
            // released again at the end of this block.
            AsyncOperationHandle<GameObject> assetHandle = Addressables.LoadAssetAsync<GameObject>(monoPrefab);
            GameObject prefabGO                          = assetHandle.WaitForCompletion();

            Spine.Unity.SkeletonAnimation anim = prefabGO.GetComponent<Spine.Unity.SkeletonAnimation>();

            dstManager.AddComponentData(entity, new AnimationState {Animation = defaultAnimationName});
            dstManager.AddComponentData(entity, new AnimationSkin
                {
                    DefaultSkinName   = defaultAnimationSkin,
                    FixedSortingGroup = true
                }
            );
        
            // AnimationAnchor is added only when the skeleton has an Anchorpoint slot whose
            // Anchorpoint attachment is a point; its X and Y become the offset, with z set to 0.
            int slotIndex = anim.Skeleton.FindSlotIndex("Anchorpoint");
            if (slotIndex != -1)
            {
                Spine.PointAttachment point = anim.Skeleton.GetAttachment(slotIndex, "Anchorpoint") as Spine.PointAttachment;
                if (point != null)
                {
                    dstManager.AddComponentData(entity, new AnimationAnchor
                    {
                        AnchorOffset  = new float3(point.X, point.Y, 0f)
                    });
                }
            }
            
            Addressables.Release(prefabGO);
        }

        // Left at defaults here; InstantiateStorage later overwrites Translation from the tile
        // position.
        dstManager.AddComponentData(entity, new RoomPosition {});
        dstManager.AddComponentData(entity, new Translation { });
    }
}
