/*
 * Defines the vaporizer component, which holds how many crop-size rolls it grants and two bonuses
 * that are refreshed every frame from its stocked potion. InstantiateVaporizer spawns a vaporizer
 * from a prefab at a tile, registers it with its room, and gives it its own inventory entity. That
 * inventory is listed in InventoryEntities and LinkedEntityGroup and is exposed as a storage unit.
 * RefreshModifiers runs last in the NPC group, after the command buffer system, and
 * RollCropSizeBonus turns the refreshed chance into a count of successes.
 */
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
    /// <summary>
    /// This is the number of independent rolls made per call to RollCropSizeBonus.
    /// </summary>
    public int NumCropSizeRolls;
    /// <summary>
    /// This is a percentage from 0 to 100, compared against a uniform draw in [0, 100).
    /// </summary>
    public float CropSizeBonusChance;
    public float GrowthRateBonus;

    /// <summary>
    /// With 3 rolls and a chance of 40, each draw below 40 adds one, so the result is 0 to 3.
    /// Random is a struct passed by value, so the caller's generator does not advance, and passing
    /// the same state twice gives the same count.
    /// </summary>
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
        // The prefab name is reused both as the debug name and in the inventory's label.
        FixedString64 prefabName = manager.GetComponentData<EntityPrefab>(vaporizer).PrefabName;
        manager.SetComponentData(vaporizer, new DebugName { Value = prefabName });

        // set initial world position depending on tile position
        var constructionData = manager.GetComponentData<ConstructionData>(vaporizer);
        // The entity is centred on its footprint horizontally and pushed 0.5 in z. For example, a
        // size.x of 2 adds 1 on x.
        manager.SetComponentData(vaporizer, new Translation
        {
            Value = House.TileBaseToWorld(tilePosition) + new Vector3(constructionData.Size.x / 2f, 0f, 0.5f)
        });
        
        // setup room and register content
        Room.AddContent(manager, room, vaporizer, tilePosition, constructionData.ContentType);
        
        manager.AddComponent<EquipmentStatus>(vaporizer);
        
        // create an inventory for the storage entity
        manager.AddBuffer<Inventory.InventoryEntities>(vaporizer);
        // The inventory entity is created with the vaporizer as its owner.
        var (inventory, holder) = Inventory.CreateInventory(vaporizer, true, $"{prefabName} Inventory");
        holder.KeepEmptySlots = true;
        holder.UnboxCrates = true;
        holder.ChangedThisFrame = true;
        // The holder settings only take effect once they are written back to the inventory entity.
        manager.SetComponentData(inventory, holder);
        manager.AddComponentData<Storage.StorageUnit>(vaporizer, new Storage.StorageUnit
        {
            Inventory = inventory
        });
        // The buffer is fetched again because the structural changes since AddBuffer invalidate
        // the earlier buffer handle.
        var selfInventoryBuffer = manager.GetBuffer<Inventory.InventoryEntities>(vaporizer);
        selfInventoryBuffer.Add(new Inventory.InventoryEntities { Value = inventory });
        // Listing the inventory here makes it part of the vaporizer's linked entity group.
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
            // The system does not update until a GameInitialized singleton exists.
            RequireSingletonForUpdate<GameInitialized>();
        }

        // The stocked potion's potency (a 0-10 scale) gives its bonus in percent: a Potion of Vitality raises the
        // crop size bonus chance of the room's cultivators, a Speed Potion their growth rate.
        protected override void OnUpdate()
        {
            // The recipe ids are looked up by name on every update.
            var vitalityId = Database.GetItem<Database.PotionRecipe>("PotionOfVitality").Id;
            var speedId = Database.GetItem<Database.PotionRecipe>("SpeedPotion").Id;
            // This is a read-only lookup, because the inventory's units are only inspected.
            var unitsFromEntity = GetBufferFromEntity<InventoryUnit>(true);

            Entities
                .WithoutBurst()
                .ForEach((ref PotionVaporizer vaporizer, in DynamicBuffer<Inventory.InventoryEntities> inventories) =>
                {
                    // Both bonuses are reset first, so an emptied inventory or a swapped potion
                    // leaves no stale bonus behind.
                    vaporizer.CropSizeBonusChance = 0f;
                    vaporizer.GrowthRateBonus = 0f;
                    if (inventories.Length == 0 || !unitsFromEntity.HasComponent(inventories[0].Value))
                        return;

                    var units = unitsFromEntity[inventories[0].Value];
                    if (units.Length == 0)
                        return;

                    // Only the item in the first slot of the first inventory is considered.
                    var potionEntity = Inventory.Database.GetUnit(units[0].ItemId).entity;
                    if (potionEntity == Entity.Null || !HasComponent<Potion>(potionEntity))
                        return;

                    var potion = GetComponent<Potion>(potionEntity);
                    // For example, a Potion of Vitality with potency 7 sets the chance to 70,
                    // while a Speed Potion with potency 7 sets the growth bonus to 70.
                    if (potion.BaseRecipeId == vitalityId)
                        vaporizer.CropSizeBonusChance = potion.Potency * 10f;
                    else if (potion.BaseRecipeId == speedId)
                        vaporizer.GrowthRateBonus = potion.Potency * 10f;
                }).Run();
        }
    }
}
