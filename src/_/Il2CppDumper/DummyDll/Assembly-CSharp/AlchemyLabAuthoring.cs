/*
 * Turns an alchemy lab authoring object into an ECS entity at conversion time. Convert adds the
 * lab settings, multi-phase equipment data, inventory and processing buffers, the operator skill
 * and animation data, and shop-independent construction data. It loads the addressable prefab
 * synchronously to read an optional Spine anchor offset, then releases it. It then resolves a
 * prefab asset id from the resource locators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Spine;
using Spine.Unity;

public class AlchemyLabAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
	/// <summary>
	/// The values are distinct powers of two, so processes combine with bitwise OR; SplitTop |
	/// Rotate is 0x11, which is 17.
	/// </summary>
	[Flags]
	public enum ProcessMask
	{
		None = 0,
		SplitTop = 1,
		SplitBottom = 2,
		SplitLeft = 4,
		SplitRight = 8,
		Rotate = 0x10,
		Infuse = 0x20,
		ImpuritiesToStimulants = 0x40,
		StimulantsToCatalysts = 0x80,
		Refine = 0x100
	}
	
	public AssetReference monoPrefab;
	public int cost;
	public Vector2Int size;
	public int buildTime = 1;
	public int buildLevel = 1;
	public Worker.SkillType skillType;
	public int skillLevel;
	public float taskPriority;
	public string previewSpriteAtlasName;
	public AssetReferenceSprite previewSprite;
	public string workerStartAnimation;
	public string workerStartWorkAnimation;
	public string workerWorkingAnimation;
	public string workerStopWorkAnimation;
	public string workerStopAnimation;
	public string defaultAnimationSkin;
	public int workBlocksPerPhase;
	public int maxIngredients;
	/// <summary>
	/// Convert casts this mask to uint and stores it in a BitField32, so flag 1 &lt;&lt; n becomes
	/// bit n; Refine (0x100) is bit 8.
	/// </summary>
	public ProcessMask allowedProcesses;
	
	public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
	{
		dstManager.AddComponentData(entity, new AlchemyLab
		{
			NumWorkBlocksPerPhase = workBlocksPerPhase,
			MaxIngredients = maxIngredients,
			AllowedProcesses = new BitField32((uint)allowedProcesses)
		});
		dstManager.AddComponentData(entity, new MultiPhaseEquipment { TaskPriority = taskPriority });
		dstManager.AddBuffer<Inventory.InventoryEntities>(entity);
		DynamicBuffer<Equipment.BaseProcessingBlock> baseBlocks = dstManager.AddBuffer<Equipment.BaseProcessingBlock>(entity);
		// Adds one base block per work block, and every one needs an operator; a zero or negative
		// count leaves the buffer empty.
		for (int i = 0; i < workBlocksPerPhase; i++)
		{
			baseBlocks.Add(new Equipment.BaseProcessingBlock { NeedsOperator = true });
		}
		// This buffer starts empty, unlike the base block buffer filled just above.
		dstManager.AddBuffer<Equipment.ProcessingBlock>(entity);
		dstManager.AddComponent<Equipment.CanHaveOperator>(entity);
		dstManager.AddComponentData(entity, new Equipment.RequiredSkill { Skill = skillType, MinimumLevel = skillLevel });
		dstManager.AddBuffer<EquipmentStateRecord>(entity);
		dstManager.AddComponent<EquipmentStatus>(entity);
		dstManager.AddComponent<Equipment.ProductionStatus>(entity);
		
		Equipment.OperatorAnimation operatorAnimation = default(Equipment.OperatorAnimation);
		operatorAnimation.StartWorkAnimation = workerStartAnimation;
		// Falls back to "Work" when the field is null or empty; the other animation names are
		// copied as they are and may be null.
		operatorAnimation.WorkAnimation = string.IsNullOrEmpty(workerWorkingAnimation) ? "Work" : workerWorkingAnimation;
		operatorAnimation.StopWorkAnimation = workerStopAnimation;
		operatorAnimation.StartOperateAnimation = workerStartWorkAnimation;
		operatorAnimation.StopOperateAnimation = workerStopWorkAnimation;
		dstManager.AddComponentData(entity, operatorAnimation);
		// The entity starts in the "Off" animation.
		dstManager.AddComponentData(entity, new AnimationState { Animation = "Off" });
		dstManager.AddComponentData(entity, new AnimationSkin { DefaultSkinName = defaultAnimationSkin, FixedSortingGroup = true });
		
		AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>((object)monoPrefab);
		// WaitForCompletion blocks conversion until the prefab has loaded, so the skeleton can be
		// read right away.
		GameObject prefab = handle.WaitForCompletion();
		// The "as" cast yields null when the found attachment is not a PointAttachment, and in
		// that case no anchor component is added.
		PointAttachment anchor = prefab.GetComponent<SkeletonAnimation>().Skeleton.GetAttachment("Anchorpoint", "Anchorpoint") as PointAttachment;
		if (anchor != null)
		{
			// Only x and y come from the attachment; z is always 0.
			dstManager.AddComponentData(entity, new AnimationAnchor { AnchorOffset = new float3(anchor.X, anchor.Y, 0f) });
		}
		// Only the anchor numbers are kept, so the prefab is released once they are read.
		Addressables.Release(prefab);
		
		string assetId = null;
		// The first locator that resolves the key wins, and the loop breaks there; if none
		// resolves it, AssetId stays null.
		foreach (IResourceLocator locator in Addressables.ResourceLocators)
		{
			IList<IResourceLocation> locations;
			if (locator.Locate(monoPrefab.RuntimeKey, null, out locations))
			{
				// Keeps the file name of the first location without its extension, so
				// "Assets/Labs/Lab.prefab" gives "Lab".
				assetId = Path.GetFileNameWithoutExtension(locations[0].InternalId);
				break;
			}
		}
		dstManager.AddComponentData(entity, new MonoPrefab { AssetId = assetId });
		// The Id is read from the EntityPrefabId component on the same GameObject.
		dstManager.AddComponentData(entity, new ConstructionData
		{
			Id = GetComponent<EntityPrefabId>().Id,
			Group = ConstructionDataGroup.Production,
			ContentType = RoomContentType.Equipment,
			AllowedRoomTypes = RoomType.Production,
			Cost = cost,
			Size = size,
			Workload = buildTime,
			BuildLevel = buildLevel,
			PreviewSpriteAtlasId = previewSpriteAtlasName,
			PreviewSpriteName = previewSprite.SubObjectName
		});
		// RoomPosition and Translation start as zeroed defaults.
		dstManager.AddComponentData(entity, default(RoomPosition));
		dstManager.AddComponentData(entity, default(Translation));
	}
}
