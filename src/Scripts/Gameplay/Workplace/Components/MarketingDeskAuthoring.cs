/*
 * Converts a marketing or sales desk GameObject into an entity when it is converted. It adds the
 * desk, multi-phase equipment, empty processing-block buffers, operator, skill, animation and
 * status components. It then reads an optional anchor offset from the prefab's Spine skeleton,
 * resolves an asset id for the prefab through Addressables, and fills in construction data. The
 * salesDesk flag chooses the desk type, content type and allowed room type together.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.ResourceLocations;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;
using Spine.Unity;

public class MarketingDeskAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public AssetReference monoPrefab;
    public bool salesDesk = false;
    public int buildTime = 1;
    public int buildLevel = 1;
    public int cost;
    public Vector2Int size;
    public float taskPriority;
    public string previewSpriteAtlasName;
    public AssetReferenceSprite previewSprite;
    public string workerStartAnimation;
    public string workAnimation;
    public string workerStopAnimation;
    public bool onlyAllowSpecialActions;
    
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponentData(entity, new MarketingDesk { 
            OnlyAllowSpecialActions = onlyAllowSpecialActions,
            DeskType = (OfficeDeskType)(salesDesk ? 2 : 1)
        });
        dstManager.AddComponentData(entity, new MultiPhaseEquipment { 
            TaskPriority = taskPriority,
            CanSplitWork = true
        });
        dstManager.AddBuffer<Equipment.BaseProcessingBlock>(entity);
        dstManager.AddBuffer<Equipment.ProcessingBlock>(entity);
        dstManager.AddComponent<Equipment.CanHaveOperator>(entity);
        // Sales at level 1 is only the idle default: StartMarketingTasks overwrites it with each
        // action's requirement, and HandleMarketingPhase sets the level back to 1.
        dstManager.AddComponentData(entity, new Equipment.RequiredSkill{ Skill = Worker.SkillType.Sales, MinimumLevel = 1});
        dstManager.AddComponentData(entity, new Equipment.OperatorAnimation
        {
            StartWorkAnimation = workerStartAnimation,
            WorkAnimation = workAnimation,
            StopWorkAnimation = workerStopAnimation
        });
        dstManager.AddComponent<EquipmentStatus>(entity);
        
        // Get animation anchor if specified
        {
            var asyncOp = Addressables.LoadAssetAsync<GameObject>(monoPrefab);
            // WaitForCompletion blocks conversion until the prefab is loaded, because the anchor
            // has to be known before this method returns.
            GameObject loadedPrefab = asyncOp.WaitForCompletion();
            var skeleton = loadedPrefab.GetComponent<SkeletonAnimation>();
            if (skeleton != null)
            {
                // A return of -1 means the skeleton has no "Anchorpoint" slot, and in that case no
                // AnimationAnchor is added.
                int anchorSlot = skeleton.Skeleton.FindSlotIndex("Anchorpoint");
                if (anchorSlot != -1)
                {
                    // The "as" cast gives null if the attachment is not a point attachment, which
                    // also skips the anchor.
                    var anchor = skeleton.Skeleton.GetAttachment(anchorSlot, "Anchorpoint") as Spine.PointAttachment;
                    if (anchor != null)
                    {
                        dstManager.AddComponentData(entity, new AnimationAnchor {
                            AnchorOffset = new float3(anchor.X, anchor.Y, 0) 
                        });
                    }
                }
            }
            // Only the float offsets are kept, so the loaded prefab is released as soon as they
            // have been read.
            Addressables.Release(loadedPrefab);
        }

        // Mono reference
        string assetGuid = null;
        // The first locator that resolves the runtime key wins, and the id is taken from its first
        // location; for an InternalId of "Assets/Desk.prefab" the id is "Desk". If no locator
        // resolves the key, AssetId stays null.
        foreach (var resourceLocator in Addressables.ResourceLocators) 
        {
            if (resourceLocator.Locate(monoPrefab.RuntimeKey, null, out IList<IResourceLocation> locations))
            {
                assetGuid = System.IO.Path.GetFileNameWithoutExtension(locations[0].InternalId);
                break;
            }
        }
        dstManager.AddComponentData(entity, new MonoPrefab { AssetId = assetGuid });

        // Construction
        var group = gameObject.name.StartsWith("Artifact_") || gameObject.name.Contains("RitualTable") ? ConstructionDataGroup.Artifacts : ConstructionDataGroup.Office;
        dstManager.AddComponentData(entity, new ConstructionData
        { 
            Id = GetComponent<EntityPrefabId>().Id,
            Group = group,
            ContentType = salesDesk ? RoomContentType.Sales : RoomContentType.Marketing,
            AllowedRoomTypes = salesDesk ? RoomType.Sales : RoomType.Marketing,
            Cost = cost,
            Size = size,
            Workload = buildTime,
            BuildLevel = buildLevel,
            PreviewSpriteAtlasId = previewSpriteAtlasName,
            PreviewSpriteName = previewSprite.SubObjectName,
            InstantBuild = buildTime == 0
        });
            
        // Position and translation start at default values so later systems can write to them.
        dstManager.AddComponentData(entity, new RoomPosition());
        dstManager.AddComponentData(entity, new Translation());
    }
}
