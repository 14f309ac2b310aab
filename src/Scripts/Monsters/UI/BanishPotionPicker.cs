/*
 * Popup for choosing how to banish a monster. The player can pick a potion built on the monster's
 * banish base recipe or a warding potion. A conscious skeleton also gets a potion-free "send home"
 * option. Show wires a CabinetPotionPicker on the same GameObject: potion picks come back through
 * OnPotionSelected, and the extra option comes back through OnDataSelected. Both paths end in
 * CreateBanishWorkOrder, which makes a Banish WorkOrder entity and lists it in the WorkOrderList
 * singleton buffer. Hide releases the panel through Addressables.
 */
using UnityEngine;
using Unity.Entities;
using System.Collections.Generic;
using System;
using TMPro;
using UnityEngine.AddressableAssets;

public class BanishPotionPicker : MonoPrefabPopupPanel
{
    public TextMeshProUGUI requirementText;
    CabinetPotionPicker _picker;
    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        base.Show(owner, targetObject, parent);

        // The picker must sit on the same GameObject. Potions with no stock are disabled rather
        // than hidden.
        _picker = GetComponent<CabinetPotionPicker>();
        _picker.DisableOutOfStock = true;
        _picker.OnPotionSelected = OnPotionSelected;

        var warding = Database.GetItem<Database.PotionRecipe>("WardingPotion");
        var entityManager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        var monster = entityManager.GetComponentData<Monster>(owner);
        // Only potions whose base recipe is one of these two ids are offered.
        _picker.AllowedBaseRecipes = new List<Guid>
        {
            monster.BanishBaseRecipeId,
            warding.Id,
        };

        // If it's a skeleton, we can either banish it with a potion or just send it home
        if (monster.Type == MonsterType.Skeleton && !monster.KnockedOut)
        {
            var lite = new CabinetPotionPicker.ExtraData
            {
                Name = Localize.GetText("UI/Monster/BanishLite"),
                Data = 1, // Send them home
                Tooltip = Localize.GetText("UI/Monster/BanishLite/Tooltip"),
            };
            _picker.AdditionalObjects = new List<CabinetPotionPicker.ExtraData>
            {
                lite,
            };
            // Choosing the extra entry goes through OnDataSelected, which ignores the Data value
            // and always makes a potion-free order.
            _picker.OnDataSelected = OnDataSelected;
        }

        // Despite its name, this holds the localized name of the monster's banish recipe, used in
        // the requirement text next to warding.
        var hasPotion = Database.GetItem<Database.PotionRecipe>(monster.BanishBaseRecipeId).LocalizedName;
        requirementText.text = Localize.FormatText("UI/Monster/PotionsRequiredToBanish", hasPotion, warding.LocalizedName);

        RectTransform rectTransform = transform as RectTransform;
        var position = rectTransform.anchoredPosition;

        // The anchored position is read before the picker's Show and written back after it, so the
        // panel ends up where it was before that call.
        _picker.Show(position, true, false, false);
        rectTransform.anchoredPosition = position;
    }

    public override void Hide()
    {
        base.Hide();
        // After the base hide, the GameObject itself is released as an Addressables instance, so a
        // hidden panel is not kept for reuse.
        Addressables.ReleaseInstance(gameObject);
    }

    private void OnDataSelected(object data)
    {
        CreateBanishWorkOrder(Guid.Empty);
    }

    private void OnPotionSelected(Guid potionId)
    {
        // Guid.Empty means no potion was picked. The panel closes without creating an order.
        if (potionId != Guid.Empty)
        {
            CreateBanishWorkOrder(potionId);
        }
        Hide();
    }

    /// <summary>
    /// A potion id produces an order to bring one crate of that potion. Guid.Empty produces the
    /// lite order with an empty item.
    /// </summary>
    private void CreateBanishWorkOrder(Guid potionId)
    {
        var entityManager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity entity = entityManager.CreateEntity();
        var werk = new WorkOrder
        {
            Timestamp = GameManager.Singletons.Get<GameTime>().Time,
            Priority = GameManager.Config.workers.banishTaskPriority,
            Type = WorkOrder.OrderType.Banish,
        };

        if (potionId != Guid.Empty)
        {
            Debug.Log($"POTION {potionId}");
            // The item is one unit flagged as a crate, with the crate size taken from alchemy
            // config.
            werk.Item = InventoryUnit.MakeItem(potionId, 1, InventoryItemType.Potion);
            werk.Item.IsCrate = true;
            werk.Item.CrateSize = GameManager.Config.alchemy.potionCrateSize;
        }
        else
        {
            // This is a banish-lite order
            werk.Item = new InventoryUnit();
        }

        werk.Target = Entity;
        entityManager.AddComponentData(entity, werk);
        entityManager.AddComponentData(entity, new DebugName { Value = "Work Order: Banish" });

        // The entity is also registered in the WorkOrderList singleton buffer as a type/entity
        // entry. The order is reachable through that list, not just through its own components.
        var orders = entityManager.GetBuffer<WorkOrderEntry>(GameManager.Singletons.GetEntity<WorkOrderList>());
        orders.Add(new WorkOrderEntry
        {
            Type = werk.Type,
            Entity = entity,
        });
    }
}
