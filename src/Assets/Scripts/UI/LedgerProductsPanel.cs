/*
 * Ledger page that lists the player's potions. Page 0 shows every potion held in inventory. Page 1
 * shows only potions that an enabled production order on an active cooker or alchemy lab is
 * producing. Initialize creates the two entity queries once and wires the page toggles, the filter
 * and the sort events; GetPotions then rebuilds both lists and refreshes the rows, and it runs
 * again on page, filter and storage-target changes. Both lists honour the category filter, while a
 * separate unfiltered list serves lookups by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Unity.Collections;
using Unity.Entities;

public class LedgerProductsPanel : MonoBehaviour, ILedgerPanel
{
    public LedgerProductsHover productsHover;
    public PotionCategoryFilter filterToggles;
    public SortButtons sortButtons;

    /// <summary>
    /// PotionCategory.None means no filtering; any other value keeps only potions of that category.
    /// </summary>
    PotionCategory _filterCategory;
    /// <summary>
    /// Row components in contentLayout. When the count is unchanged and recreate is false, they are
    /// reused and only reinitialized.
    /// </summary>
    List<LedgerProductsElement> _listElements = new List<LedgerProductsElement>();

    /// <summary>
    /// Potions in inventory that pass the category filter. They are shown on page 0 and returned by
    /// GetAllPotions by default.
    /// </summary>
    List<LedgerProductsData> _potionsAll = new List<LedgerProductsData>();
    /// <summary>
    /// The same potions ignoring the filter, so that GetPotion can find any potion whatever filter
    /// is active.
    /// </summary>
    List<LedgerProductsData> _potionsAllUnfiltered = new List<LedgerProductsData>();
    /// <summary>
    /// Potions with at least one enabled production order, after the filter, shown on page 1.
    /// </summary>
    List<LedgerProductsData> _potionsCurrent = new List<LedgerProductsData>();
    
    //queries
    EntityQuery _potionQuery;
    /// <summary>
    /// Both queries are created on the first Initialize and disposed in OnDestroy.
    /// </summary>
    EntityQuery _cookerQuery;

    /// <summary>
    /// Holds the production info from the latest storage-target button press.
    /// </summary>
    LedgerProductionInfo _currentProductionInfo;

    //interface
    public bool Initialized { get; private set; }
    public bool IsVisible => gameObject.activeSelf;
    public LedgerElementManager ElementManager { get; private set; }
    /// <summary>
    /// Fixed at 2 by InitializeManager: page 0 for all potions, page 1 for potions in production.
    /// </summary>
    public int PageCount { get; private set; }
    
    /// <summary>
    /// A toggle's index in this list is the page number passed to ElementManager.ChangePage.
    /// </summary>
    public List<Toggle> Toggles = new List<Toggle>();
    
    public ScrollRect scrollRect;
    public LedgerProductsElement elementPrefab;

    public void Initialize()
    {
        Debug.Log("Initialize ledger: products");

        // Setup runs only on the first call. Later calls just refresh the data and make this
        // panel's manager current again.
        if (!Initialized)
        {
            EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

            for (int i = 0; i < Toggles.Count; i++)
            {
                // Copying i into a fresh local gives each listener its own page index; a for-loop
                // variable is shared, so capturing i directly would make every listener see
                // Toggles.Count.
                int index = i;
                Toggles[i].onValueChanged.AddListener(delegate(bool value)
                {
                    OnPageChange(value, index);
                });
            }

            filterToggles.OnFilterChanged += OnFilterChanged;
            sortButtons.OnSortingChanged += OnSortingChanged;

            InitializeManager();
            Initialized = true;

            // Matches player-owned potions with an inventory SKU and skips any flagged
            // Potion.Removed. GetPotionsAll reads this query, so it must exist before the
            // GetPotions call below.
            _potionQuery = manager.CreateEntityQuery(new EntityQueryDesc[]
            {
                new()
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Potion>(),
                        ComponentType.ReadOnly<InventorySKU>(),
                        ComponentType.ReadOnly<PlayerProduct>(),
                    },
                    None = new ComponentType[]
                    {
                     ComponentType.ReadOnly<Potion.Removed>(),   
                    }
                }
            });
            
            // Matches cookers or alchemy labs that are not disabled. Used both for the
            // in-production list and for per-potion production counts.
            _cookerQuery = manager.CreateEntityQuery(new EntityQueryDesc[]
            {
                new()
                {
                    Any = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Equipment.Cooker>(),
                        ComponentType.ReadOnly<AlchemyLab>(),
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Equipment.Disabled>()
                    }
                }
            });
        }

        // GetPotions ends in UpdateElements, so every Initialize also rebuilds the rows.
        GetPotions();
        ChangeManager();
    }

    void OnDestroy()
    {
        // Disposal is skipped when the queries were never created or when the ECS world that owns
        // them is already gone.
        if (!Initialized || World.DefaultGameObjectInjectionWorld == null || !World.DefaultGameObjectInjectionWorld.IsCreated)
            return;

        _potionQuery.Dispose();
        _cookerQuery.Dispose();
    }

    public void InitializeManager()
    {
        PageCount = 2;

        ElementManager = GetComponent<LedgerElementManager>();
        ElementManager.Initialize(PageCount);
    }

    public void ChangeManager()
    {
        // Points the shared ledger panel's CurrentManager at this panel's element manager.
        GameManager.UIManager.ledgerPanel.CurrentManager = ElementManager;
    }

    public void UpdateRoutine()
    {
        // A periodic refresh requeries both lists and, through the default recreate, recreates
        // every row.
        GetPotions();
    }

    public void UpdateElements(bool recreate = true)
    {
        // Page 0 lists all filtered potions; any other page lists the potions in production.
        if (ElementManager.CurrentPage == 0)
            UpdateElements(_potionsAll, recreate);
        else
            UpdateElements(_potionsCurrent, recreate);
    }

    void UpdateElements(List<LedgerProductsData> potions, bool recreate)
    {
        // Flips after each row so that the backgrounds alternate, starting with even.
        bool even = true;
        
        // OverrideParentHide stays true only while the old rows are destroyed and new ones
        // created, and is reset before the rows are filled.
        GameManager.UIManager.ledgerPanel.popupManager.OverrideParentHide = true;

        // Sorts the list in place by the current option; any other option falls back to name
        // ascending. For example, DateDescending puts the largest timeCreated first.
        potions.Sort(delegate(LedgerProductsData a, LedgerProductsData b)
        {
            switch (sortButtons.Sorting)
            {
                    case SortOptions.NameAscending: 
                        return a.title.CompareTo(b.title);
                    case SortOptions.NameDescending: 
                        return b.title.CompareTo(a.title);
                    case SortOptions.DateAscending: 
                        return a.timeCreated.CompareTo(b.timeCreated);
                    case SortOptions.DateDescending:
                        return b.timeCreated.CompareTo(a.timeCreated);
            }

            return a.title.CompareTo(b.title);
        });
        

        // Rows are rebuilt when recreate is requested or the count changed. Every child of
        // contentLayout is destroyed, not only the tracked rows, and Unity destroys them at the
        // end of the frame.
        if (recreate || _listElements.Count != potions.Count)
        {
            foreach (Transform child in ElementManager.contentLayout)
                Destroy(child.gameObject);
        
            _listElements.Clear();
            
            for (int i = 0; i < potions.Count; i++)
            {
                LedgerProductsElement element = Instantiate(elementPrefab, ElementManager.contentLayout);
                _listElements.Add(element);
            }
        }

        GameManager.UIManager.ledgerPanel.popupManager.OverrideParentHide = false;

        // Rows are matched to the sorted data by index, which works because the row count equals
        // potions.Count at this point.
        for (int i = 0; i < potions.Count; i++)
        {
            _listElements[i].Initialize(this, potions[i], even);
            even = !even;
        }
    }

    public void MoveDirection(int direction)
    {
        // A normalized position of 1 is the top and 0 the bottom, so +1 moves up by a whole
        // content height and -1 moves down.
        scrollRect.verticalNormalizedPosition += direction;
    }

    public void UpdatePopup(PinnablePopup popup, Guid potionId)
    {
        // Popup refreshes are skipped for five seconds after the ledger panel's LastUpdateTime.
        if (Time.time < GameManager.UIManager.ledgerPanel.LastUpdateTime + 5f)
            return;
        
        Entity potion = Inventory.Database.GetUnit(potionId).entity;
        // A potion removed while the popup was open unpins the popup instead of refreshing it.
        if (World.DefaultGameObjectInjectionWorld.EntityManager.HasComponent<Potion.Removed>(potion))
        {
            popup.SetPinned(false);
            return;
        }
        
        LedgerProductsData data = GetDataForProduct(potion);
        popup.GetComponent<LedgerProductsHover>().Initialize(data);
    }

    public void GetPotions()
    {
        // Both lists are rebuilt before UpdateElements picks the one for the current page.
        GetPotionsAll();
        GetPotionsCurrent();
        UpdateElements();
    }

    void GetPotionsAll()
    {
        _potionsAll.Clear();
        _potionsAllUnfiltered.Clear();

        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // The TempJob array is disposed after the loop.
        NativeArray<Entity> entityArray = _potionQuery.ToEntityArray(Allocator.TempJob);
        foreach (Entity potion in entityArray)
        {
            Potion potionComp = manager.GetComponentData<Potion>(potion);
            // Full data is built before the filter check, so the unfiltered list holds complete
            // entries too.
            LedgerProductsData data = GetDataForProduct(potion);
            
            _potionsAllUnfiltered.Add(data);

            if (_filterCategory == PotionCategory.None || potionComp.Category == _filterCategory)
            {
                _potionsAll.Add(data);
            }
        }
        entityArray.Dispose();
    }

    public LedgerProductsData GetDataForProduct(Entity product)
    {
        // Gathers display data for one potion entity from its components, the recipe database, the
        // ledger, production orders and stock. Called for each potion by GetPotionsAll and by
        // UpdatePopup.
        LedgerProductsData data = new LedgerProductsData();

        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Potion potion = manager.GetComponentData<Potion>(product);
        Database.PotionRecipe recipe = Database.GetItem<Database.PotionRecipe>(potion.BaseRecipeId);

        data.potion = potion;
        
        data.id = potion.Id;
        data.bottle = GameManager.UIManager.bottleIconManager.GetBottleSprite(product, true);
        data.title = potion.Name.ToString();
        data.department = potion.Category;
        data.priceRange = potion.GetLocalizedPriceRange();
        data.price = Potion.GetPrice(product);
        data.container = manager.GetComponentData<Bottle>(product).Quality;
        data.priceSegment = potion.PriceRange;
        data.description = recipe.LocalizedNameWithIcons;
        data.grade = potion.Grade;
        data.potency = potion.Potency;
        // Appeal is the base value from the attributes and potency, plus the global content
        // modifier and the global modifier, rounded and capped at 100. For example, 82.4 + 10 +
        // 12.3 = 104.7 rounds to 105 and is capped to 100.
        data.appeal = PotionAttribute.CalculateAppeal(GameManager.UIManager.ledgerPanel.productsPanel.GetAppealAttributes(manager, product), potion.Potency, true);
        data.appeal += Stats.GetGlobalContentModifier(StatType.Appeal, potion.BaseRecipeId, potion.Category);
        data.appeal += Stats.GetGlobalModifier(GlobalModifierType.Appeal, potion.BaseRecipeId, potion.Category, potion.PriceRange);
        data.appeal = Mathf.RoundToInt(data.appeal);
        data.appeal = Mathf.Min(data.appeal, 100f);
        data.toxicity = potion.Toxicity;
        data.attributes = GetPotionAttributes(manager, product);
        data.timeCreated = potion.TimeCreated;

        //ingredients
        Entity ingredient = Inventory.Database.GetUnit(potion.RecipeId).entity;
        // The recipe's inventory entity holds the ingredients as a buffer. They are copied into a
        // managed list so that the data does not depend on the ECS buffer.
        DynamicBuffer<InventoryUnit> ingredients = manager.GetBuffer<InventoryUnit>(ingredient);
        List<InventoryUnit> listIngredients = new List<InventoryUnit>();

        foreach (InventoryUnit ingredientUnit in ingredients)
        {
            listIngredients.Add(ingredientUnit);
        }

        data.ingredients = listIngredients;
        
        // Units sold over the last day, units over 365 days, and credits over 365 days; each call
        // reads the ledger again.
        data.salesToday = ProductSales(potion, 1);
        data.salesTotal = ProductSales(potion, 365);
        data.salesRevenue= ProductSales(potion, 365, true);

        float timeFirstStocked = potion.TimeFirstStocked;
        // A TimeFirstStocked of zero or less counts as never stocked and gives 0 market days;
        // otherwise the elapsed game time is converted to a day count.
        if (timeFirstStocked > 0f)
        {
            WorldTime worldTime = GameTime.GetWorldTime(World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().CurrentTime - timeFirstStocked);
            data.salesMarket = Mathf.RoundToInt(worldTime.Day);
        }
        else
        {
            data.salesMarket = 0;
        }

        NativeArray<Entity> cookerArray = _cookerQuery.ToEntityArray(Allocator.Temp);
        int unitsInProduction = 0;
        CycleProductionOrder cycleProductionOrder = World.DefaultGameObjectInjectionWorld.GetExistingSystem<CycleProductionOrder>();
        cycleProductionOrder.GetProductionData();
        
        // Machines are counted, not orders: the break stops at the first matching enabled order,
        // so two orders for this potion on one cooker count once.
        foreach (Entity entity in cookerArray)
        {
            DynamicBuffer<ProductionOrder> productionOrders = manager.GetBuffer<ProductionOrder>(entity);
            foreach (ProductionOrder order in productionOrders)
            {
                if(order.Product == product && order.Enabled)
                {
                    unitsInProduction++;
                    break;
                }
            }
        }
        
        data.unitsInProduction = unitsInProduction;
        
        // Stock is looked up as crates of this potion id.
        InventoryUnit inventoryUnit = InventoryUnit.MakeItem(potion.Id, 1, InventoryItemType.Potion);
        inventoryUnit.IsCrate = true;
        data.unitsInStock = Inventory.GetNumUnitsInStock(inventoryUnit);

        return data;
    }

    /// <summary>
    /// Reads the given number of ledger days and returns the amount, or with credits true the total
    /// credits, of the first sales summary whose id matches the potion. Returns 0 when no summary
    /// matches.
    /// </summary>
    public int ProductSales(Potion potion, int days, bool credits = false)
    {
        LedgerReader reader = new LedgerReader();
        reader.ReadDays(days);

        var sales = reader.GetDetails(Ledger.TransactionType.Sales);
        foreach (Ledger.TransactionSummary sale in sales)
        {
            if (sale.DatabaseId == potion.id)
            {
                if (credits)
                {
                    return sale.TotalCredits;
                }

                return sale.Amount;
            }
        }

        return 0;
    }

    void GetPotionsCurrent()
    {
        _potionsCurrent.Clear();
        
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        NativeArray<Entity> cookerArray = _cookerQuery.ToEntityArray(Allocator.TempJob);
        // A set, so that a potion produced on several machines appears only once. 128 is the
        // initial capacity.
        NativeHashSet<Entity> inProduction = new NativeHashSet<Entity>(128, Allocator.TempJob);
        
        foreach (Entity entity in cookerArray)
        {
            if(!manager.HasComponent<Equipment.Disabled>(entity))
            {
                DynamicBuffer<ProductionOrder> productionOrders = manager.GetBuffer<ProductionOrder>(entity);
                foreach (ProductionOrder order in productionOrders)
                {
                    if (order.Enabled)
                    {
                        inProduction.Add(order.Product);
                    }
                }
            }
        }
        
        cookerArray.Dispose();
        
        // A NativeHashSet has no defined order; UpdateElements sorts the list afterwards.
        foreach (Entity product in inProduction)
        {
            Potion potionComp = manager.GetComponentData<Potion>(product);
            
            if (_filterCategory == PotionCategory.None || potionComp.Category == _filterCategory)
            {
                Sprite icon = GameManager.UIManager.bottleIconManager.GetBottleSprite(product);
                
                string priceRange = potionComp.GetLocalizedPriceRange();
                string description = potionComp.GetLocalizedCategoryWithPotion();
                List<LedgerProductAttributes> potionAttributes = GetPotionAttributes(manager, product);
                float price = Potion.GetPrice(product);
                float bottle = manager.GetComponentData<Bottle>(product).Quality;
                // Same appeal formula as GetDataForProduct, except for the extra true argument to
                // CalculateAppeal, with rounding and the cap of 100 in one step.
                float appeal = PotionAttribute.CalculateAppeal(GetAppealAttributes(manager, product), potionComp.Potency, true, true);
                appeal += Stats.GetGlobalContentModifier(StatType.Appeal, potionComp.BaseRecipeId, potionComp.Category);
                appeal += Stats.GetGlobalModifier(GlobalModifierType.Appeal, potionComp.BaseRecipeId, potionComp.Category, potionComp.PriceRange);
                appeal = Mathf.Min(Mathf.RoundToInt(appeal), 100f);
                
                _potionsCurrent.Add(new LedgerProductsData(potionComp.Id, icon, potionComp.Name.ToString(),
                    potionComp.Category, priceRange, price, bottle, potionComp.PriceRange, description, 
                    potionComp.Grade, potionComp.Potency, appeal, potionComp.Toxicity, potionAttributes, null));
            }
        }
        inProduction.Dispose();
    }

    /// <summary>
    /// Lists the potion's own attributes first, then the modifiers that ProductModifiers derives
    /// from the potion, bottle and those attributes, each with a localized name, weight and end
    /// time.
    /// </summary>
    public List<LedgerProductAttributes> GetPotionAttributes(EntityManager manager, Entity potion)
    {
        List<LedgerProductAttributes> attributes = new List<LedgerProductAttributes>();
        
        DynamicBuffer<PotionAttribute> buffer = manager.GetBuffer<PotionAttribute>(potion);
        foreach (PotionAttribute attribute in buffer)
        {
            attributes.Add(new LedgerProductAttributes(attribute.Tag.ToString(), attribute.GetLocalizedName(), attribute.Weight, attribute.EndTime));
        }
        
        Potion potionComp = manager.GetComponentData<Potion>(potion);
        Bottle bottleComp = manager.GetComponentData<Bottle>(potion);

        
        NativeList<PotionAttribute> modifiers = ProductModifiers.GetPotionModifiers(potionComp, bottleComp, buffer.AsNativeArray());
        foreach (PotionAttribute attribute in modifiers)
        {
            attributes.Add(new LedgerProductAttributes(attribute.Tag.ToString(), attribute.GetLocalizedName(), attribute.Weight, attribute.EndTime));
        }
        
        // The NativeList from GetPotionModifiers is disposed once its entries are copied.
        modifiers.Dispose();
        
        return attributes;
    }

    /// <summary>
    /// Draws on the same sources as GetPotionAttributes but keeps PotionAttribute values for the
    /// appeal calculation; the potion's own attributes are reduced to tag and weight.
    /// </summary>
    public List<PotionAttribute> GetAppealAttributes(EntityManager manager, Entity potion)
    {
        List<PotionAttribute> attributes = new List<PotionAttribute>();
        
        DynamicBuffer<PotionAttribute> buffer = manager.GetBuffer<PotionAttribute>(potion);
        foreach (PotionAttribute attribute in buffer)
        {
            attributes.Add(new PotionAttribute(attribute.Tag, attribute.Weight));
        }
        
        Potion potionComp = manager.GetComponentData<Potion>(potion);
        Bottle bottleComp = manager.GetComponentData<Bottle>(potion);
        
        NativeList<PotionAttribute> modifiers = ProductModifiers.GetPotionModifiers(potionComp, bottleComp, buffer.AsNativeArray());
        foreach (PotionAttribute attribute in modifiers)
        {
            attributes.Add(attribute);
        }
        
        modifiers.Dispose();
        
        return attributes;
    }

    public void ShowPopup(LedgerProductsData data)
    {
    }

    public void HidePopup()
    {
        
    }
    
    /// <summary>
    /// Toggles fire when switched on and when switched off; only switching on changes the page and
    /// refreshes. The toggle's target graphic is hidden while it is selected and shown otherwise.
    /// </summary>
    void OnPageChange(bool isOn, int value)
    {
        if (isOn)
        {
            AudioManager.PlayAudio("ui_ledger_common_button", gameObject);
            ElementManager.ChangePage(value);
            GetPotions();
        }
        
        Toggles[value].targetGraphic.gameObject.SetActive(!isOn);
    }

    void OnFilterChanged(PotionCategory filter)
    {
        // Refilters both lists, then scrolls back to the top, since a normalized position of 1 is
        // the top.
        _filterCategory = filter;
        GetPotions();
        scrollRect.verticalNormalizedPosition = 1f;
    }

    void OnSortingChanged(SortOptions sort)
    {
        // Re-sorts and refills the rows from the current lists without querying the entities
        // again.
        UpdateElements();
    }

    public List<LedgerProductsData> GetAllPotions(bool filtered = true)
    {
        // The first call runs the full Initialize. Later calls rebuild only the all-potions lists
        // and leave the rows untouched.
        if (!Initialized)
            Initialize();
        else
            GetPotionsAll();

        if (filtered)
            return _potionsAll;
        return _potionsAllUnfiltered;
    }

    public LedgerProductsData GetPotion(Guid id)
    {
        // An empty unfiltered list is treated as not yet initialized. Returns null when no potion
        // has the id.
        if (_potionsAllUnfiltered == null || _potionsAllUnfiltered.Count == 0)
            Initialize();
        else
        {
            GetPotionsAll();
            GetPotionsCurrent();
        }

        for (int i = 0; i < _potionsAllUnfiltered.Count; i++)
        {
            if (_potionsAllUnfiltered[i].id == id)
                return _potionsAllUnfiltered[i];
        }

        return null;
    }
    
    // get storage target item
    InventoryUnit GetStorageTargetItem(LedgerProductionInfo ledgerProductionInfo)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        // An order without a product entity is an ingredient order: the machine's process bit is
        // set on its item, so the target refers to the processed ingredient. Otherwise the target
        // is a crate of the product's SKU.
        if (ledgerProductionInfo.data.order.Product == Entity.Null)
        {
            InventoryUnit itemIngredient = ledgerProductionInfo.data.order.Item;
            
            Equipment.Machine machine = manager.GetComponentData<Equipment.Machine>(ledgerProductionInfo.entity);
            itemIngredient.Processes.SetBits((int)machine.Process, true);
            
            return itemIngredient;
        }
        else
        {
            // product
            InventorySKU sku = manager.GetComponentData<InventorySKU>(ledgerProductionInfo.data.order.Product);
            InventoryUnit itemProduct = InventoryUnit.MakeItem(sku.Id, 1,InventoryItemType.None);
            itemProduct.IsCrate = true;
            return itemProduct;
        }
    }

    void OnStorageTargetButton(LedgerProductionInfo productionInfo)
    {
        _currentProductionInfo = productionInfo;
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        InventoryUnit itemSelected = GetStorageTargetItem(productionInfo);
        // The current target is read before the dialog opens so that its number field can be
        // prefilled.
        int targetNumber = StorageTarget.GetTarget(itemSelected);

        // disable buttons
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);
        // The game is paused and the UI made modal before the dialog appears.
        // OnStorageTargetUpdated undoes both whether or not the result is valid.
        GameManager.UIManager.SetModalDialogMode(true);

        // show 
        StorageTargetDialog dialog = Addressables.InstantiateAsync("UI/StorageTargetDialog").WaitForCompletion().GetComponent<StorageTargetDialog>();
        // The dialog is loaded synchronously through WaitForCompletion, so it is ready to
        // configure on the next line.
        dialog.SetSelectedItems(null, itemSelected);
        dialog.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
        dialog.OnComplete = OnStorageTargetUpdated;
        dialog.number.text = targetNumber.ToString();
    }

    void OnStorageTargetUpdated(StorageTargetDialog dialog, bool isValid, StorageTargetDialog.Result result)
    {
        // release 
        Addressables.ReleaseInstance(dialog.gameObject);

        // enable buttons
        GameManager.UIManager.SetModalDialogMode(false);

        // Resumes the game after modal mode ends. Targets are applied and the lists refreshed only
        // for a valid result.
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();

        if (isValid)
        {
            // update card
            StorageTarget.SetTargets(result);
            GetPotions();
        }
    }
}
