/*
 * Bakes a general room-content prefab into an entity. Convert stores the addressable prefab name
 * in MonoPrefab and build settings in ConstructionData, and tags Artifacts-group items with
 * Artifact. When useAnimations is set, it reads the prefab's Spine skeleton for animation state,
 * skin and an optional anchor. Unlike FurnitureAuthoring, it adds no Furniture component.
 */
using System.Collections.Generic;
using System.IO;
using Spine;
using Spine.Unity;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.ResourceLocations;

/// <summary>
/// Convert reads EntityPrefabId.Id, so that component must exist on the same GameObject.
/// </summary>
[RequireComponent(typeof(EntityPrefabId))]
public class GenericRoomContentAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
	public AssetReference monoPrefab;
	public string previewSpriteAtlasName;
	public AssetReferenceSprite previewSprite;
	public int cost;
	/// <summary>
	/// A buildTime of 0 sets InstantBuild in ConstructionData, while the default of 1 does not.
	/// </summary>
	public int buildTime = 1;
	public int buildLevel = 1;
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
		// We request monoPrefab by its runtime prefab name, and addressables gives us an object with a path, but the below code retrieves the file name without the extension
		// which is what we need to actually instantiate the object.
		string prefabName = null;
		// The first locator that resolves the runtime key supplies the name, taken from its first
		// location's InternalId with folder and extension removed. "Assets/Prefabs/Chest.prefab"
		// becomes "Chest", and with no match AssetId is null.
		foreach (IResourceLocator locator in Addressables.ResourceLocators)
		{
			if (locator.Locate(monoPrefab.RuntimeKey, null, out IList<IResourceLocation> locations))
			{
				prefabName = Path.GetFileNameWithoutExtension(locations[0].InternalId);
				break;
			}
		}
		
		dstManager.AddComponentData(entity, new MonoPrefab {AssetId = prefabName});
		dstManager.AddComponentData(entity, new ConstructionData
		{
			Id = this.GetComponent<EntityPrefabId>().Id,
			Group = constructionGroup,
			ContentType = contentType,
			AllowedRoomTypes = allowedRoomTypes,
			Cost = cost,
			Size = size,
			Workload = buildTime,
			BuildLevel = buildLevel,
			PreviewSpriteAtlasId = previewSpriteAtlasName,
			PreviewSpriteName = previewSprite.SubObjectName,
			PreviewOffset = previewOffset,
			PlacementOffset = placementOffset,
			WallPlacementAllowed = wallPlacementAllowed,
			InstantBuild = buildTime == 0
		});
		
		// Only the Artifacts group gets the Artifact tag, and other groups get none.
		if (constructionGroup == ConstructionDataGroup.Artifacts)
		{
			dstManager.AddComponent<Artifact>(entity);
		}
		
		
		if (useAnimations)
		{
			// Get skeleton data
			var monoPrefabHandle = Addressables.LoadAssetAsync<GameObject>(monoPrefab);
			// The load is synchronous, so conversion waits here. The loaded prefab must have a
			// SkeletonAnimation for the lines below.
			GameObject skeletonData = monoPrefabHandle.WaitForCompletion();
			SkeletonAnimation skeletonAnimation = skeletonData.GetComponent<SkeletonAnimation>();
			
			dstManager.AddComponentData(entity, new AnimationState {Animation = defaultAnimationName});
			dstManager.AddComponentData(entity, new AnimationSkin
			{
				DefaultSkinName = defaultAnimationSkin,
				FixedSortingGroup = true
			});
			
			// Reference anchor point attachment on the skeleton
			int slotIndex = skeletonAnimation.Skeleton.FindSlotIndex("Anchorpoint");
			// Both the slot and a PointAttachment named "Anchorpoint" must exist. Their X and Y
			// become the anchor offset, with z at 0.
			if (slotIndex != -1 && skeletonAnimation.Skeleton.GetAttachment(slotIndex, "Anchorpoint") is PointAttachment anchorPoint)
			{
				dstManager.AddComponentData(entity, new AnimationAnchor {AnchorOffset = new float3(anchorPoint.X, anchorPoint.Y, 0)});
			}
			
			// Release the asset requested by monoPrefabHandle
			Addressables.Release(skeletonData);
		}
		
		// These are added with default values for every entity, animated or not.
		dstManager.AddComponentData(entity, new RoomPosition());
		dstManager.AddComponentData(entity, new Translation());
	}
}
