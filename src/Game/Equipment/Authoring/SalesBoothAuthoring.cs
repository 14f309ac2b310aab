/*
 * Turns the authoring GameObject into a sales booth entity at conversion time by adding the
 * components that describe its customers, required operator skill, construction entry and
 * animation. The addressable prefab is used twice: its resource location gives the asset id stored
 * in MonoPrefab, and a blocking load of it supplies the Spine skeleton whose point attachments
 * become the anchor offsets. The prefab is released once those offsets are read. Two empty
 * reservation slots are added to match the booth's customer limit.
 */
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

public class SalesBoothAuthoring : MonoBehaviour, IConvertGameObjectToEntity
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
        dstManager.AddComponentData(entity, new SalesBooth
        {
            MaxCustomers = 2,
            TaskPriority = (int)taskPriority
        });
        
        dstManager.AddComponentData(entity, new Equipment.RequiredSkill
        {
            Skill = Worker.SkillType.Sales,
            MinimumLevel = skillLevel
        });

        string assetId = null;

        // The first locator that resolves the prefab's key supplies the id; if none does, assetId
        // stays null and MonoPrefab is added with a null AssetId.
        foreach (var locator in Addressables.ResourceLocators)
        {
            if (locator.Locate(monoPrefab.RuntimeKey, null, out IList<IResourceLocation> locs))
            {
                // Keeps only the file name without its extension, so an internal id of
                // "Assets/Prefabs/Booth.prefab" gives "Booth".
                assetId = Path.GetFileNameWithoutExtension(locs[0].InternalId);
                break;
            }
        }

        // One empty entry per customer, matching MaxCustomers = 2; the operator system treats an
        // entry whose Customer is set as an occupied slot.
        var buffer = dstManager.AddBuffer<SalesBooth.Reserved>(entity);
        buffer.Add(new SalesBooth.Reserved());
        buffer.Add(new SalesBooth.Reserved());

        dstManager.AddComponent<Equipment.CanHaveOperator>(entity);
        dstManager.AddComponent<EquipmentStatus>(entity);

        dstManager.AddComponentData(entity, new MonoPrefab
        {
            AssetId = assetId
        });

        dstManager.AddComponentData(entity, new ConstructionData
        {
            Id = GetComponent<EntityPrefabId>().Id,
            Group = ConstructionDataGroup.Shop,
            ContentType = RoomContentType.ShopAttraction,
            AllowedRoomTypes = RoomType.Shop,
            Cost = cost,
            Size = size,
            Workload = buildTime,
            BuildLevel = buildLevel,
            PreviewSpriteAtlasId = previewSpriteAtlasName,
            PreviewSpriteName = previewSprite.SubObjectName
        });

        dstManager.AddComponentData(entity, new RoomPosition());
        dstManager.AddComponentData(entity, new Translation());

        dstManager.AddComponentData(entity, new Equipment.OperatorAnimation
        {
            WorkAnimation = "Sales Booth Worker Idle"
        });

        // WaitForCompletion blocks until the prefab is loaded, so the skeleton can be read inside
        // this synchronous conversion call.
        var prefab = Addressables.LoadAssetAsync<GameObject>(monoPrefab).WaitForCompletion();

        var skeleton = prefab.GetComponent<Spine.Unity.SkeletonAnimation>();

        dstManager.AddComponentData(entity, new AnimationState
        {
            Animation = defaultAnimationName
        });

        dstManager.AddComponentData(entity, new AnimationSkin
        {
            DefaultSkinName = defaultAnimationSkin,
            FixedSortingGroup = true
        });
        
        var anchor = new AnimationAnchor();

        // The skeleton must contain all three slot and attachment pairs as point attachments,
        // since each result is dereferenced without a check; Z is fixed at 0.
        var pointAttachment = skeleton.Skeleton.GetAttachment("Anchorpoint", "Anchorpoint") as Spine.PointAttachment;
        anchor.AnchorOffset = new float3(pointAttachment.X, pointAttachment.Y, 0);
        pointAttachment = skeleton.Skeleton.GetAttachment("Anchorpoint 1", "Anchorpoint L") as Spine.PointAttachment;
        anchor.Anchor1Offset = new float3(pointAttachment.X, pointAttachment.Y, 0);
        pointAttachment = skeleton.Skeleton.GetAttachment("Anchorpoint 2", "Anchorpoint R") as Spine.PointAttachment;
        anchor.Anchor2Offset = new float3(pointAttachment.X, pointAttachment.Y, 0);

        dstManager.AddComponentData(entity, anchor);
        
        // The loaded prefab is released once the anchor offsets have been copied into value types,
        // so nothing on the entity refers to it.
        Addressables.Release(prefab);
    }
}
