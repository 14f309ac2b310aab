/*
 * Converts a growing-artifact GameObject into an ECS entity whose components let a worker operate
 * it, let it grow through stages toward a target value, and let it appear in the construction
 * menu. Most values come straight from the inspector fields. Two values are instead derived from
 * the Addressable mono prefab during conversion: a Spine anchor offset read from its skeleton, and
 * the prefab's file name found through the Addressables resource locators.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using Spine;
using Spine.Unity;
using System.IO;
using Unity.Entities;
using Unity.Collections;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Serialization;

[RequireComponent (typeof(EntityPrefabId))]
public class GrowingArtifactAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public AssetReference monoPrefab;
    public int cost;
    public int buildTime = 1;
    public int buildLevel = 1;
	public Vector2Int size;

    public RecipeAsset acceptedBaseRecipe;

    public float targetGrowthValue;
    public int numStages;
    public int numWorkBlocksPerPotion;
	public string previewSpriteAtlasName;
	public AssetReferenceSprite previewSprite;
    public string workAnimation;
    public string workerStartWorkAnimation;
    public string workerStopWorkAnimation;
    public string defaultAnimationSkin;
    public Worker.SkillType skillType;
    public int skillLevel;
    
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponent<Artifact>(entity);
        dstManager.AddBuffer<Inventory.InventoryEntities>(entity);

        var machine = default(Equipment.Machine);
        machine.BaseProcessingBlocks = new FixedList64<bool>();
        // Adds one true entry per work block, so numWorkBlocksPerPotion 3 gives [true, true,
        // true]. The list is a 64-byte fixed list, so its capacity limits the count.
        for (int i = 0; i < numWorkBlocksPerPotion; i++)
        {
            machine.BaseProcessingBlocks.Add(true);
        }
        dstManager.AddComponentData(entity, machine);
        dstManager.AddBuffer<Equipment.BaseProcessingBlock>(entity);
        dstManager.AddBuffer<Equipment.ProcessingBlock>(entity);
        dstManager.AddComponent<Equipment.CanHaveOperator>(entity);
        dstManager.AddComponentData(entity, new Equipment.RequiredSkill
        {
            Skill = skillType,
            MinimumLevel = skillLevel
        });
        dstManager.AddComponent<EquipmentStatus>(entity);
        dstManager.AddComponent<Equipment.ProductionStatus>(entity);
        
        var operatorAnimation = default(Equipment.OperatorAnimation);
        // A null or empty workAnimation falls back to "Work". The start and stop animations are
        // copied unchanged, whether empty or not.
        operatorAnimation.WorkAnimation = string.IsNullOrEmpty(workAnimation) ? "Work" : workAnimation;
        operatorAnimation.StartWorkAnimation = workerStartWorkAnimation;
        operatorAnimation.StopWorkAnimation = workerStopWorkAnimation;
        dstManager.AddComponentData(entity, operatorAnimation);

        var growing = default(GrowingArtifact);
        // acceptedBaseRecipe must be assigned in the inspector, because its Id is read here.
        growing.AllowedBaseRecipeId = acceptedBaseRecipe.Id.Guid;                                                         
        growing.TargetGrowth = targetGrowthValue;
        growing.NumStages = numStages;
        dstManager.AddComponentData(entity, growing);
        // Every growing artifact starts on the "Stage 1" animation.
        dstManager.AddComponentData(entity, new AnimationState
        {
            Animation = "Stage 1"
        });
        dstManager.AddComponentData(entity, new AnimationSkin
        {
            DefaultSkinName = defaultAnimationSkin,
            FixedSortingGroup = true
        });

        // WaitForCompletion makes the load synchronous, so the skeleton can be read inside
        // Convert.
        var monoPrefabGO = Addressables.LoadAssetAsync<GameObject>(monoPrefab).WaitForCompletion();
        var skeletonRenderer = monoPrefabGO.GetComponent<SkeletonAnimation>();
        // Looks up the attachment "Anchorpoint" in the slot of the same name. The as-cast gives
        // null when that attachment is missing or is not a point attachment, and then no
        // AnimationAnchor is added.
        var attachment = skeletonRenderer.Skeleton.GetAttachment("Anchorpoint", "Anchorpoint") as PointAttachment;

        if (attachment != null)
        {
            dstManager.AddComponentData(
                entity, new AnimationAnchor
                {
                    AnchorOffset = new float3(attachment.X, attachment.Y, 0)
                });
        }
        
        // The prefab is released once the anchor is read, so monoPrefabGO must not be used after
        // this line.
        Addressables.Release(monoPrefabGO);

        string prefabName = null;
        // Uses the first locator that resolves the prefab's key and keeps the file name without
        // its extension, so an internal id ending in "Props/Tree.prefab" gives "Tree". If no
        // locator resolves the key, AssetId stays null.
        foreach (var locator in Addressables.ResourceLocators)
        {
            if (locator.Locate(monoPrefab.RuntimeKey, null, out IList<UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation> locs))
            {
                prefabName = Path.GetFileNameWithoutExtension(locs[0].InternalId);
                break;               
            }
        }
		
		dstManager.AddComponentData(entity, new MonoPrefab{ AssetId = prefabName });
        
        // Id comes from the EntityPrefabId that RequireComponent guarantees on this GameObject.
        dstManager.AddComponentData(entity, new ConstructionData
		{
			Id = GetComponent<EntityPrefabId>().Id,
            Group = ConstructionDataGroup.Artifacts,
            ContentType = RoomContentType.Furniture,
            Cost = cost,
			Size = size,
            Workload = buildTime,
            BuildLevel = buildLevel,
			PreviewSpriteAtlasId = previewSpriteAtlasName,
			PreviewSpriteName = previewSprite.SubObjectName
		});
		// Both components are added with default values, so the entity carries them from
		// conversion onward.
		dstManager.AddComponentData(entity, new RoomPosition());
		dstManager.AddComponentData(entity, new Translation());
	}
}
