/*
 * Converts a cultivator GameObject into an ECS entity. The entity gets cultivator and multi-phase
 * equipment data, empty inventory and processing-block buffers, and operator skill and animation
 * components. It also gets the construction data used for building it. Inspector fields feed these
 * components directly, except the prefab asset id, which is resolved through the Addressables
 * locators during conversion. The EntityPrefabId component required on the same GameObject
 * supplies the construction id.
 */
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;

[RequireComponent(typeof(EntityPrefabId))]
public class CultivatorAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    /// <summary>
    /// Addressable prefab of the GameObject view; its resolved file name becomes the MonoPrefab
    /// asset id.
    /// </summary>
    public AssetReference monoPrefab;
    public IngredientGroupAsset inputIngredientGroup;
    public int workBlocks;
    public int activeWorkBlocks;
    public int outputBarrels;
    public RoomContentType contentType;
    public RoomType allowedRoomTypes;
    public int cost;
    public Vector2Int size;
    public ConstructionDataGroup constructionGroup;
    public int buildTime = 1;
    public int buildLevel = 1;
    public Worker.SkillType skillType;
    public int skillLevel;
    public float taskPriority;
    public string previewSpriteAtlasName;
    public AssetReferenceSprite previewSprite;
    public string firstPhaseWorkAnimation;
    public string lastPhaseWorkAnimation;
    public string defaultAnimationSkin;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        var cultivator = new Cultivator
        {
            NumBaseWorkBlocks = workBlocks,
            NumBaseActiveWorkBlocks = activeWorkBlocks,
            NumBaseOutputBarrels = outputBarrels
        };
        
        // Without an input ingredient group the cultivator keeps its default ingredient id and
        // phase animation names.
        if (inputIngredientGroup != null)
        {
            cultivator.IngredientGroupId = inputIngredientGroup.Id.Guid;
            cultivator.FirstPhaseWorkAnimation = firstPhaseWorkAnimation;
            cultivator.LastPhaseWorkAnimation = lastPhaseWorkAnimation;
        }
        
        dstManager.AddComponentData(entity, cultivator);
        dstManager.AddComponentData(entity, new MultiPhaseEquipment
        {
            TaskPriority = taskPriority
        });

        dstManager.AddBuffer<Inventory.InventoryEntities>(entity);
        dstManager.AddBuffer<Equipment.BaseProcessingBlock>(entity);
        dstManager.AddBuffer<Equipment.ProcessingBlock>(entity);
        dstManager.AddComponent<Equipment.CanHaveOperator>(entity);
        dstManager.AddComponentData(entity, new Equipment.RequiredSkill
        {
            Skill = skillType,
            MinimumLevel = skillLevel
        });
        dstManager.AddBuffer<EquipmentStateRecord>(entity);
        dstManager.AddComponent<EquipmentStatus>(entity);
        // The operator animation always takes the first-phase name from the inspector, whether or
        // not the ingredient group block copied it into the cultivator.
        dstManager.AddComponentData(entity, new Equipment.OperatorAnimation
        {
            WorkAnimation = firstPhaseWorkAnimation
        });

        // Equipment starts on the "Off" animation, the same name CultivatorView plays while no
        // operator is present.
        dstManager.AddComponentData(entity, new AnimationState
        {
            Animation = "Off"
        });
        dstManager.AddComponentData(entity, new AnimationSkin
        {
            DefaultSkinName = defaultAnimationSkin,
            FixedSortingGroup = true
        });

        string assetId = null;

        // The first locator that resolves the prefab's runtime key wins. For a match whose
        // InternalId is "Assets/Prefabs/Cultivator.prefab" the id is "Cultivator". If no locator
        // resolves it, assetId stays null.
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
        // The build workload comes from buildTime (default 1), and the id comes from the required
        // EntityPrefabId component.
        dstManager.AddComponentData(entity, new ConstructionData
        {
            Id = GetComponent<EntityPrefabId>().Id,
            Group = constructionGroup,
            ContentType = contentType,
            AllowedRoomTypes = allowedRoomTypes,
            Cost = cost,
            Size = size,
            Workload = buildTime,
            BuildLevel = buildLevel,
            PreviewSpriteAtlasId = previewSpriteAtlasName,
            PreviewSpriteName = previewSprite.SubObjectName
        });
        dstManager.AddComponentData(entity, new RoomPosition());
        dstManager.AddComponentData(entity, new Translation());
    }
}
