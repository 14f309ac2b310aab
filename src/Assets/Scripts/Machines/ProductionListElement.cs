/*
 * Shows one row of a selection list, which stands for either a potion product entity or an
 * ingredient inventory unit. Initialize branches on the runtime type of data: an Entity fills the
 * icon, name and price and recipe details through SetPotion; an InventoryUnit fills an ingredient
 * icon and description through SetIngredient; null only marks the row initialized. When a machine
 * entity was passed, the details text also gets a clickable link to it. Other panels drive the row
 * through SetStorageTargetReached, EnableSelection, SetSchematicButtonMode and DisableAllButtons,
 * and receive clicks through OnSelected. Hovering opens a ledger popup; for ingredients,
 * GetIngredientData gathers the name, group, price, the potions whose recipes use it and the
 * wholesale order amounts for it.
 */
using System;
using System.Collections.Generic;
using static Equipment;
using static Inventory;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ProductionListElement : MonoBehaviour, ISelectionElement, IPointerEnterHandler
{
    public Image icon;
    public Tooltip tooltip;
    public IngredientIcon ingredientIcon;
    public CanvasGroup productDetails;
    public TextMeshProUGUI productName;
    public TextMeshProUGUI detailsText;
    public StorageTargetButton storageTargetButton;
    public ToggleSpriteStateButton repeatButton;
    public Button indexTopButton;
    public Button indexUpButton;
    public Button indexDownButton;
    public Button indexBottomButton;
    public Button deleteButton;
    public Button schematicButton;
    public AssetReference ingredientsPopupPrefab;
    public AssetReference potionPopupPrefab;
    public Button contentButton;

    private Entity _product;
    private InventoryUnit _ingredient;
    private SelectionPanel _panel;
    public bool Initialized { get; set; }

    /// <summary>
    /// Set by the four-argument Initialize and passed on to the ingredient popup on hover.
    /// </summary>
    private bool _initializedFromLedger = false;
    
    /// <summary>
    /// Entity.Null unless a machine was given; SetPotion and SetIngredient add the machine link
    /// only when it is set.
    /// </summary>
    private Entity _machineEntity = Entity.Null;
    public Action<ISelectionElement> OnSelected { get; set; }

    public Entity Machine => _machineEntity;

    public Entity Product => _product;

    public InventoryUnit Ingredient => _ingredient;

    public void Initialize(SelectionPanel panel, object data, Entity _machineEntity_, bool ledger = false)
    {
        // The machine and the ledger flag must be set before the shared Initialize runs, because
        // SetPotion and SetIngredient read _machineEntity.
        this._machineEntity = _machineEntity_;
        _initializedFromLedger = ledger;
        Initialize(panel, data);
    }

    public void Initialize(SelectionPanel panel, object data)
    {
        _panel = panel;

        // A null row shows neither product nor ingredient, and it skips the storage-target reset
        // and the tutorial registration below.
        if (data == null)
        {
            Initialized = true;
            return;
        }
        
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Data of any other type sets neither product nor ingredient, but the steps below still
        // run.
        if (data is Entity)
        {
            _product = (Entity) data;
            SetPotion(manager);
        }
        else if (data is InventoryUnit)
        {
            // Clearing _product makes OnPointerEnter take the ingredient branch.
            _product = Entity.Null;
            _ingredient = (InventoryUnit) data;
            SetIngredient(manager);
        }

        // Every populated row starts at full opacity with no tooltip.
        SetStorageTargetReached(false);

        Initialized = true;

        RectTransform t = GetComponent<RectTransform>();
        // Registers this row's rect as the highlight target for several tutorial steps.
        if( t != null )  
        {
            GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.9", "chooseproduct", t);
            GameManager.Tutorial.Graphics.AddGraphicRect("TB_03B.1", "chooseproduct", t);
            GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.9", "chooseproduct", t);
            GameManager.Tutorial.Graphics.AddGraphicRect("TB_03.1.2", "chooseproduct", t);
        }
        

        GameManager.Tutorial.SetBarkGraphicState("TB_01.9", 3);
        GameManager.Tutorial.SetBarkGraphicState("TB_03B.1", 3);
    }

    public void SetSchematicButtonMode(bool clickable)
    {
        schematicButton.gameObject.SetActive(true);
        schematicButton.interactable = clickable;
        // A clickable button's tooltip offers the schematic; a non-clickable one explains that the
        // processing order is automatic.
        var tooltipText = clickable ? Localize.GetText("UI/ProductionSchematic") : Localize.GetText("UI/ProcessingOrder/Automatic");
        schematicButton.GetComponent<Tooltip>().SetText(tooltipText);
    }

    public void SetStorageTargetReached(bool reached)
    {
        // A row whose storage target is reached is dimmed to half opacity, and its tooltip says
        // production will skip it.
        if (reached)
        {
            productDetails.alpha = 0.5f;
            tooltip.SetText(Localize.GetText("Production/SkipNotification"));
            storageTargetButton.SetTargetReached(true);
        }
        else
        {
            productDetails.alpha = 1f;
            tooltip.SetText(null);
            storageTargetButton.SetTargetReached(false);
        }
    }

    public void EnableSelection(bool enabled, bool updateTooltip = true)
    {
        contentButton.interactable = enabled;
        // Both operands are plain bools, so the non-short-circuit & gives the same result as &&;
        // enabling the row leaves the tooltip text unchanged.
        if (!enabled & updateTooltip)
        {
            tooltip.SetText(Localize.GetText("Production/AlreadyInQueue"));
        }
    }

    public void SetTooltip(string text)
    {
        tooltip.SetText(text);
    }

    public void DisableAllButtons()
    {
        deleteButton.gameObject.SetActive(false);
        indexTopButton.gameObject.SetActive(false);
        indexUpButton.gameObject.SetActive(false);
        indexDownButton.gameObject.SetActive(false);
        indexBottomButton.gameObject.SetActive(false);
        schematicButton.gameObject.SetActive(false);
        storageTargetButton.gameObject.SetActive(false);
        repeatButton.gameObject.SetActive(false);
    }

    private void SetPotion(EntityManager manager)
    {
        ingredientIcon.gameObject.SetActive(false);
        icon.gameObject.SetActive(true);
        schematicButton.gameObject.SetActive(true);

        var potion = manager.GetComponentData<Potion>(_product);
        var potionUnit = Inventory.Database.GetUnit(potion.RecipeId);
        var potionSprite = GameManager.UIManager.bottleIconManager.GetBottleSprite(_product,false);

        icon.sprite = potionSprite;
        productName.text = potion.Name.ToString();
        var baseRecipe = Database.GetItem<Database.PotionRecipe>(potion.BaseRecipeId);
        var priceText = potion.GetLocalizedPriceRange();
        var recipeText = baseRecipe.LocalizedNameWithIcons;

        // With a machine, a second line links to it and the link handler is enabled so the link
        // responds to clicks; without one, the handler is disabled.
        if (_machineEntity != Entity.Null)
        {
            detailsText.GetComponent<TextEntityLinkHandler>().enabled = true;
            detailsText.text = priceText + " " + recipeText +"\n" +  Utils.Linkify( EntityPrefabManager.GetInstanceName(_machineEntity), _machineEntity );
        }
        else
        {
            detailsText.GetComponent<TextEntityLinkHandler>().enabled = false;
            detailsText.text = priceText + " " + recipeText;
        }

        // Registers the schematic button as a tutorial highlight target for two steps.
        var schematicButtonRect = schematicButton.GetComponent<RectTransform>();
        if( schematicButtonRect != null )
        {
            GameManager.Tutorial.Graphics.AddGraphicRect("TB_03.7", "productionschematic", schematicButtonRect, true, false);
            GameManager.Tutorial.Graphics.AddGraphicRect("TB_03.8", "productionschematic", schematicButtonRect, true, false);
        }
    }


    private void SetIngredient(EntityManager manager)
    {
        ingredientIcon.gameObject.SetActive(true);
        icon.gameObject.SetActive(false);
        schematicButton.gameObject.SetActive(false);
        
        ingredientIcon.SetIngredient(_ingredient.ToIngredient(), IngredientGroupIconState.Normal);
        productName.text = _ingredient.GetDescription(true);
        
        if (_machineEntity != Entity.Null)
        {
            detailsText.GetComponent<TextEntityLinkHandler>().enabled = true;
            detailsText.text = Utils.Linkify(EntityPrefabManager.GetInstanceName(_machineEntity), _machineEntity);
        }
        else
        {
            detailsText.GetComponent<TextEntityLinkHandler>().enabled = false;
            detailsText.text = null;
        }
    }

    public void OnClick()
    {
        // The owning panel decides what selecting this row means through the callback; if none is
        // set, only the tutorial state changes.
        OnSelected?.Invoke(this);
        GameManager.Tutorial.SetBarkGraphicState("TB_04.4", 2);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        RectTransform rectTransform = (RectTransform) transform;
        
        // Product rows take precedence. An ingredient popup appears only when there is no product
        // and the ingredient id is set, so a row built from null data opens no popup.
        if (_product != Entity.Null)
        {
            // The popup is keyed by the entity's string form; when ShowPopup returns null, nothing
            // is initialized.
            var popup = GameManager.UIManager.ledgerPanel.popupManager.ShowPopup(potionPopupPrefab, rectTransform, _product.ToString());
            if (popup != null)
            {
                var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
                var potionData = manager.GetComponentData<Potion>(_product);
                // The hover content is looked up in the products panel by the potion's Id, not by
                // the entity.
                var productData = GameManager.UIManager.ledgerPanel.productsPanel.GetPotion(potionData.Id);
                popup.GetComponent<LedgerProductsHover>().Initialize(productData , rectTransform,GameManager.UIManager.ledgerPanel.popupManager.popupMargin);
            }
        }
        else if (_ingredient.ItemId != Guid.Empty)
        {
            var popup = GameManager.UIManager.ledgerPanel.popupManager.ShowPopup(ingredientsPopupPrefab, rectTransform, _ingredient.ItemId.ToString());
            if(popup != null){
                var ingredientData = GetIngredientData(_ingredient.ItemId);
                var anchoredPosition = ((RectTransform)popup.transform).anchoredPosition;
                popup.GetComponent<IngredientPopup>().Show(ingredientData, anchoredPosition,_initializedFromLedger );
            }
        }
    }
    public void OnDisable()
    {
        // Hides any open ledger popup when the row is disabled.
        GameManager.UIManager.ledgerPanel.popupManager.HidePopup(false);
    }

    private LedgerIngredientData GetIngredientData(Guid Id)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        var ingredientData = new LedgerIngredientData();
        var itemData = Database.GetItem<Database.Ingredient>(Id);
        // Built with an empty process list, so the popup describes the raw ingredient.
        ingredientData.ingredient = new Ingredient( Id, Array.Empty<IngredientProcessResult>());
        ingredientData.ingredientName = itemData.LocalizedName;
        var ingredientGroup = Database.GetItem<Database.IngredientGroup>(itemData.GroupId);
        ingredientData.ingredientGroup = ingredientGroup.LocalizedName;
        ingredientData.price = itemData.BasePrice;
        //Potions
        var potionsData = new List<LedgerIngredientPotion>();
        // Matches every potion entity that has an inventory SKU and is not tagged Removed.
        var potionsQuery = manager.CreateEntityQuery(new EntityQueryDesc
        {
            All = new []
            {
                ComponentType.ReadOnly<InventorySKU>(),
                ComponentType.ReadOnly<Potion>(),
            },
            None = new []
            {
                ComponentType.ReadOnly<Potion.Removed>(),
            },
        });
        // The TempJob array and the query are both disposed after the loop.
        var potionsArray = potionsQuery.ToComponentDataArray<Potion>(Allocator.TempJob);

        foreach (var potion in potionsArray)
        {
            // Each potion's recipe unit entity holds an InventoryUnit buffer with one entry per
            // recipe ingredient.
            var potionUnit = Inventory.Database.GetUnit(potion.RecipeId);

            using (var recipesData = manager.GetBuffer<InventoryUnit>(potionUnit.entity).GetEnumerator())
            {
                while (recipesData.MoveNext())
                {
                    var recipe = recipesData.Current;
                    var potionName = "";
                    var namePotion = potion.Name.ToString();
                    // A nonzero Processes mask means the ingredient is processed first, so the
                    // process names are added in italics after the potion name, as in "Name
                    // <i>(processes)</i>".
                    if (recipe.Processes.Value != 0)
                    {
                        var ingredient = new Ingredient(recipe.ItemId, recipe.Processes);
                        var processesString = ingredient.GetProcessNames();
                        potionName = namePotion + " <i>("+processesString+")</i>";
                    }
                    else
                    {
                        potionName = namePotion;
                    }
                    // One entry is recorded for each recipe ingredient of each potion, then
                    // filtered by Id below; a potion that uses this ingredient twice appears
                    // twice.
                    potionsData.Add(new LedgerIngredientPotion(recipe.ItemId, potionName));
                }
            }
        }
        
        potionsArray.Dispose();
        potionsQuery.Dispose();
        
        for (int i = 0; i < potionsData.Count; i++)
        {
            if (potionsData[i].id == Id)
            {
                ingredientData.potions.Add(potionsData[i].potion);
            }
        }
        
        //Orders
        var ordersData = new List<LedgerIngredientAmount>();
        // Wholesale orders live in a buffer on the House singleton. Each matching order adds its
        // own amount, so orders of 5 and 3 give two entries rather than 8.
        var house = GameManager.Singletons.GetEntity<House>();
        var wholesaleOrders = manager.GetBuffer<WholesaleOrder>(house);
        foreach (var order in wholesaleOrders)
        {
            ordersData.Add(new LedgerIngredientAmount( order.Unit.ItemId, order.Amount));
        }
        for (int i = 0; i < ordersData.Count; i++)
        {
            if (ordersData[i].id == Id)
            {
                ingredientData.orders.Add(ordersData[i].amount);
            }
        }

        return ingredientData;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
