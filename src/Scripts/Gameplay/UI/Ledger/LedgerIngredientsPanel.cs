/*
 * Builds a two-page ledger. Page 0 lists ingredients merged from warehouse stock and from the
 * recipes of live player potions. Page 1 lists owned seed artifacts with how many cultivators hold
 * them. Every public entry point first runs Initialize lazily. Each row rebuild recomputes both
 * lists and then redraws pooled rows. A multi-selection set is shared by row clicks, the
 * storage-target dialog and the delete dialog, and it is cleared when the ledger hides. Both
 * dialogs pause game time and enter modal mode, and their completion callbacks release the dialog
 * and resume.
 */
using System;
using System.Collections.Generic;
using BovineLabs.Event.Systems;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Time = UnityEngine.Time;

public class LedgerIngredientsPanel : MonoBehaviour, ILedgerPanel
{
    /// <summary>
    /// Rows currently taken from ObjectPool; all of them go back to the pool at each rebuild, so
    /// the index of a row matches the index of its entry in the list it was built from.
    /// </summary>
    private List<LedgerIngredientsListElement> _listElements = new List<LedgerIngredientsListElement>();
    /// <summary>
    /// Page 0 data. GetIngredients clears and refills this same list instance with new entry
    /// objects, so a row's data object goes stale until the next rebuild.
    /// </summary>
    private List<LedgerIngredientData> _ingredients = new List<LedgerIngredientData>();
    private List<LedgerIngredientData> _artifacts = new List<LedgerIngredientData>();
    /// <summary>
    /// Selection keyed by InventoryUnit equality. It outlives rebuilds so rows can show their
    /// selected state again, and only OnLedgerHide clears it.
    /// </summary>
    private HashSet<InventoryUnit> _selectedIngredients = new HashSet<InventoryUnit>();
    /// <summary>
    /// Live player potions that have an inventory SKU; potions tagged Potion.Removed are left out.
    /// It is built once in Initialize and read by GetIngredients.
    /// </summary>
    private EntityQuery _potionQuery;
    /// <summary>
    /// Time.time of the last refresh made by GetIngredientData; ForceIngredientDataUpdate sets it
    /// to 0.
    /// </summary>
    private float _lastIngredientUpdate;
    
    public TextMeshProUGUI totalText;
    
    public GameObject elementPrefab;
    public ScrollRect scrollRect;
    
    /// <summary>
    /// Toggle i selects page i through OnPageChange.
    /// </summary>
    public List<UnityEngine.UI.Toggle> Toggles = new List<UnityEngine.UI.Toggle>();

    public List<ResearchItemAsset> unlockedIngredients = new List<ResearchItemAsset>();

    public AssetReference ingredientPopupPrefab;

    public bool Initialized { get; private set; }

    public bool IsVisible => gameObject.activeSelf;

    public LedgerElementManager ElementManager { get; private set; }
    public int PageCount { get; private set; }

    public List<LedgerIngredientData> IngredientData => _ingredients;

