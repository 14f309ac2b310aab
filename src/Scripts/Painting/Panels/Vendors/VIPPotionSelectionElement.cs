/*
 * Shows one potion stack as a row in a selection list and tracks how many crates of it are picked.
 * Initialize reads the Potion and Bottle components of the stack's entity from the default world,
 * fills the labels, and builds a LedgerProductsData that is kept only for the hover popup.
 * IncreaseCount and DecreaseCount keep the picked count between zero and the stack size and
 * refresh the amount label. The owning panel reads the result back through GetUnit and GetCount.
 * Pointer and arrow hover events are forwarded to the owner, so Initialize must run before they
 * have any effect.
 */
using static Inventory;
using Unity.Entities;
using Unity.Entities.UniversalDelegates;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

/// The code for a single element of the list of selected potions
public class VIPPotionSelectionElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    // Data needed from main instance
    private VIPPotionSelectionPanel _owner;

    // Visuals
    public Image bottle;
    public TextMeshProUGUI title;
    public TextMeshProUGUI type;
    public TextMeshProUGUI production;
    public TextMeshProUGUI amount;

    public Button buttonMain;
    public Button buttonUp;
    public Button buttonDown;

    // Data itself
    private InventoryUnit _unit;
    /// <summary>
    /// Picked crate count. It starts at 0 because it is never set in Initialize, and stays within 0
    /// to _unit.StackCount.
    /// </summary>
    private int _count;
    private int _inProduction;
    private LedgerProductsData _data;

    /// Adds needed data and initializes all values
    public void Initialize(VIPPotionSelectionPanel owner_, InventoryUnit unit_)
    {
        _owner = owner_;
        _unit = unit_;

        World world = World.DefaultGameObjectInjectionWorld;
        EntityManager entityManager = world.EntityManager;
        // Resolves the stack's item id to its entity. GetComponentData throws if that entity has
        // no Potion component.
        Entity item = Inventory.Database.GetUnit(_unit.ItemId).entity;
        Potion potionRef = entityManager.GetComponentData<Potion>(item);

        Database.PotionRecipe recipe = Database.GetItem<Database.PotionRecipe>(potionRef.BaseRecipeId);

        Sprite bottleSprite = GameManager.UIManager.bottleIconManager.GetBottleSprite(item);

        string potionName = potionRef.Name.ToString();
        PotionCategory category = potionRef.Category;
        string localizedPriceRange = potionRef.GetLocalizedPriceRange();
        PriceSegment priceRange = potionRef.PriceRange;
        string categoryWithPotion = potionRef.GetLocalizedCategoryWithPotion();

        System.Collections.Generic.List<LedgerProductAttributes> attributes = GameManager.UIManager.ledgerPanel.productsPanel.GetPotionAttributes(entityManager, item);
        float appeal = Potion.CalculateTotalAppeal(item, Entity.Null);

        // Update visuals
        bottle.sprite = bottleSprite;
        // The nobr tag keeps the category and recipe icons on the same line as each other.
        title.SetText($"{potionName} <nobr>{category.GetIconText()} {recipe.GetIconText()}</nobr>");
        type.SetText($"{localizedPriceRange} {recipe.LocalizedName}");
        production.SetText($"{Localize.GetText("OrderStatus/InProduction")}: {Localize.Pluralize(0, "crate", false)} / {Localize.GetText("Ledger/Ingredients/InStock")}: {Localize.Pluralize(_unit.StackCount, "crate", false)}");
        // A freshly created element shows 0 here, the default of _count.
        amount.SetText(_count.ToString());

        // Create a data currently only used for showing the popup on hover
        float baseCost = Potion.GetPrice(item);

        Bottle bottleRef = entityManager.GetComponentData<Bottle>(item);
        float quality = bottleRef.Quality;

        _data = new LedgerProductsData(potionRef.id, bottleSprite, potionName, category, localizedPriceRange, baseCost, quality, priceRange,
        categoryWithPotion, potionRef.Grade, potionRef.Potency, appeal, potionRef.Toxicity, attributes, null);
    }

    /// Enable/disable buttons
    public void EnableButtons(bool enable)
    {
        buttonMain.interactable = enable;
        buttonUp.interactable = enable;
        buttonDown.interactable = enable;
    }

    /// Increase selection count
    public void IncreaseCount()
    {
        // Example: with StackCount 3 and _count 3, this gives 4, and the check below sets it back
        // to 3.
        _count++;

        // Prevent count from exceeding total
        if (_count > _unit.StackCount)
        {
            _count = _unit.StackCount;
        }

        amount.SetText(_count.ToString());
    }

    /// Decrease selection count
    public void DecreaseCount()
    {
        // Example: at 0 this gives -1, and the check below sets it back to 0.
        _count--;

        // Prevent count from going below zero
        if (_count < 0)
        {
            _count = 0;
        }

        amount.SetText(_count.ToString());
    }

    /// Get the inventory unit
    public InventoryUnit GetUnit()
    {
        return _unit;
    }

    /// Get the selection count
    public int GetCount()
    {
        return _count;
    }

    #region Hover effect

    /// Show hover effect 
    public void OnPointerEnter(PointerEventData data)
    {
        // _owner is null until Initialize runs, so hovering an uninitialized row does nothing.
        if (_owner != null)
        {
            _owner.ShowPopup(_data);
        }
    }

    /// Hide hover effect
    public void OnPointerExit(PointerEventData data)
    {
        if (_owner != null)
        {
            _owner.HidePopup();
        }
    }

    public void OnHoverArrowUp(RectTransform buttonRect)
    {
        if (_owner != null)
        {
            // Places the tooltip at the arrow button's world position.
            _owner.ShowTooltip(Localize.GetText("Request/AddCrate"), buttonRect.position);
        }
    }

    public void OnHoverArrowDown(RectTransform buttonRect)
    {
        if (_owner != null)
        {
            _owner.ShowTooltip(Localize.GetText("Request/RemoveCrate"), buttonRect.position);
        }
    }

    public void OnHoverArrowExit()
    {
        if (_owner != null)
        {
            _owner.HideTooltip();
        }
    }

    #endregion
}
