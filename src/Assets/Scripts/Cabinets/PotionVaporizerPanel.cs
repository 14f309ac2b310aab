/*
 * Lets the player choose one potion to stock in an entity's first inventory, shown in a panel
 * centred on the target's sprite. UpdateContents rebuilds when the panel is flagged or when the
 * inventory holder reports a change this frame. It shows the first stocked unit's name, price
 * range, recipe, stack count and category icon, or an empty state. OnButtonClicked opens a potion
 * picker limited to two base recipes. The chosen id flows through OnPotionSelected into
 * SetStockedPotion, which replaces the inventory contents with a single unit for that potion,
 * marks the holder changed and flags the panel dirty.
 */
using System;
using System.Collections.Generic;
using static Equipment;
using static Inventory;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

public class PotionVaporizerPanel : EntityUIPanel, IHideable
{
    public TextMeshProUGUI title;
    public TextMeshProUGUI potionText;
    public TextMeshProUGUI descriptionText;
    public TextMeshProUGUI amountText;
    public TextMeshProUGUI iconText;
    public GameObject selectButton;
    public GameObject potionButton;
    public Image potionImage;
    public GameObject potionPickerPrefab;

    /// <summary>
    /// Cached in Show; UpdatePosition reads its bounds on every call, so Show must run first.
    /// </summary>
    private SpriteRenderer _spriteRenderer;
    private Guid _selectedPotionId;

    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        base.Show(owner, targetObject, parent);
        _targetObject = targetObject;
        _spriteRenderer = targetObject.GetComponent<SpriteRenderer>();
    }

    public override void UpdatePosition()
    {
        var bounds = _spriteRenderer.bounds;
        // Centres the panel on the sprite's world-space bounds and drops z.
        var pos = new Vector3(bounds.center.x, bounds.center.y, 0);
        var panelTransform = (RectTransform)transform;
        var viewportPos = RectTransformUtility.WorldToScreenPoint(Camera.main, pos);
        RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, viewportPos, null, out var anchoredPos);
        panelTransform.anchoredPosition = anchoredPos;
    }

    public override void UpdateContents(EntityManager manager)
    {
        var inventories = manager.GetBuffer<Inventory.InventoryEntities>(Entity);
        // Only the entity's first inventory is used; indexing [0] requires the buffer to hold at
        // least one entry.
        var inventory = inventories[0].Value;
        var inventoryHolder = manager.GetComponentData<Inventory.InventoryHolder>(inventory);
        // A change to the inventory made anywhere this frame also triggers a rebuild, so the
        // display follows changes this panel did not make.
        if (!NeedsUpdate && inventoryHolder.ChangedThisFrame)
        {
            NeedsUpdate = true;
        }

        if (NeedsUpdate)
        {
            var entityPrefab = manager.GetComponentData<EntityPrefab>(Entity);
            title.text = Localize.GetText(entityPrefab.PrefabName + "/Name");

            var stockedPotions = manager.GetBuffer<InventoryUnit>(inventory);
            
            if (stockedPotions.Length == 0)
            {
                potionText.text = Localize.GetText("CabinetPanel/NoPotionStocked");
                descriptionText.text = "";
                amountText.text = "";
                iconText.text = "";
                potionButton.SetActive(false);
                selectButton.SetActive(true);
                // Resetting the cache makes any later pick count as a change after the inventory
                // has been emptied.
                _selectedPotionId = Guid.Empty;
                return;
            }

            // Only the first unit is shown; SetStockedPotion never leaves more than one.
            var potionUnit = Inventory.Database.GetUnit(stockedPotions[0].ItemId);
            var potion = manager.GetComponentData<Potion>(potionUnit.entity);
            var attributes = manager.GetBuffer<PotionAttribute>(potionUnit.entity);
            var baseRecipe = Database.GetItem<Database.PotionRecipe>(potion.BaseRecipeId);
            var potionSprite = GameManager.UIManager.bottleIconManager.GetBottleSprite(potionUnit.entity,false);

            potionText.text = potion.Name.ToString();
            descriptionText.text = potion.GetLocalizedPriceRange() + " " + baseRecipe.LocalizedName;
            amountText.text = stockedPotions[0].StackCount.ToString();
            // TextMeshPro sprite tag whose sprite name is the potion's category.
            iconText.text = $"<sprite name={potion.Category.ToString()}>";
            potionImage.sprite = potionSprite;
            potionButton.SetActive(true);
            selectButton.SetActive(false);
            _selectedPotionId = stockedPotions[0].ItemId;
        }
    }

    public void OnButtonClicked()
    {
        var picker = Instantiate(potionPickerPrefab).GetComponent<CabinetPotionPicker>();
        picker.transform.SetParent(transform.parent, false);
        picker.OnPotionSelected = OnPotionSelected;
        picker.title.text = Localize.GetText("CabinetPanelList/ChoosePotion");
        var allowedBases = new List<Guid>();
        // The picker offers only potions whose base recipe is one of these two, which are looked
        // up by name.
        allowedBases.Add(Database.GetItem<Database.PotionRecipe>("PotionOfVitality").Id);
        allowedBases.Add(Database.GetItem<Database.PotionRecipe>("SpeedPotion").Id);
        foreach (var id in allowedBases)
        {
            Debug.Log($"filter {id}");
        }
        picker.AllowedBaseRecipes = allowedBases;

        var t = (RectTransform)transform;
        picker.Show(t.anchoredPosition, true);        
    }
    
    private void OnPotionSelected(Guid potionId)
    {
        if (potionId == _selectedPotionId)
        {
            return;
        }

        _selectedPotionId = potionId;

        SetStockedPotion();
    }

    private void SetStockedPotion()
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        var inventories = manager.GetBuffer<Inventory.InventoryEntities>(Entity);
        var inventory = inventories[0].Value;
        var inventoryHolder = manager.GetComponentData<Inventory.InventoryHolder>(inventory);
        var inventoryUnits = manager.GetBuffer<InventoryUnit>(inventory);
        // Clearing first leaves at most the one new unit in the inventory, and a Guid.Empty
        // selection leaves it empty.
        inventoryUnits.Clear();

        if (_selectedPotionId != Guid.Empty)
        {
            var unit = InventoryUnit.MakeItem(_selectedPotionId, 0, InventoryItemType.Potion);
            unit.MaxStack = 0;
            inventoryUnits.Add(unit);
        }

        // The flag lets UpdateContents and other readers of the holder see the new contents; the
        // component is a copy, so it must be written back with SetComponentData.
        inventoryHolder.ChangedThisFrame = true;
        manager.SetComponentData(inventory, inventoryHolder);
        
        NeedsUpdate = true;
    }
}