    /// <summary>
    /// The first call does the one-time setup. Every call then makes this panel's manager current,
    /// sets the tutorial bark states for the page, rebuilds the rows and sets the header label.
    /// </summary>
    public void Initialize()
    {
        if (!Initialized)
        {
            Debug.Log("Initialize ledger ingredients");
            // Set before the rest of the setup because InitializeManager can call straight back
            // into UpdateElements, which would otherwise run Initialize again and recurse.
            Initialized = true;
            
            for (int i = 0; i < Toggles.Count; i++)
            {
                // Copy of the loop variable, so each listener keeps its own page index; capturing
                // i would give every toggle the final value Toggles.Count.
                var index = i;
                Toggles[i].onValueChanged.AddListener(delegate(bool value) { OnPageChange(value, index); });
            }

            var em = World.DefaultGameObjectInjectionWorld.EntityManager;
            // Must exist before InitializeManager, because ElementManager.Initialize rebuilds rows
            // at once when the ledger is visible, and that rebuild reads this query in
            // GetIngredients.
            _potionQuery = em.CreateEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[] {ComponentType.ReadOnly<InventorySKU>(), ComponentType.ReadOnly<Potion>(), ComponentType.ReadOnly<PlayerProduct>()},
                    None = new ComponentType[]{ComponentType.ReadOnly<Potion.Removed>()},
                }    
            });
            
            InitializeManager();
        
            // Subscribed inside the one-time block, so OnHide gets a single handler however often
            // Initialize runs.
            GameManager.UIManager.ledgerPanel.OnHide += OnLedgerHide;
        }
        
        // Runs on every call so the ledger panel sends navigation to this panel's manager.
        ChangeManager();

        // Same page-to-state mapping as in OnPageChange; later pages set nothing here.
        if (ElementManager.CurrentPage == 0)
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_04B.2", 3);
            GameManager.Tutorial.SetBarkGraphicState("TB_04B.3", 0);   
        }
        else if (ElementManager.CurrentPage == 1)
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_04B.2", 2);
            GameManager.Tutorial.SetBarkGraphicState("TB_04B.3", 2);
        }
        GameManager.Tutorial.EnableNextButton("TB_04B.2");
        
        UpdateElements();

        UpdateTotalText();
    }

    public void InitializeManager()
    {
        // Two pages, matching the ingredients and artifacts branches in UpdateElements.
        PageCount = 2;
        ElementManager = GetComponent<LedgerElementManager>();
        ElementManager.Initialize(PageCount);
    }

    public void ChangeManager()
    {
        GameManager.UIManager.ledgerPanel.CurrentManager = ElementManager;
    }

    /// <summary>
    /// Called from the ledger panel's OnHide event.
    /// </summary>
    private void OnLedgerHide()
    {
        _selectedIngredients.Clear();
    }

    public void UpdateRoutine()
    {
        UpdateElements();
    }

    /// <summary>
    /// With 0, the next GetIngredientData call refreshes as soon as Time.time is past 5; at
    /// Time.time 3 it would still use the cached list.
    /// </summary>
    public void ForceIngredientDataUpdate()
    {
        _lastIngredientUpdate = 0;
    }

    /// <summary>
    /// Refreshes both lists whatever page is shown.
    /// </summary>
    public void UpdateIngredientData()
    {
        if (!Initialized)
        {
            Initialize();
        }

        GetIngredients();
        GetArtifacts();
    }

    public void UpdateElements(bool recreate = true)
    {
        if (!Initialized)
        {
            Initialize();
        }
        
        // Page 0 draws ingredients with storage and status columns; any other page draws
        // artifacts.
        if(ElementManager.CurrentPage == 0)
           UpdateElements(_ingredients, true, recreate);
        else 
            UpdateElements(_artifacts, false, recreate);
    }

    private void UpdateElements(List<LedgerIngredientData> ingredients, bool ingredient, bool recreate)
    {
        // The argument is _ingredients or _artifacts itself, so the refill here is seen through
        // the parameter.
        UpdateIngredientData();

        // Alternates per row for striped backgrounds: row 0 true, row 1 false, row 2 true.
        bool bg = true;

        foreach (LedgerIngredientsListElement element in _listElements)
        {
            ObjectPool.FreeObject(element.gameObject);
        }
        
        // Cleared so that _listElements[i] is the row for ingredients[i], which
        // OnStorageTargetButton relies on.
        _listElements.Clear();

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Read once per rebuild and passed to each row's storage-target check.
        var data = World.DefaultGameObjectInjectionWorld.GetExistingSystem<CycleProductionOrder>().GetProductionData();
        GameManager.UIManager.ledgerPanel.productionPanel.UpdateProductionData();

        for (int i = 0; i < ingredients.Count; i++)
        {
            LedgerIngredientData data_ = ingredients[i];
            LedgerIngredientsListElement element = ObjectPool.GetObject(elementPrefab, ElementManager.contentLayout).GetComponent<LedgerIngredientsListElement>();
            _listElements.Add(element);
            element.Initialize(this, data_, bg, ElementManager.CurrentPage == 0);
            
            if (ingredient)
            {
                // Storage-target controls and selection are shown only for rows with stock.
                if (data_.amount > 0)
                {
                    element.ToggleStorageTarget(true);
                    InventoryUnit unit = data_.ingredient.ToInventoryUnit();
                    int target = StorageTarget.GetTarget(data_.ingredient.ToInventoryUnit());
                        // A pooled row keeps the listeners from its earlier use. Without this, one
                        // click would also run the handlers of rows it showed before.
                        element.storageTargetButton.button.onClick.RemoveAllListeners();
                        // Per-iteration copy, so the lambda receives this row's position in
                        // _listElements.
                        var index = i;
                        element.storageTargetButton.button.onClick.AddListener(() => OnStorageTargetButton(index, unit));
                        // A target of 0 or less shows the Infinity sprite; a target of 12 shows
                        // "12".
                        element.storageTargetButton.storageTargetNumber.text =
                            target > 0 ? target.ToString() : "<sprite name=\"Infinity\">";
                        
                        element.SetStorageTargetReached(CycleProductionOrder.IsStorageTargetReached(unit, data));
                    
                    // Applied explicitly because a pooled row can carry the selected state of the
                    // row it showed before.
                    element.SetSelected(_selectedIngredients.Contains(unit));
                }
                else
                {
                    element.ToggleStorageTarget(false);
                }

                // Not produced gives NotProduced; produced with amount 5 gives InStock; produced
                // with amount 0 gives OutOfStock.
                if (!data_.isProduced)
                {
                    element.SetStatus(LedgerIngredientsListElement.ProductionStatus.NotProduced);
                }
                else
                {
                    element.SetStatus(data_.amount > 0 ? LedgerIngredientsListElement.ProductionStatus.InStock : LedgerIngredientsListElement.ProductionStatus.OutOfStock);
                }
            }
            else
            {
                // Artifact rows have no storage target and no status.
                element.ToggleStorageTarget(false);
                element.SetStatus(LedgerIngredientsListElement.ProductionStatus.None);
            }

            bg = !bg;
        }
    }

    /// <summary>
    /// In UGUI terms 0 is the bottom and 1 is the top, so direction 1 from the bottom jumps to the
    /// top.
    /// </summary>
    public void MoveDirection(int direction)
    {
        AudioManager.PlayAudio("ui_page_turn");
        scrollRect.verticalNormalizedPosition += direction;
    }

    /// <summary>
    /// Builds the ingredient list in four passes: unprocessed stock, recipe usage, processed stock
    /// and processed usage. Entries are merged by Ingredient equality, then production status is
    /// set and the list is sorted by name.
    /// </summary>
    private void GetIngredients()
    {
        _ingredients.Clear();
       
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        List<InventoryUnit> units = new List<InventoryUnit>();
        List<InventoryUnit> products = new List<InventoryUnit>();
        
        EntityQuery query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().warehouseInventoriesQuery;
        // Temp allocation, disposed once the loop ends.
        NativeArray<Entity> inventories = query.ToEntityArray(Allocator.Temp);
        foreach (Entity invEntity in inventories)
        {
            DynamicBuffer<InventoryUnit> inv = entityManager.GetBuffer<InventoryUnit>(invEntity);
            foreach (InventoryUnit ii in inv)
            {
                // Only ingredient stacks with a positive count are kept; processed stacks
                // (Processes.Value > 0) also go into products.
                if (ii.StackCount > 0 && ii.Type == InventoryUnitType.Ingredient)
                {
                    units.Add(ii);
                    if (ii.Processes.Value > 0)
                    {
                        products.Add(ii);
                    }
                }
            }
        }
        inventories.Dispose();
        
        List<LedgerIngredientUsed> used = new List<LedgerIngredientUsed>();
        List<LedgerIngredientUsed> usedProducts = new List<LedgerIngredientUsed>();
        // For each potion, the recipe's entity is looked up by RecipeId, and that entity's
        // inventory buffer gives the ingredients it uses.
        NativeArray<Potion> potions = _potionQuery.ToComponentDataArray<Potion>(Allocator.Temp);
        foreach (Potion potion in potions)
        {
            Entity potionEntity = Inventory.Database.GetUnit(potion.RecipeId).entity;
            foreach (InventoryUnit ii in entityManager.GetBuffer<InventoryUnit>(potionEntity))
            {
                if (ii.Type == InventoryUnitType.Ingredient)
                {
                    used.Add(new LedgerIngredientUsed(ii, potion));
                    if (ii.Processes.Value > 0)
                    {
                        usedProducts.Add(new LedgerIngredientUsed(ii, potion));
                    }
                }   
            }
        }
        potions.Dispose();
        
        // Pass 1 keys every stack by its plain item id. A processed stack still creates or finds
        // the base entry, but it adds nothing to it. With 5 raw and 3 processed units of one item,
        // the base entry gets 5 here and pass 3 adds a separate entry with 3.
        for (int i = 0; i < units.Count; i++)
        {
            LedgerIngredientData ingredientData = new LedgerIngredientData();
            var item = Database.GetItem<Database.Ingredient>(units[i].ItemId);
            ingredientData.ingredient = new Ingredient(item.Id);
            ingredientData.ingredientName = item.LocalizedName;
            ingredientData.ingredientGroup = Database.GetItem<Database.IngredientGroup>(item.GroupId).LocalizedName;
            if (units[i].Processes.Value == 0u)
            {
                ingredientData.amount += units[i].StackCount;
            }

            // Stacks spread over several warehouses are summed: 4 and 6 give one entry with 10.
            int index = IngredientsListContains(ingredientData);
            if (index >= 0)
            {
                _ingredients[index].amount += ingredientData.amount;
            }
            else
            {
                _ingredients.Add(ingredientData);
            }
        }

        // Pass 2 adds no amounts. It only records potion names, and only for unprocessed units. On
        // a merge the names are appended as they are.
        for (int i = 0; i < used.Count; i++)
        {
            LedgerIngredientData ingredientData = new LedgerIngredientData();
            var item = Database.GetItem<Database.Ingredient>(used[i].unit.ItemId);
            ingredientData.ingredient = new Ingredient(item.Id);
            ingredientData.ingredientName = item.LocalizedName;
            ingredientData.ingredientGroup = Database.GetItem<Database.IngredientGroup>(item.GroupId).LocalizedName;
            if (used[i].unit.Processes.Value == 0u && !ingredientData.potions.Contains(used[i].potion.Name.ToString()))
            {
                ingredientData.potions.Add(used[i].potion.Name.ToString());
            }

            int index = IngredientsListContains(ingredientData);
            if (index >= 0)
            {
                _ingredients[index].amount += ingredientData.amount;
                _ingredients[index].potions.AddRange(ingredientData.potions);
            }
            else
            {
                _ingredients.Add(ingredientData);
            }
        }

        // Pass 3 keys entries by item id together with Processes and names them with the full
        // description, so each processing variant gets its own row.
        for (int i = 0; i < products.Count; i++)
        {
            LedgerIngredientData ingredientData = new LedgerIngredientData();
            var item = Database.GetItem<Database.Ingredient>(products[i].ItemId);
            ingredientData.ingredient = new Ingredient(item.Id);
            ingredientData.ingredient.Processes = products[i].Processes;
            ingredientData.ingredientName = products[i].GetDescription(true);
            ingredientData.ingredientGroup = Database.GetItem<Database.IngredientGroup>(item.GroupId).LocalizedName;
            ingredientData.amount += products[i].StackCount;

            int index = IngredientsListContains(ingredientData);
            if (index >= 0)
            {
                _ingredients[index].amount += ingredientData.amount;
            }
            else
            {
                _ingredients.Add(ingredientData);
            }
        }

        // Pass 4 records potion names for processed recipe ingredients.
        for (int i = 0; i < usedProducts.Count; i++)
        {
            LedgerIngredientData ingredientData = new LedgerIngredientData();
            var item = Database.GetItem<Database.Ingredient>(usedProducts[i].unit.ItemId);
            ingredientData.ingredient = new Ingredient(item.Id);
            ingredientData.ingredient.Processes = usedProducts[i].unit.Processes;
            ingredientData.ingredientName = usedProducts[i].unit.GetDescription(true);
            ingredientData.ingredientGroup = Database.GetItem<Database.IngredientGroup>(item.GroupId).LocalizedName;

            if (!ingredientData.potions.Contains(usedProducts[i].potion.Name.ToString()))
            {
                ingredientData.potions.Add(usedProducts[i].potion.Name.ToString());
            }
            
            // Also makes sure the unprocessed base ingredient has an entry (amount 0), so it is
            // listed even when nothing of it is in stock.
            if (ingredientData.ingredient.Processes.Value > 0)
            {
                Ingredient ig = new Ingredient(ingredientData.ingredient.Id, default(BitField32));
                LedgerIngredientData data = new LedgerIngredientData() {ingredient = ig};
                if(IngredientsListContains(data) == -1)
                {
                    data.ingredientName = ig.GetDescription();
                    data.ingredientGroup = ingredientData.ingredientGroup;
                    _ingredients.Add(data);
                }
            }

            int index = IngredientsListContains(ingredientData);
            if (index >= 0)
            {
                _ingredients[index].amount += ingredientData.amount;
                _ingredients[index].potions.AddRange(ingredientData.potions);
            }
            else
            {
                _ingredients.Add(ingredientData);
            }
        }
        
        // Production data is refreshed before the status queries below.
        GameManager.UIManager.ledgerPanel.productionPanel.UpdateProductionData();

        var cultivatorQuery = entityManager.CreateEntityQuery(ComponentType.ReadOnly<Cultivator>());
        var cultivators = cultivatorQuery.ToEntityArray(Allocator.TempJob);
        
        // A processed entry counts as produced only if its base ingredient is produced and the
        // entry's own status query also succeeds. If the base query fails, the entry is marked
        // false without the second query.
        foreach (var ing in _ingredients)
        {
            if (ing.ingredient.Processes.Value > 0)
            {
                Ingredient ingredient = new Ingredient(ing.ingredient.Id, default(BitField32));
                bool success = GameManager.UIManager.ledgerPanel.productionPanel.GetIngredientProductionStatus(ingredient, cultivators);
                if (!success)
                {
                    ing.isProduced = false;
                    continue;
                }
            }
            
            ing.isProduced = GameManager.UIManager.ledgerPanel.productionPanel.GetIngredientProductionStatus(ing.ingredient, cultivators);
        }

        cultivators.Dispose();
        cultivatorQuery.Dispose();
        
        // Sorted by display name with string.CompareTo.
        _ingredients.Sort(SortIngredients);
    }

    /// <summary>
    /// Linear search using Ingredient.Equals; returns the first matching index, or -1.
    /// </summary>
    private int IngredientsListContains(LedgerIngredientData data)
    {
        for (int i = 0; i < _ingredients.Count; i++)
        {
            if (_ingredients[i].ingredient.Equals(data.ingredient))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Counts cultivators whose artifact maps to an ingredient, then adds one row for each owned
    /// seed artifact with a positive count. With 3 seeds owned and 2 cultivators growing its
    /// ingredient, the row has seeds 3 and planted 2.
    /// </summary>
    private void GetArtifacts()
    {
        _artifacts.Clear();
        List<Guid> usedSeeds = new List<Guid>();
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var cultivatorQuery = entityManager.CreateEntityQuery(ComponentType.ReadOnly<Cultivator>());
        var cultivators = cultivatorQuery.ToEntityArray(Allocator.TempJob);
        foreach (var cultivator in cultivators)
        {
            var component = entityManager.GetComponentData<Cultivator>(cultivator);
            // Guid.Empty means the cultivator holds no artifact, and a second Guid.Empty means the
            // seed maps to no ingredient; both are skipped.
            if(component.ArtifactId != Guid.Empty)
            {
                Guid ingredient = Database.GetIngredientForSeed(component.ArtifactId);
                if (ingredient != Guid.Empty)
                {
                    usedSeeds.Add(ingredient);
                }
            }
        }
        cultivators.Dispose();
        cultivatorQuery.Dispose();
        
        foreach (var seedArtifact in Artifacts.GetOwnedSeedArtifacts())
        {
            if (seedArtifact.Value > 0)
            {
                Entity seedEntity = EntityPrefabManager.GetPrefab(seedArtifact.Key);
                SeedArtifact seed = entityManager.GetComponentData<SeedArtifact>(seedEntity);
                var itemData = Database.GetItem<Database.Ingredient>(seed.ResultIngredient);
                LedgerIngredientData ledgerIngredientData = new LedgerIngredientData();
                ledgerIngredientData.ingredient = new Ingredient(itemData.Id);
                ledgerIngredientData.ingredientName = itemData.LocalizedName;
                var ingredientGroup = Database.GetItem<Database.IngredientGroup>(itemData.GroupId);
                ledgerIngredientData.ingredientGroup = ingredientGroup.LocalizedName;
                ledgerIngredientData.seeds = seedArtifact.Value;
                // planted is compared by result ingredient, so seeds that yield the same
                // ingredient share one count.
                for (int i = 0; i < usedSeeds.Count; i++)
                {
                    if (usedSeeds[i] == itemData.Id)
                        ledgerIngredientData.planted++;
                }

                _artifacts.Add(ledgerIngredientData);
            }
        }   
        
        _artifacts.Sort(SortIngredients);
    }
    
    private bool UsedContains(List<LedgerIngredientUsed> list, Potion potion)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].potion.id == potion.id)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Comparison used by both lists' Sort calls.
    /// </summary>
    private int SortIngredients(LedgerIngredientData a, LedgerIngredientData b)
    {
        return a.ingredientName.CompareTo(b.ingredientName);
    }

    /// <summary>
    /// Ties the popup to the row's data. Once pinned, the popup refreshes itself by ingredient
    /// through UpdateCallback.
    /// </summary>
    public void ShowPopup(LedgerIngredientsListElement element)
    {
        GameObject popup = GameManager.UIManager.ledgerPanel.popupManager.ShowPopup(ingredientPopupPrefab, (RectTransform)element.transform, null);
        // ShowPopup can return null; the hover is then skipped.
        if (popup != null)
        {
            popup.GetComponent<LedgerIngredientsHover>().Initialize(element.data, ElementManager.CurrentPage == 0);
            popup.GetComponent<PinnablePopup>().UpdateCallback = p => UpdatePopup(p, element.data.ingredient);
        }
    }
    
    public void HidePopup()
    {
        GameManager.UIManager.ledgerPanel.popupManager.HidePopup();
    }

    /// <summary>
    /// Recomputes the ingredient list and re-initializes the hover with the entry that equals the
    /// given ingredient. Nothing changes if no entry matches.
    /// </summary>
    public void UpdatePopup(PinnablePopup popup, Ingredient ingredient)
    {
        // Throttled to run no more than once every 5 seconds after the ledger panel's
        // LastUpdateTime.
        if (Time.time < GameManager.UIManager.ledgerPanel.LastUpdateTime + 5f)
        {
            return;
        }
        
        GetIngredients();

        foreach (var data in _ingredients)
        {
            if (data.ingredient.Equals(ingredient))
            {
                popup.GetComponent<LedgerIngredientsHover>().Initialize(data, false);
                break;
            }
        }
    }
    
    /// <summary>
    /// A toggle fires both when it turns off and when it turns on. Only the one turning on changes
    /// the page and scrolls to the top (1).
    /// </summary>
    private void OnPageChange(bool isOn, int value)
    {
        if (isOn)
        {
            AudioManager.PlayAudio("ui_ledger_common_button", gameObject);
            ElementManager.ChangePage(value);
            scrollRect.verticalNormalizedPosition = 1f;
        }
        
        // Runs for both events: the active toggle hides its graphic, and the one just turned off
        // shows it again.
        Toggles[value].targetGraphic.gameObject.SetActive(!isOn);

        if (ElementManager.CurrentPage == 0)
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_04B.2", 3);
            GameManager.Tutorial.SetBarkGraphicState("TB_04B.3", 0);   
        }
        else if (ElementManager.CurrentPage == 1)
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_04B.2", 2);
            GameManager.Tutorial.SetBarkGraphicState("TB_04B.3", 2);
        }
        
        UpdateTotalText();
    }

    /// <summary>
    /// Page 0 shows the total label; page 1 shows "Planted / Total". Other pages leave the text as
    /// it is.
    /// </summary>
    private void UpdateTotalText()
    {
        if (ElementManager.CurrentPage == 0)
        {
            totalText.SetText(Localize.GetText("Ledger/Ingredients/Total"));
        }
        else if (ElementManager.CurrentPage == 1)
        {
            totalText.SetText(Localize.GetText("Ledger/Ingredients/Planted") + " / " + Localize.GetText("Ledger/Ingredients/Total"));
        }
    }

    /// <summary>
    /// Toggles the row's unit in the selection; the unit is built from the row's ingredient, so
    /// variants with different processes are tracked apart.
    /// </summary>
    public void OnElementClick(LedgerIngredientsListElement element)
    {
        InventoryUnit item = element.data.ingredient.ToInventoryUnit();
        if (_selectedIngredients.Contains(item))
        {
            element.SetSelected(false);
            _selectedIngredients.Remove(item);
        }
        else
        {
            element.SetSelected(true);
            _selectedIngredients.Add(item);
        }
    }

    /// <summary>
    /// Opens the storage-target dialog. It is prefilled with the unit's current target and receives
    /// the selection together with the clicked unit.
    /// </summary>
    private void OnStorageTargetButton(int index, InventoryUnit item)
    {
        int target = StorageTarget.GetTarget(item);
        
        // With an existing selection the clicked row joins it; with none, only the clicked unit is
        // passed, and the selection stays empty.
        if (_selectedIngredients.Count > 0)
        {
            _selectedIngredients.Add(item);
            _listElements[index].SetSelected(true);
        }

        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true, 0);
        GameManager.UIManager.SetModalDialogMode(true);
        
        // WaitForCompletion blocks until the dialog is instantiated, so it can be set up on the
        // same frame.
        var operation = Addressables.InstantiateAsync("UI/StorageTargetDialog");
        operation.WaitForCompletion();
        var dialogComponent = operation.Result.GetComponent<StorageTargetDialog>();
        dialogComponent.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
        dialogComponent.OnComplete = (dialog, isValid, result) => OnStorageTargetUpdated(dialog, item, isValid, result);
        dialogComponent.number.text = target.ToString();
        dialogComponent.SetSelectedItems(_selectedIngredients, item);
    }
    
    /// <summary>
    /// Tears the dialog down before applying anything, so a cancel also releases it and leaves
    /// modal mode.
    /// </summary>
    private void OnStorageTargetUpdated(StorageTargetDialog dialog, InventoryUnit item, bool isValid, StorageTargetDialog.Result result)
    {
        
            Addressables.ReleaseInstance(dialog.gameObject);
            GameManager.UIManager.SetModalDialogMode(false);
            // Time resumes only while UIManager does not block time control.
            if(!GameManager.UIManager.BlockTimeControl)
                World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume(0);
        
        
        // On confirm the targets are applied and the rows rebuilt so the numbers and reached flags
        // update.
        if (isValid)
        {
            StorageTarget.SetTargets(result);
            UpdateElements();
        }
    }

    /// <summary>
    /// Opens the delete dialog for the clicked row, or for the whole selection when one exists.
    /// </summary>
    public void OnElementDeleteButton(LedgerIngredientsListElement element)
    {
        InventoryUnit item = element.data.ingredient.ToInventoryUnit();
        if (_selectedIngredients.Count > 0)
        {
            _selectedIngredients.Add(item);
            element.SetSelected(true);
        }

        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true, 0);
        GameManager.UIManager.SetModalDialogMode(true);
        
        // Upper bound is the largest amount among the clicked row and the selection. Clicked 4
        // with selected amounts 9 and 2 gives 9. GetIngredientData may refresh the list while this
        // runs.
        int maximumAmount = element.data.amount;
        foreach (var selectedIngredient in _selectedIngredients)
        {
            var data = GetIngredientData(selectedIngredient);
            if (data != null && maximumAmount < data.amount)
            {
                maximumAmount = data.amount;
            }
        }
        
        var operation = Addressables.InstantiateAsync("UI/DeleteGoodsDialog");
        operation.WaitForCompletion();
        var dialog = operation.Result.GetComponent<StorageTargetDialog>();
        dialog.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
        dialog.OnComplete = OnDeleteDialogFinished;
        dialog.SetSelectedItems(_selectedIngredients, item);
        dialog.number.text = element.data.amount.ToString();

        // The count includes the clicked unit, since it joined the selection above.
        if (_selectedIngredients.Count > 1)
        {
            dialog.infoText.SetText(Localize.GetText("UI/DeleteGoods/SelectedIngredients", _selectedIngredients.Count));
        }
        else
        {
            dialog.infoText.SetText(item.GetDescription(false));
        }

        // The amount entered must be between 1 and the largest stock found above.
        dialog.minimumValue = 1;
        dialog.maximumValue = maximumAmount;
        dialog.allowTwoDigits = true;
    }

    /// <summary>
    /// Releases the dialog, leaves modal mode and resumes time. Only a confirmed result deletes the
    /// chosen amount from the warehouse, after which the rows are rebuilt.
    /// </summary>
    private void OnDeleteDialogFinished(StorageTargetDialog dialog, bool isValid, StorageTargetDialog.Result result)
    {
        Addressables.ReleaseInstance(dialog.gameObject);
        GameManager.UIManager.SetModalDialogMode(false);
       World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume(0);

       if (isValid)
        {
            Inventory.DeleteItemsFromWarehouse(result.Items, result.Target);
            UpdateElements();
        }
    }
    
    /// <summary>
    /// Returns the entry whose item id and Processes.Value both match the unit, or null if none
    /// does.
    /// </summary>
    public LedgerIngredientData GetIngredientData(InventoryUnit unit)
    {
        if (!Initialized)
        {
            Initialize();
        }
        
        // Refreshes no more than once every 5 seconds: after a refresh at 10s, a call at 14s uses
        // the cached list and a call at 15.1s refreshes.
        if (Time.time > _lastIngredientUpdate + 5f) //5 seconds is an arbitrary number
        {
            GetIngredients();
            _lastIngredientUpdate = Time.time;
        }
        
        for (int i = 0; i < _ingredients.Count; i++)
        {
            if (unit.ItemId == _ingredients[i].ingredient.Id && unit.Processes.Value == _ingredients[i].ingredient.Processes.Value)
            {
                return _ingredients[i];
            }
        }

        return null;
    }
}
