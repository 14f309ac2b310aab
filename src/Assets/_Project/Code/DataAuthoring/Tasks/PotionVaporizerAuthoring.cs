/*
 * Turns a vaporizer GameObject into an entity that carries the vaporizer component, a restock
 * marker, equipment status, the addressable prefab's asset id, construction data, and a zeroed
 * room position and translation. The asset id comes from the first resource locator that can
 * resolve the prefab reference. Construction data takes its Id from the required EntityPrefabId
 * and always marks the content as storage.
 */
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using Spine.Unity;

[RequireComponent(typeof(EntityPrefabId))]
public class PotionVaporizerAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public ConstructionDataGroup constructionGroup;
    public AssetReference monoPrefab;
    public string previewSpriteAtlasName;
    public AssetReferenceSprite previewSprite;
    public RoomType allowedRoomTypes;
    public int cost;
    public int buildTime = 1;
    public int buildLevel = 1;
    public Vector2Int size;
    public int numCropSizeBonusRolls;
    
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        // Only the roll count is authored here. The bonus chance and the growth rate start at zero
        // and are filled in at runtime by RefreshModifiers.
        dstManager.AddComponentData<PotionVaporizer>(entity, new PotionVaporizer
        {
            NumCropSizeRolls = numCropSizeBonusRolls
        });
        dstManager.AddComponentData<Inventory.Restockable>(entity, new Inventory.Restockable());
        dstManager.AddComponent<EquipmentStatus>(entity);
        // This stays null if no locator resolves the key, and that null is what MonoPrefab
        // receives.
        string assetId = null;
        foreach (var locator in Addressables.ResourceLocators)
        {
            if (locator.Locate(monoPrefab.RuntimeKey, null, out IList<IResourceLocation> locations))
            {
                // The first location wins and only its file name is kept, so an InternalId of
                // "Assets/Prefabs/Vaporizer.prefab" yields "Vaporizer".
                assetId = Path.GetFileNameWithoutExtension(locations[0].InternalId);
                break;
            }
        }
        dstManager.AddComponentData<MonoPrefab>(entity, new MonoPrefab
        {
            AssetId = assetId
        });
        // The buildTime field becomes the construction Workload.
        dstManager.AddComponentData<ConstructionData>(entity, new ConstructionData
        {
            Id = GetComponent<EntityPrefabId>().Id,
            Group = constructionGroup,
            ContentType = RoomContentType.Storage,
            AllowedRoomTypes = allowedRoomTypes,
            Cost = cost,
            Size = size,
            Workload = buildTime,
            BuildLevel = buildLevel,
            PreviewSpriteAtlasId = previewSpriteAtlasName,
            PreviewSpriteName = previewSprite.SubObjectName
        });
        dstManager.AddComponentData<RoomPosition>(entity, new RoomPosition());
        dstManager.AddComponentData<Translation>(entity, new Translation());
    }
}
