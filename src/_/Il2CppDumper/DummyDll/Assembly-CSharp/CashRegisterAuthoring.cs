/*
 * Turns a cash register authoring object into an ECS entity. Convert adds the register, a Sales
 * skill requirement, operator and status components, a fixed sitting work animation and shop
 * construction data. It resolves the prefab asset id from the resource locators first. After that
 * it loads the prefab synchronously to set animation data and an optional anchor offset, then
 * releases it.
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

/// <summary>
/// Ensures the EntityPrefabId that Convert reads for the construction Id is present.
/// </summary>
[RequireComponent(typeof(EntityPrefabId))]
public class CashRegisterAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
	public AssetReference monoPrefab;
	public string previewSpriteAtlasName;
	public AssetReferenceSprite previewSprite;
	public int cost;
	public Vector2Int size;
	public int buildTime = 1;
	public int buildLevel = 1;
	public int skillLevel;
	public float taskPriority;
	public string defaultAnimationName;
	public string defaultAnimationSkin;
	
	public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
	{
		dstManager.AddComponentData(entity, new Shop.CashRegister { TaskPriority = taskPriority });
		// The skill is always Sales; only the minimum level comes from the inspector.
		dstManager.AddComponentData(entity, new Equipment.RequiredSkill { Skill = Worker.SkillType.Sales, MinimumLevel = skillLevel });
		
		string assetId = null;
		// The first locator that resolves the prefab key supplies the id; if none does, AssetId
		// stays null.
		foreach (IResourceLocator locator in Addressables.ResourceLocators)
		{
			IList<IResourceLocation> locations;
			if (locator.Locate(monoPrefab.RuntimeKey, null, out locations))
			{
				assetId = Path.GetFileNameWithoutExtension(locations[0].InternalId);
				break;
			}
		}
		dstManager.AddComponent<Equipment.CanHaveOperator>(entity);
		dstManager.AddComponent<EquipmentStatus>(entity);
		// Only the work animation is set; the other operator animation names keep their defaults.
		dstManager.AddComponentData(entity, new Equipment.OperatorAnimation { WorkAnimation = "Sitting Down" });
		dstManager.AddComponentData(entity, new MonoPrefab { AssetId = assetId });
		dstManager.AddComponentData(entity, new ConstructionData
		{
			Id = GetComponent<EntityPrefabId>().Id,
			Group = ConstructionDataGroup.Shop,
			ContentType = RoomContentType.Shop,
			AllowedRoomTypes = RoomType.Shop,
			Cost = cost,
			Size = size,
			Workload = buildTime,
			BuildLevel = buildLevel,
			PreviewSpriteAtlasId = previewSpriteAtlasName,
			PreviewSpriteName = previewSprite.SubObjectName
		});
		dstManager.AddComponentData(entity, default(RoomPosition));
		dstManager.AddComponentData(entity, default(Translation));
		
		AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>((object)monoPrefab);
		GameObject prefab = handle.WaitForCompletion();
		SkeletonAnimation skeleton = prefab.GetComponent<SkeletonAnimation>();
		dstManager.AddComponentData(entity, new AnimationState { Animation = defaultAnimationName });
		dstManager.AddComponentData(entity, new AnimationSkin { DefaultSkinName = defaultAnimationSkin, FixedSortingGroup = true });
		dstManager.AddComponentData(entity, new AnimationNamePrefix { Prefix = "Original " });
		// FindSlotIndex returns -1 when no slot has that name, which guards the indexed lookup
		// below.
		int slotIndex = skeleton.Skeleton.FindSlotIndex("Anchorpoint");
		if (slotIndex != -1)
		{
			// The cast yields null when the attachment is not a PointAttachment, and then no
			// anchor is added.
			PointAttachment anchor = skeleton.Skeleton.GetAttachment(slotIndex, "Anchorpoint") as PointAttachment;
			if (anchor != null)
			{
				dstManager.AddComponentData(entity, new AnimationAnchor { AnchorOffset = new float3(anchor.X, anchor.Y, 0f) });
			}
		}
		// Releases the prefab, since only skeleton data was needed from it.
		Addressables.Release(prefab);
	}
}
