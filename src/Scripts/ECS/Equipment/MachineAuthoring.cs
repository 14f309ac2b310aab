/*
 * Turns an authored machine GameObject into an ECS entity. Convert fills one local
 * Equipment.Machine value while it adds the other components and buffers, and attaches that value
 * last. MachineType decides the extra pieces: a processor flag, or a Cooker or Bottler component.
 * When machine animations are on, it loads monoPrefab through Addressables and blocks until it is
 * ready, reads a Spine anchor point, then releases the prefab. It also resolves the prefab's
 * Addressables location to a file name for MonoPrefab, and takes the construction Id from the
 * required EntityPrefabId.
 */
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Spine.Unity;
using Unity.Collections;
using Unity.Mathematics;

/// <summary>
/// RequireComponent is needed because Convert reads EntityPrefabId.Id when it builds
/// ConstructionData.
/// </summary>
[RequireComponent(typeof(EntityPrefabId))]
public class MachineAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    /// <summary>
    /// None, and any value not listed in the switch in Convert, adds no type-specific component and
    /// leaves IsProcessor false.
    /// </summary>
    public enum MachineType
    {
        None = 0,
        IngredientProcessor = 1,
        Cooker = 2,
        Bottler = 3
    }
    
    /// <summary>
    /// Convert uses this reference twice: it loads it for the Spine anchor when
    /// useMachineAnimations is set, and it locates it to get the file-name id stored in MonoPrefab.
    /// </summary>
    public AssetReference monoPrefab;
    public MachineType machineType;
    public IngredientGroupAsset inputIngredientGroup;
    public IngredientProcessResult ingredientProcess;
    public int cost;
    public Vector2Int size;
    public ConstructionDataGroup constructionGroup;
    /// <summary>
    /// buildTime ends up as ConstructionData.Workload, not as a time field.
    /// </summary>
    public int buildTime;
    public int buildLevel;
    //Preview sprite stuff, gets carried over to ConstructionData
    public string previewSpriteAtlasName;
    public AssetReferenceSprite previewSprite;
    
    //Skeleton animation stuff for the worker, gets carried over to OperatorAnimation
    public string workerStartAnimation;
    public string workerStartWorkAnimation;
    /// <summary>
    /// A null or empty value falls back to the "Work" animation in Convert.
    /// </summary>
    public string workerWorkingAnimation;
    public string workerStopWorkAnimation;
    public string workerStopAnimation;
    public bool setStartStopAnimationSorting;
    public string startStopAnimationSortingGroup;
    public int startStopAnimationSortingOrder;
    
    //Skeleton animation stuff for the machine itself
    public bool useMachineAnimations;
    /// <summary>
    /// This is read only when useMachineAnimations is true.
    /// </summary>
    public string defaultAnimationSkin;
    
    public Worker.SkillType skillType;
    public int skillLevel;
    public WorkerTrait workloadPerk;
    public float taskPriority;
    public int numOutputItems = 1;
    
    /// <summary>
    /// Copied in order into Machine.BaseProcessingBlocks, a FixedList64, so its fixed byte capacity
    /// limits how many entries fit.
    /// </summary>
    [HideInInspector] public bool [] operationBlocks;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        // Machine is a struct kept local until the final AddComponentData, so every field has to
        // be set before that last call.
        Equipment.Machine machine = new Equipment.Machine();

        //Machine specific components
        switch (machineType)
        {
            // Processors get no extra component, only the IsProcessor flag on the Machine value.
            case MachineType.IngredientProcessor:
                machine.IsProcessor = true;
                break;
            case MachineType.Cooker:
                dstManager.AddComponent<Equipment.Cooker>(entity);
                break;
            case MachineType.Bottler:
                dstManager.AddComponent<Equipment.Bottler>(entity);
                break;
        }

        //Machine components
        if (inputIngredientGroup != null) machine.InputIngredientGroupId = inputIngredientGroup.Id.Guid;
        machine.Process = ingredientProcess;
        machine.TaskPriority = taskPriority;
        machine.NumOutputItems = numOutputItems;
        // These buffers are added empty here.
        dstManager.AddBuffer<EquipmentStateRecord>(entity);
        dstManager.AddBuffer<Inventory.InventoryEntities>(entity);
        dstManager.AddBuffer<Equipment.BaseProcessingBlock>(entity);
        dstManager.AddBuffer<Equipment.ProcessingBlock>(entity);

        machine.BaseProcessingBlocks = new FixedList64<bool>();
        foreach (bool op in operationBlocks)
        {
            // Add takes its argument by ref, and a foreach iteration variable can't be passed by
            // ref, so each value is copied into a local first.
            bool op1 = op;
            machine.BaseProcessingBlocks.Add(ref op1);
        }

        dstManager.AddComponent<Equipment.CanHaveOperator>(entity);
        dstManager.AddComponentData(entity, new Equipment.RequiredSkill()
        {
            Skill = skillType,
            MinimumLevel = skillLevel
        });
        machine.WorkloadPerk = workloadPerk;
        dstManager.AddComponent<EquipmentStatus>(entity);
        dstManager.AddComponent<Equipment.ProductionStatus>(entity);

        //Operator animation stuff
        var operatorAnimation = new Equipment.OperatorAnimation
        {
            StartWorkAnimation = workerStartAnimation,
            WorkAnimation = string.IsNullOrEmpty(workerWorkingAnimation) ? "Work" : workerWorkingAnimation,
            StopWorkAnimation = workerStopAnimation,
            StartOperateAnimation = workerStartWorkAnimation,
            StopOperateAnimation = workerStopWorkAnimation,
            SetStartStopSorting = setStartStopAnimationSorting,
            StartStopSortingGroup = startStopAnimationSortingGroup,
            StartStopSortingOrder = startStopAnimationSortingOrder
        };
        dstManager.AddComponentData(entity, operatorAnimation);
        
        //Machine animation stuff
        if (useMachineAnimations)
        {
            // The machine starts in the "Off" animation.
            dstManager.AddComponentData(entity, new AnimationState
            {
                Animation = "Off"
            });
            dstManager.AddComponentData(entity, new AnimationSkin
            {
                DefaultSkinName = defaultAnimationSkin,
                FixedSortingGroup = true
            });

            // WaitForCompletion blocks conversion until the prefab has loaded. The slot and
            // attachment looked up below are both "Anchorpoint"; if it is missing or not a point
            // attachment, the cast gives null and no AnimationAnchor is added.
            var loadedPrefab = Addressables.LoadAssetAsync<GameObject>(monoPrefab).WaitForCompletion();
            var anchorAttachment = loadedPrefab.GetComponent<SkeletonAnimation>()
                .Skeleton.GetAttachment("Anchorpoint", "Anchorpoint") as Spine.PointAttachment;
            if (anchorAttachment != null)
            {
                // X and Y come from the skeleton's point attachment, and Z stays 0.
                dstManager.AddComponentData(entity, new AnimationAnchor
                {
                    AnchorOffset = new float3(anchorAttachment.X, anchorAttachment.Y, 0)
                });
            }
            // The load handle is released as soon as the anchor has been read, since only that
            // data is kept.
            Addressables.Release(loadedPrefab);
        }
        
        //Mono Prefabs, first get Addressables asset ID:
        string spawnPrefabId = null;
        // The first locator that knows the key wins, and the first location's InternalId is
        // reduced to a bare file name, e.g. "Assets/Prefabs/Oven.prefab" gives "Oven". If no
        // locator matches, AssetId stays null.
        foreach (var locator in Addressables.ResourceLocators)
        {
            if (locator.Locate(monoPrefab.RuntimeKey, null, out var locations))
            {
                spawnPrefabId = System.IO.Path.GetFileNameWithoutExtension(locations[0].InternalId);
                break;
            }
        }
        //Now assign it to the entity:
        dstManager.AddComponentData(entity, new MonoPrefab
        {
            AssetId = spawnPrefabId
        });
        
        // Content type and allowed rooms are fixed to Equipment and Production, and the preview
        // sprite is identified by the sprite reference's SubObjectName.
        dstManager.AddComponentData(entity, new ConstructionData
        {
            Id = GetComponent<EntityPrefabId>().Id,
            Group = constructionGroup,
            ContentType = RoomContentType.Equipment,
            AllowedRoomTypes = RoomType.Production,
            Cost = cost,
            Size = size,
            Workload = buildTime,
            BuildLevel = buildLevel,
            PreviewSpriteAtlasId = previewSpriteAtlasName,
            PreviewSpriteName = previewSprite.SubObjectName
        });
        
        // RoomPosition and Translation are added with default values.
        dstManager.AddComponentData(entity, new RoomPosition
        {
            
        });

        dstManager.AddComponentData(entity, new Translation
        {
        });
        
        // Added last so that the IsProcessor, group id, process and block settings made above are
        // all included.
        dstManager.AddComponentData(entity, machine);
    }
}
