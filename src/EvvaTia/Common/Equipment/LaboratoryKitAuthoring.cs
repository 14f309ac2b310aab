/*
 * Converts a laboratory kit authoring object into an entity with research, multi-phase equipment,
 * operator, animation and construction components. Convert copies most values straight from the
 * inspector fields. It then resolves the addressable prefab twice: once through the resource
 * locators to get an asset id, and once by loading it synchronously to read a Spine anchor point
 * before releasing it. The ConstructionData step reads an EntityPrefabId component from the same
 * GameObject, so that component must be present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Spine.Unity;
using UnityEngine;
using Unity.Mathematics;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using Unity.Entities;
using Unity.Collections;
using Unity.Transforms;

public class LaboratoryKitAuthoring: MonoBehaviour, IConvertGameObjectToEntity
{
    public int buildTime = 1;
    public int buildLevel = 1;
    public AssetReference monoPrefab;
    public int cost;
    public Vector2Int size;
    public int maxResearchLevel;
    public int baseWorkBlocks;
    public Worker.SkillType skillType;
    public int skillLevel;
    public int taskPriority;
    public string previewSpriteAtlasName;
    public AssetReferenceSprite previewSprite;
    public string workAnimation;
    public string defaultAnimationSkin;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponentData(entity, new LaboratoryKit
        {
            MaxResearchLevel = maxResearchLevel,
            NumBaseWorkBlocks = baseWorkBlocks
        });

        dstManager.AddComponentData(entity, new MultiPhaseEquipment()
        {
            TaskPriority = taskPriority,
            CanSplitWork = true
        });

        // Both processing-block buffers start empty, because Convert adds no elements to them.
        dstManager.AddBuffer<Equipment.BaseProcessingBlock>(entity);
        dstManager.AddBuffer<Equipment.ProcessingBlock>(entity);

        dstManager.AddComponent<Equipment.CanHaveOperator>(entity);
        dstManager.AddComponentData(entity,
            new Equipment.RequiredSkill() { Skill = skillType, MinimumLevel = skillLevel });
        dstManager.AddComponentData(entity,
            new Equipment.OperatorAnimation() { WorkAnimation = new FixedString64(workAnimation) });
        dstManager.AddComponent<EquipmentStatus>(entity);

        // Stays null when no locator resolves the prefab key, and MonoPrefab is then added with a
        // null AssetId.
        string assetId = null;
        
        foreach (var locator in Addressables.ResourceLocators)
        {
            if (locator.Locate(monoPrefab.RuntimeKey, null, out IList<IResourceLocation> locs))
            {
                // Only the first location of the first matching locator is used, so an InternalId
                // such as Assets/Kits/Kit.prefab yields Kit.
                assetId = Path.GetFileNameWithoutExtension(locs[0].InternalId);
                break;
            }
        }

        dstManager.AddComponentData(entity, new AnimationState() { Animation = new FixedString64("Off") });
        dstManager.AddComponentData(entity, new AnimationSkin()
        {
            DefaultSkinName = new FixedString64(defaultAnimationSkin),
            FixedSortingGroup = true
        });

        var map = Addressables.LoadAssetAsync<GameObject>(monoPrefab);
        // WaitForCompletion blocks until the prefab is loaded, so the skeleton can be inspected
        // within this call.
        GameObject go = map.WaitForCompletion();
        // Looks up the attachment named Anchorpoint in the slot of the same name. The as cast
        // gives null when the attachment is missing or is not a point attachment, and then no
        // AnimationAnchor is added.
        Spine.PointAttachment attachment = go.GetComponent<SkeletonAnimation>().Skeleton.GetAttachment("Anchorpoint", "Anchorpoint") as Spine.PointAttachment;
            
        if (attachment != null)
        {
            dstManager.AddComponentData(entity, new AnimationAnchor() { AnchorOffset = new float3(attachment.X, attachment.Y, 0) });
        }

        // The release comes after the anchor coordinates have been copied into a float3.
        Addressables.Release(go);

        dstManager.AddComponentData(entity, new MonoPrefab() { AssetId = assetId });
        
        dstManager.AddComponentData(entity, new ConstructionData
        {
            Id = GetComponent<EntityPrefabId>().Id,
            Group = ConstructionDataGroup.Research,
            ContentType = RoomContentType.Alchemy,
            AllowedRoomTypes = RoomType.AlchemyLab,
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
