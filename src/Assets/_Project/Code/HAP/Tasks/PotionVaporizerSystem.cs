using Unity.Entities;
using UnityEngine.Profiling;
using Unity.Properties;
using Unity.Mathematics;
using UnityEngine.AddressableAssets;
using Unity.Burst;
using Unity.Jobs;
using Unity.Collections;
using Unity.Transforms;
using UnityEngine;
using Random = Unity.Mathematics.Random;

public partial struct PotionVaporizer : IComponentData
{
    public int NumCropSizeRolls;
    public float CropSizeBonusChance;
    public float GrowthRateBonus;

    public static int RollCropSizeBonus(PotionVaporizer vaporizer, Random random)
    {
        int result = 0;
        for (int i = 0; i < vaporizer.NumCropSizeRolls; i++)
        {
            if (random.NextFloat(0.0f, 100.0f) < vaporizer.CropSizeBonusChance)
            {
                result += 1;
            }
        }
        return result;
    }
    
    public static Entity InstantiateVaporizer(Entity prefab, Vector3 tilePosition, Entity room)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        // instantiation and debug name
        var vaporizer = manager.Instantiate(prefab);
        FixedString64 prefabName = manager.GetComponentData<EntityPrefab>(vaporizer).PrefabName;
        manager.SetComponentData(vaporizer, new DebugName { Value = prefabName });

        // set initial world position depending on tile position
        var constructionData = manager.GetComponentData<ConstructionData>(vaporizer);
        manager.SetComponentData(vaporizer, new Translation
        {
            Value = House.TileBaseToWorld(tilePosition) + new Vector3(constructionData.Size.x / 2f, 0f, 0.5f)
        });
        
        // setup room and register content
        Room.AddContent(manager, room, vaporizer, tilePosition, constructionData.ContentType);
        
        manager.AddComponent<EquipmentStatus>(vaporizer);
        
        // create an inventory for the storage entity
        manager.AddBuffer<Inventory.InventoryEntities>(vaporizer);
        var (inventory, holder) = Inventory.CreateInventory(vaporizer, true, $"{prefabName} Inventory");
        holder.KeepEmptySlots = true;
        holder.UnboxCrates = true;
        holder.ChangedThisFrame = true;
        manager.SetComponentData(inventory, holder);
        manager.AddComponentData<Storage.StorageUnit>(vaporizer, new Storage.StorageUnit
        {
            Inventory = inventory
        });
        var selfInventoryBuffer = manager.GetBuffer<Inventory.InventoryEntities>(vaporizer);
        selfInventoryBuffer.Add(new Inventory.InventoryEntities { Value = inventory });
        var linkedEntityBuffer = manager.AddBuffer<LinkedEntityGroup>(vaporizer);
        linkedEntityBuffer.Add(new LinkedEntityGroup { Value = inventory });

        return vaporizer;
    }
    
    [UpdateInGroup(typeof(NPCSystemGroup), OrderLast = true)]
    [UpdateAfter(typeof(NPCCommandBufferSystem))]
    public partial class RefreshModifiers : SystemBase
    {
        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();
        }
    }
}
