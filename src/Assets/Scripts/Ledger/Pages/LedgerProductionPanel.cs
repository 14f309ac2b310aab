/*
 * Runs the ledger's production page, which lists the production orders queued on every entity with
 * ProductionStatus and lets the player add, reorder, repeat, retarget and delete them.
 * UpdateProductionData copies each machine's ProductionOrder buffer into a per-machine potion list
 * or ingredient list. UpdateElements then destroys the shown rows and GenerateElements rebuilds
 * them under "in production" and "queued" dividers. Each button handler changes the ECS buffers
 * through ProductionOrder, SchematicLink or StorageTarget and then calls GetProduction to rebuild
 * everything. Initialize must run first because it creates the entity queries that
 * UpdateProductionData reads. Adding an order goes through the picker, then a schematic panel,
 * then OnNewSchematicReady.
 */
using System;
using System.Collections.Generic;
using static Equipment;
using BovineLabs.Event.Systems;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using UnityEngine.Serialization;
using TMPro;
using Unity.Burst;
using UnityEngine.Events;
using UnityEngine.Playables;

/// <summary>
/// Holds the normal sprite and the pressed/highlighted SpriteState for the divider's add button, so
/// the potion and ingredient pages can show different buttons.
/// </summary>
[Serializable]
public class LedgerProductsSpriteButton
{
    public Sprite normalSprite;
    public SpriteState spritesState;

}

public class LedgerProductionPanel : MonoBehaviour, ILedgerPanel
{
    public GameObject dividerPrefab;
    public GameObject productionPrefab;
    public GameObject productionIngredientPrefab;
    public GameObject potionPickerPrefab;
    public GameObject schematicPanelPrefab;

    /// <summary>
    /// Picker opened by the divider's add button; it reports back through OnPotionSelected or
    /// OnIngredientSelected.
    /// </summary>
    private CabinetPotionPicker _potionPicker;
    /// <summary>
    /// Schematic panel that is open at the moment, or null. The close callbacks clear it, and page
    /// changes and OnDisable hide it.
    /// </summary>
    private ProductionSchematicPanel _schematicPanel;

    public List<LedgerProductionData> listElements = new();
    /// <summary>
    /// One entry per machine whose first order has a Product, holding all of that machine's orders
    /// in display order.
    /// </summary>
    private List<LedgerProductionMachine> _productData = new();
    /// <summary>
    /// One entry per machine whose first order has no Product. Each stored order's Item carries the
    /// machine's process bit.
    /// </summary>
    private List<LedgerProductionMachine> _ingredientData = new();

    public List<Toggle> Toggles = new();

    public ScrollRect scrollRect;
    public Transform contentLayout;
    public Scrollbar scrollbarRight;
    public Button buttonUp;
    public Button buttonDown;
    private bool _updatingScrollbars = false;

    public LedgerProductsSpriteButton newPotionSprites;
    public LedgerProductsSpriteButton newIngredientSprites;

    private int _selectedIndex;
    /// <summary>
    /// Set together with _selectedIndex when a storage target dialog opens.
    /// </summary>
    private Entity _selectedMachine;

    public bool Initialized { get; private set; }
    public bool IsVisible => gameObject.activeSelf;
    public LedgerElementManager ElementManager { get; private set; }
    public int PageCount { get; private set; }
    private EntityQuery _productionQuery;
    private EntityQuery _cultivatorQuery;
    /// <summary>
    /// Schematic most recently created or opened from this page. OnNewSchematicReady destroys it
    /// after an ingredient order is accepted.
    /// </summary>
    private Entity _schematicEntity;

    public void Initialize()
    {
        Debug.Log("Initialize ledger: Factions");
        // Listeners and queries are set up only once. Every call still refreshes the rows and
        // makes this page's element manager current.
        if (!Initialized)
        {
            for (var i = 0; i < Toggles.Count; i++)
            {
                // The loop variable is copied because a lambda capturing i directly would see its
                // final value, Toggles.Count, for every toggle.
                var index = i;
                Toggles[i].onValueChanged.AddListener((value) => OnPageChange(value, index));
            }

            var em = World.DefaultGameObjectInjectionWorld.EntityManager;
            _productionQuery = em.CreateEntityQuery(ComponentType.ReadOnly<ProductionStatus>());
            _cultivatorQuery = em.CreateEntityQuery(ComponentType.ReadOnly<Cultivator>());

            InitializeManager();
            Initialized = true;
        }

        GetProduction();
        ChangeManager();

        GameManager.Tutorial.SetBarkGraphicState("TB_03B.8", 1, -1, -1);
    }

    void OnDestroy()
    {
        // The queries belong to the default world's EntityManager, so they are disposed only if
        // they were created and that world still exists.
        if (!Initialized || World.DefaultGameObjectInjectionWorld == null || !World.DefaultGameObjectInjectionWorld.IsCreated)
            return;

        _productionQuery.Dispose();
        _cultivatorQuery.Dispose();
    }

    public void InitializeManager()
    {
        // Three pages are registered, but UpdateElements only tells page 0 (potions) apart from
        // every other page, which shows ingredients.
        PageCount = 3;
        ElementManager = GetComponent<LedgerElementManager>();
        ElementManager.Initialize(PageCount);
    }


    public void ChangeManager()
    {
        GameManager.UIManager.ledgerPanel.CurrentManager = ElementManager;
    }

    public void UpdateRoutine()
    {
        GetProduction();
    }

    public void UpdateElements(bool recreate = true)
    {
        // The popup manager's OverrideParentHide flag stays true only while the rows are destroyed
        // and recreated, and is cleared afterwards.
        GameManager.UIManager.ledgerPanel.popupManager.OverrideParentHide = true;

        // Destroy removes objects at the end of the frame, so the old rows are still children
        // while the new ones are placed. GenerateElements sets sibling indices from 0, which puts
        // the new rows ahead of them.
        foreach (Transform child in contentLayout)
        {
            Destroy(child.gameObject);
        }

        if (ElementManager.CurrentPage == 0)
        {
            GenerateElements(_productData, productionPrefab);
        }
        else
        {
            GenerateElements(_ingredientData, productionIngredientPrefab);
        }
        GameManager.UIManager.ledgerPanel.popupManager.OverrideParentHide = false;
    }


    /// <summary>
    /// The normalized position runs from 0 at the bottom to 1 at the top, so a direction of +1 or
    /// -1 jumps a whole scroll range in one step.
    /// </summary>
    public void MoveDirection(int direction)
    {
        AudioManager.PlayAudio("ui_page_turn", gameObject);
        scrollRect.verticalNormalizedPosition += direction;
    }




    /// <summary>
    /// Creates one row per order of every machine and sorts each row into one of three groups by
    /// comparing its buffer position with the machine's ActiveOrderIndex and NextOrderIndex. The
    /// groups are then laid out as: "in production" divider, active rows, "queued" divider, next
    /// rows, queued rows. For example, 1 active, 1 next and 2 queued orders end up at sibling
    /// indices 0 through 5 in that order. Both dividers are created even when no orders exist.
    /// </summary>
    private void GenerateElements(List<LedgerProductionMachine> list, GameObject elementPrefab)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        GameObject newData = null;

        var activeOrders = new List<GameObject>();
        var nextOrders = new List<GameObject>();
        var queuedOrders = new List<GameObject>();

        for (var i = 0; i < list.Count; i++)
        {
            // A machine entry with a null entity produces no rows, only a warning.
            if (list[i].entity != Entity.Null) {
                ProductionStatus machine = em.GetComponentData<ProductionStatus>(list[i].entity);
                for (var j = 0; j < list[i].data.Count; j++)
                {
                    newData = Instantiate(elementPrefab, contentLayout);
                    SetupElement(newData, list[i], j, list[i].data.Count);
                    // originalIndex is compared rather than j, because UpdateProductionData may
                    // have swapped the active order to the front of the list.
                    if (machine.ActiveOrderIndex == list[i].data[j].originalIndex)
                    {
                        activeOrders.Add(newData);
                    } else if (machine.NextOrderIndex == list[i].data[j].originalIndex)
                    {
                        nextOrders.Add(newData);
                    } else
                    {
                        queuedOrders.Add(newData);
                    }
                }
            } else
            {
                Debug.LogWarning("List " + i + " entity is null, data count is " + list[i].data.Count);
            }
        }

        var siblingIndex = 0;

        newData = Instantiate(dividerPrefab, contentLayout);
        newData.GetComponentInChildren<TextMeshProUGUI>().text = Localize.GetText("OrderStatus/InProduction");

        // The first divider carries the add-order button. It also gets a tutorial highlight and
        // the sprites of the current page.
        var button = newData.GetComponentInChildren<Button>(true);
        if (button != null)
        {
            var rect = button.GetComponent<RectTransform>();
            if (rect != null)
            {
                GameManager.Tutorial.Graphics.AddGraphicRect("TB_03B.8", "selectionbutton", rect, true);
            }
            button.onClick.AddListener(() => ShowSelectionPanel());

            if (ElementManager.CurrentPage == 0)
            {
                button.GetComponent<Image>().sprite = newPotionSprites.normalSprite;
                button.spriteState = newPotionSprites.spritesState;
            }
            else if (ElementManager.CurrentPage == 1)
            {
                button.GetComponent<Image>().sprite = newIngredientSprites.normalSprite;
                button.spriteState = newIngredientSprites.spritesState;
            }
            button.gameObject.SetActive(true);
        }

        newData.transform.SetSiblingIndex(siblingIndex);
        for (var i = 0; i < activeOrders.Count; i++)
        {
            siblingIndex++;
            activeOrders[i].transform.SetSiblingIndex(siblingIndex);
        }

        siblingIndex++;
        newData = Instantiate(dividerPrefab, contentLayout);
        newData.transform.SetSiblingIndex(siblingIndex);
        newData.GetComponentInChildren<TextMeshProUGUI>().text = Localize.GetText("OrderStatus/Queued");

        // The "queued" divider is made from the same prefab, so its blocker is disabled and any
        // button under it is left in its prefab state.
        var blocker = newData.GetComponentInChildren<LedgerConstructionButtonBlocker>();
        if (blocker != null)
        {
            blocker.Disable();
        }

        for (var i = 0; i < nextOrders.Count; i++)
        {
            siblingIndex++;
            nextOrders[i].transform.SetSiblingIndex(siblingIndex);
        }

        for (var i = 0; i < queuedOrders.Count; i++)
        {
            siblingIndex++;
            queuedOrders[i].transform.SetSiblingIndex(siblingIndex);
        }
    }


    /// <summary>
    /// Fills one row for order index of machine. index is the position in the machine's display
    /// list; the buffer position comes from data[index].originalIndex. count is the length of that
    /// list and is used to disable the move buttons at either end.
    /// </summary>
    private void SetupElement(GameObject elementGameobject, LedgerProductionMachine machine, int index, int count)
    {
        // Storage target checks for both ingredient and potion rows compare against this
        // production data from CycleProductionOrder.
        var productionData = World.DefaultGameObjectInjectionWorld.GetExistingSystem<CycleProductionOrder>().GetProductionData();

        var element = elementGameobject.GetComponent<ProductionListElement>();

        // Not a Potion
        if (machine.data[index].order.Product == Entity.Null)
        {
            element.Initialize(null, machine.data[index].order.Item, machine.entity);

            IngredientProcessResult process = IngredientProcessResult.None;
            var em = World.DefaultGameObjectInjectionWorld.EntityManager;
            // A machine without a Machine component is checked with IngredientProcessResult.None
            // as its process.
            if (em.HasComponent<Machine>(machine.entity)) {
                process = em.GetComponentData<Machine>(machine.entity).Process;
            }
            element.SetStorageTargetReached(CycleProductionOrder.IsStorageTargetReached(machine.data[index].order.Item, process, productionData));

            var linkBuffer = em.GetBuffer<SchematicLink>(machine.entity);
            // The schematic button stays visible in view mode only when some schematic is linked
            // to this order's serial number. Otherwise it is hidden.
            if (SchematicLink.IsLinked(linkBuffer, machine.data[index].order.SerialNumber)) {
                element.SetSchematicButtonMode(false);
            } else {
                element.schematicButton.gameObject.SetActive(false);
            }
        }
        // Potion
        else
        {
            element.Initialize(null, machine.data[index].order.Product, machine.entity);
            element.SetStorageTargetReached(CycleProductionOrder.IsStorageTargetReached(machine.data[index].order.Product, productionData));

            element.SetSchematicButtonMode(true);
            // The lambda captures machine and index, so the click opens the schematic of the order
            // that sat at that list slot when the row was built.
            element.schematicButton.onClick.AddListener(() => ModifyPotionSchematic(machine.data[index], machine.entity));
        }

        element.repeatButton.SetState(machine.data[index].order.IsRepeating);
        // The toggle writes to the buffer position originalIndex, not to the display index.
        element.repeatButton.GetComponent<ToggleSpriteStateButton>().onValueChanged.AddListener((isOn) => OnToggleRepeat(element, machine.data[index].originalIndex, isOn, machine.entity));
        element.repeatButton.GetComponent<Tooltip>().SetText(Localize.GetText(machine.data[index].order.IsRepeating ? "Production/RepeatOn" : "Production/RepeatOff"));

        var storageTargetItem = GetStorageTargetItem(machine.data[index].order, machine.entity);
        int storageTarget = StorageTarget.GetTarget(storageTargetItem);
        element.storageTargetButton.button.onClick.RemoveAllListeners();
        element.storageTargetButton.button.onClick.AddListener(() => OnStorageTargetButton(machine.data[index].originalIndex, machine.entity));
        // A target of 0 or less is shown as an infinity sprite. Any positive target is shown as
        // its number.
        element.storageTargetButton.storageTargetNumber.text = (storageTarget > 0) ? storageTarget.ToString() : "<sprite name=\"Infinity\">";

        element.deleteButton.onClick.RemoveAllListeners();
        element.deleteButton.onClick.AddListener(() => OnDeleteOrder(machine.data[index].originalIndex, machine.entity));

        element.indexTopButton.onClick.RemoveAllListeners();
        element.indexTopButton.onClick.AddListener(() => OnMoveToTop(machine, index));
        element.indexUpButton.onClick.RemoveAllListeners();
        // Up and down pass -1 and +1 to ProductionOrder.MoveOrder. Top and bottom pass
        // int.MinValue and int.MaxValue.
        element.indexUpButton.onClick.AddListener(() => OnMoveIndex(machine, index, -1));
        element.indexDownButton.onClick.RemoveAllListeners();
        element.indexDownButton.onClick.AddListener(() => OnMoveIndex(machine, index, 1));
        element.indexBottomButton.onClick.RemoveAllListeners();
        element.indexBottomButton.onClick.AddListener(() => OnMoveToBottom(machine, index));

        // In a list of 3 orders, index 0 disables top and up and index 2 disables down and bottom.
        // In a list of 1 order, all four are disabled.
        element.indexTopButton.interactable = (index == 0) ? false : true;
        element.indexUpButton.interactable = (index == 0) ? false : true;
        element.indexDownButton.interactable = (index == count - 1) ? false : true;
        element.indexBottomButton.interactable = (index == count - 1) ? false : true;

        element.contentButton.enabled = false;
    }


    /// <summary>
    /// Opens the picker for the current page: ingredients on page 1, potions on every other page.
    /// Potion orders need at least one Cooker entity in the world. If there is none, a notice
    /// naming the cooker is shown and no picker opens.
    /// </summary>
    private void ShowSelectionPanel()
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        var selectionTitle = Localize.GetText("CabinetPanel/ChoosePotion");
        bool hideSearchInput = false;

        if (ElementManager.CurrentPage == 1) {
            selectionTitle = Localize.GetText("UI/AddIngredient");
            hideSearchInput = true;
        }
        else {
            // The query is created only to test for a cooker and is disposed right after its
            // IsEmpty result is read.
            var query = em.CreateEntityQuery(ComponentType.ReadOnly<Cooker>());
            bool isEmpty = query.IsEmpty;
            query.Dispose();
            if (isEmpty) {
                string message = Localize.GetText("UI/RequiredEquipment").Replace("{Equipment}", Localize.GetText("Equipment_Cooker/Name"));
                GameManager.UIManager.ShowConfirmDialog(Localize.GetText("Notification/Process/Production"), message, Localize.GetText("UI/Ok"), null, null, false);
                return;
            }
        }

        _potionPicker = Instantiate(potionPickerPrefab).GetComponent<CabinetPotionPicker>();
        _potionPicker.transform.SetParent(GameManager.UIManager.popupCanvas, false);
        _potionPicker.LedgerProductionMode = true;
        _potionPicker.OnPotionSelected = OnPotionSelected;
        _potionPicker.OnIngredientSelected = OnIngredientSelected;
        _potionPicker.title.text = selectionTitle;

        var transform = (RectTransform)base.transform;

        // Esc handling on the ledger is turned off while the picker is open. SelectionPanelHidden
        // turns it back on.
        GameManager.UIManager.ledgerPanel.ToggleEsc(false);
        _potionPicker.Show(transform.anchoredPosition, false, hideSearchInput, true);
    }


    public void SelectionPanelHidden() {
        GameManager.UIManager.ledgerPanel.ToggleEsc(true);
    }

    private void OnIngredientSelected(InventoryUnit unit)
    {
        ShowIngredientSchematic(unit);
    }

    private void OnPotionSelected(Guid potionId)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        // The picked potion id is resolved to its entity, and its Potion component gives the
        // RecipeId used to look up the recipe's entity.
        var entity = Inventory.Database.GetUnit(potionId).entity;
        var potion = em.GetComponentData<Potion>(entity);
        var recipeEntity = InventoryDatabase.GetDatabase()[potion.RecipeId].entity;
        ShowPotionSchematic(entity, potion, recipeEntity);
    }

    /// <summary>
    /// Opens the existing schematic for this potion on this machine (Item1 of the GetSchematic
    /// result) in the panel's modify mode. Closing it only refreshes the page.
    /// </summary>
    private void ModifyPotionSchematic(LedgerProductionData data, Entity machineEntity)
    {
        _schematicPanel = Instantiate(schematicPanelPrefab).GetComponent<ProductionSchematicPanel>();
        _schematicPanel.transform.SetParent(GameManager.UIManager.popupCanvas, false);

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var potion = em.GetComponentData<Potion>(data.order.Product);
        var recipe = em.GetComponentData<Recipe>(Inventory.Database.GetUnit(potion.RecipeId).entity);

        _schematicEntity = ProductionSchematic.GetSchematic(data.order.Product, machineEntity).Item1;
        _schematicPanel.Show(machineEntity, _schematicEntity, true, OnModifySchematicReady);
    }

    private void OnModifySchematicReady(bool accept, Entity schematicEntity)
    {
        _schematicPanel = null;
        GetProduction();
    }

    /// <summary>
    /// Creates a new ingredient schematic entity from the picked unit. It is kept in
    /// _schematicEntity so OnNewSchematicReady can destroy it once the order exists.
    /// </summary>
    private void ShowIngredientSchematic(InventoryUnit unit)
    {
        _schematicPanel = Instantiate(schematicPanelPrefab).GetComponent<ProductionSchematicPanel>();
        _schematicPanel.transform.SetParent(GameManager.UIManager.popupCanvas, false);
        _schematicEntity = ProductionSchematic.CreateIngredientSchematic(unit).Item1;
        _schematicPanel.Show(Entity.Null, _schematicEntity, false, OnNewSchematicReady);
    }

    /// <summary>
    /// Opens a panel with no machine and no schematic and only Product set, so the schematic is
    /// built inside the panel and returned in the callback.
    /// </summary>
    private void ShowPotionSchematic(Entity product, Potion potion, Entity recipeEntity)
    {
        _schematicPanel = Instantiate(schematicPanelPrefab).GetComponent<ProductionSchematicPanel>();
        _schematicPanel.transform.SetParent(GameManager.UIManager.popupCanvas, false);
        _schematicPanel.Product = product;
        _schematicPanel.Show(Entity.Null, Entity.Null, false, OnNewSchematicReady, true);
    }

    /// <summary>
    /// Callback for new schematics. A cancel only refreshes the rows and calls Show(false) on the
    /// ledger panel. An accept appends a manually added, non-repeating order to the schematic's
    /// Cooker, if it has one. The page is refreshed on both paths.
    /// </summary>
    private void OnNewSchematicReady(bool accept, Entity schematicEntity)
    {
        _schematicPanel = null;
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        // if production schematic is cancelled
        if (!accept)
        {
            GetProduction();
            GameManager.UIManager.ledgerPanel.Show(false);
            return;
        }

        var gameState = GameManager.Instance.GetGameState();

        // if production schematic is created
        var prodSchem = em.GetComponentData<ProductionSchematic>(schematicEntity);
        if (prodSchem.Cooker != Entity.Null)
        {
            var prodOrders = em.GetBuffer<ProductionOrder>(prodSchem.Cooker);

            // SerialNumber is post-incremented: with a stored value of 7, the new order gets 7 and
            // the state keeps 8. SetGameState below writes that value back so the next order gets
            // a new number.
            prodOrders.Add(new ProductionOrder()
            {
                Enabled = true,
                Product = prodSchem.Product,
                SerialNumber = gameState.SerialNumber++,
                Schematic = schematicEntity,
                IsRepeating = false,
                ManuallyAdded = true
            });
        }

        GameManager.Instance.SetGameState(gameState);

        // Only on the ingredient page is the schematic entity created in ShowIngredientSchematic
        // destroyed after the order is added.
        if (ElementManager.CurrentPage == 1 && _schematicEntity != Entity.Null) {
            em.DestroyEntity(_schematicEntity);
        }

        GetProduction();
        GameManager.UIManager.ledgerPanel.Show(false);
    }

    /// <summary>
    /// ProductionOrder is a buffer element value, so it is copied out, changed and written back at
    /// the same index. The tooltip is then refreshed from the stored value.
    /// </summary>
    private void OnToggleRepeat(ProductionListElement element, int index, bool isOn, Entity machineEntity)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var orders = em.GetBuffer<ProductionOrder>(machineEntity);
        var order = orders[index];
        order.IsRepeating = isOn;
        orders[index] = order;

        element.repeatButton.GetComponent<Tooltip>().SetText(Localize.GetText(orders[index].IsRepeating ? "Production/RepeatOn" : "Production/RepeatOff"));
    }

    /// <summary>
    /// Builds the item whose storage target applies to an order. For an ingredient, the order's
    /// Item gets the bit for the machine's Process added. For a potion, it is a one-unit crate of
    /// the potion's SKU id.
    /// </summary>
    private InventoryUnit GetStorageTargetItem(ProductionOrder order, Entity machineEntity)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        // Not a Potion
        if (order.Product == Entity.Null) {
            InventoryUnit storageTargetItem = order.Item;
            Machine machine = em.GetComponentData<Machine>(machineEntity);
            storageTargetItem.Processes.SetBits((int)machine.Process, true);
            return storageTargetItem;
        } 

        // Potion
        InventoryUnit unit = InventoryUnit.MakeItem(em.GetComponentData<InventorySKU>(order.Product).Id, 1, InventoryItemType.None);
        unit.IsCrate = true;
        return unit;
    }

    /// <summary>
    /// Stores the selected order, pauses game time and turns on modal mode before loading the
    /// dialog synchronously with WaitForCompletion. OnStorageTargetUpdated undoes the pause and
    /// modal mode.
    /// </summary>
    private void OnStorageTargetButton(int index, Entity machineEntity)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var orders = em.GetBuffer<ProductionOrder>(machineEntity);
        var order = orders[index];

        var storageTargetItem = GetStorageTargetItem(order, machineEntity);
        int storageTarget = StorageTarget.GetTarget(storageTargetItem);
        _selectedIndex = index;
        _selectedMachine = machineEntity;
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);
        GameManager.UIManager.SetModalDialogMode(true);
        var dialog = Addressables.InstantiateAsync("UI/StorageTargetDialog").WaitForCompletion().GetComponent<StorageTargetDialog>();
        dialog.SetSelectedItems(null, storageTargetItem);
        dialog.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
        dialog.OnComplete = OnStorageTargetUpdated;
        // The current target is prefilled as a number, including 0, unlike the row, which shows 0
        // as infinity.
        dialog.number.text = storageTarget.ToString();
    }

    private void OnStorageTargetUpdated(StorageTargetDialog dialog, bool isValid, StorageTargetDialog.Result result)
    {
        Addressables.ReleaseInstance(dialog.gameObject);
        GameManager.UIManager.SetModalDialogMode(false);
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();

        // The dialog is released and the game resumed before validity is checked, so a cancelled
        // dialog still leaves time running.
        if (!isValid) {
            return;
        }
        StorageTarget.SetTargets(result);
        GetProduction();
    }

    /// <summary>
    /// Deletes the order at buffer position originalIndex and detaches every schematic entry that
    /// depends on it. Deletions go into a temporary EntityCommandBuffer that is played back at the
    /// end.
    /// </summary>
    private void OnDeleteOrder(int originalIndex, Entity machineEntity)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var cmdBuffer = new EntityCommandBuffer(Allocator.Temp);
        var orders = em.GetBuffer<ProductionOrder>(machineEntity);

        ProductionOrder order = orders[originalIndex];

        if (order.Product != Entity.Null) {
            // For a potion order, each schematic entry assigned to a machine has its ingredient
            // order deleted on that machine through the command buffer, and the entry's Machine is
            // then set to null.
            if (order.Schematic != Entity.Null) {
                var schematicAllIngredients = em.GetBuffer<ProductionSchematic.ProcessingEntry>(order.Schematic);
                for (int i = 0; i < schematicAllIngredients.Length; i++) {
                    ProductionSchematic.ProcessingEntry schematicIngredient = schematicAllIngredients[i];
                    if (schematicIngredient.Machine != Entity.Null) {
                        ProductionOrder.DeleteSchematicOrder(schematicIngredient.Machine, order.Schematic, schematicIngredient.Ingredient, cmdBuffer);
                        // Extra code to avoid InvalidOperationException: Shared components can only be removed when no jobs accessing any shared component are running
                        schematicAllIngredients = em.GetBuffer<ProductionSchematic.ProcessingEntry>(order.Schematic);
                        // Setting Machine to null marks the entry as no longer produced by any
                        // machine.
                        schematicIngredient.Machine = Entity.Null;
                        schematicAllIngredients[i] = schematicIngredient;
                        orders = em.GetBuffer<ProductionOrder>(machineEntity);
                    }
                }
            }
            // BatchDeleteOrder receives the re-fetched orders buffer, because the loop above may
            // have fetched it again.
            ProductionOrder.BatchDeleteOrder(cmdBuffer, machineEntity, orders, originalIndex);
        } else {
            // Unlink the schematics that reference this order
            DynamicBuffer<SchematicLink> linkBuffer = em.GetBuffer<SchematicLink>(machineEntity);
            // For an ingredient order, every schematic linked to its serial number must lose the
            // entry that this machine was producing.
            NativeList<Entity> linkedSchematics = SchematicLink.GetLinkedSchematics(linkBuffer, order.SerialNumber, Allocator.Temp);
            if (linkedSchematics.Length > 0) {
                // Schematic entries store the ingredient with the machine's process bit (only when
                // the machine is a processor), so the same bit is added here before comparing.
                InventoryUnit ingredientItem = orders[originalIndex].Item;

                if (em.HasComponent<Machine>(machineEntity)) {
                    Machine machine = em.GetComponentData<Machine>(machineEntity);
                    IngredientProcessResult machineProcess = IngredientProcessResult.None;
                    if (machine.IsProcessor) {
                        machineProcess = machine.Process;
                    }
                    ingredientItem.Processes.SetBits((int)machineProcess, true);
                }

                foreach (var schematicEntity in linkedSchematics) {
                    var schematicAllIngredients = em.GetBuffer<ProductionSchematic.ProcessingEntry>(schematicEntity);
                    for (int i = 0; i < schematicAllIngredients.Length; i++) {
                        ProductionSchematic.ProcessingEntry schematicIngredient = schematicAllIngredients[i];
                        // Only the first matching entry in each schematic is detached, because of
                        // the break.
                        if (schematicIngredient.Ingredient.Equals(ingredientItem) && schematicIngredient.Machine == machineEntity) {
                            schematicIngredient.Machine = Entity.Null;
                            schematicAllIngredients[i] = schematicIngredient;
                            break;
                        }
                    }
                }
                // The links are removed after all schematics are updated, so no schematic keeps
                // pointing at the deleted serial number.
                SchematicLink.RemoveAllLinks(linkBuffer, order.SerialNumber);
            }

            ProductionOrder.BatchDeleteOrder(cmdBuffer, machineEntity, orders, originalIndex);
            linkedSchematics.Dispose();
        }

        // Playback applies every queued deletion at once. The page is then rebuilt from the
        // changed buffers.
        cmdBuffer.Playback(em);
        cmdBuffer.Dispose();

        GetProduction();
    }


    /// <summary>
    /// Display indices are turned into buffer positions through originalIndex, because the display
    /// list may have been reordered by the active-order swap.
    /// </summary>
    private void OnMoveIndex(LedgerProductionMachine machine, int listIndex, int direction)
    {
        int arrayIndex = machine.data[listIndex].originalIndex;
        ProductionOrder.MoveOrder(machine.entity, arrayIndex, direction);
        GetProduction();
    }

    private void OnMoveToTop(LedgerProductionMachine machine, int listIndex)
    {
        int arrayIndex = machine.data[listIndex].originalIndex;
        ProductionOrder.MoveOrder(machine.entity, arrayIndex, int.MinValue);
        GetProduction();
    }

    private void OnMoveToBottom(LedgerProductionMachine machine, int listIndex)
    {
        int arrayIndex = machine.data[listIndex].originalIndex;
        ProductionOrder.MoveOrder(machine.entity, arrayIndex, int.MaxValue);
        GetProduction();
    }

    /// <summary>
    /// Shared refresh used by every handler: re-reads the buffers, then rebuilds the rows.
    /// </summary>
    public void GetProduction()
    {
        UpdateProductionData();
        UpdateElements(true);
    }

    /// <summary>
    /// Rebuilds both lists from scratch. A machine goes to the potion or ingredient list depending
    /// on whether its first order has a Product. A machine with no orders goes to neither. Each
    /// order is then added to the last entry of the list matching its own kind, which assumes all
    /// of a machine's orders are of the same kind as the first.
    /// </summary>
    public void UpdateProductionData()
    {
        if (!Initialized)
        {
            Initialize();
        }

        _productData.Clear();
        _ingredientData.Clear();

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        NativeArray<Entity> cablinets = _productionQuery.ToEntityArray(Allocator.Temp);
        foreach(var cablinet in cablinets) {
            ProductionStatus machine = em.GetComponentData<ProductionStatus>(cablinet);
            DynamicBuffer<ProductionOrder> orders = em.GetBuffer<ProductionOrder>(cablinet);

            var addToIngredient = false;
            if (orders.Length > 0)
            {
                if (orders[0].Product == Entity.Null)
                {
                    _ingredientData.Add(new LedgerProductionMachine(cablinet));
                    addToIngredient = true;
                } else
                {
                    _productData.Add(new LedgerProductionMachine(cablinet));
                }
            }

            for (var i = 0; i < orders.Length; i++)
            {
                if (orders[i].Product == Entity.Null) {
                    ProductionOrder order = orders[i];
                    InventoryUnit unit = order.Item;
                    // Ingredient orders are stored with the machine's process bit set (None unless
                    // IsProcessor), so ingredient items match the processed form used by
                    // schematics and storage targets.
                    if (em.HasComponent<Machine>(cablinet))
                    {
                        Machine machineComponent = em.GetComponentData<Machine>(cablinet);
                        IngredientProcessResult machineProcess = IngredientProcessResult.None;
                        if (machineComponent.IsProcessor)
                        {
                            machineProcess = machineComponent.Process;
                        }
                        unit.Processes.SetBits((int)machineProcess, true);
                        order.Item = unit;
                    }
                    _ingredientData[_ingredientData.Count-1].data.Add(new LedgerProductionData(order, i));
                }
                else
                {
                    _productData[_productData.Count-1].data.Add(new LedgerProductionData(orders[i], i));

                }
            }

            // The active order is swapped to the front of the display list. With ActiveOrderIndex
            // 2 and orders [A, B, C], the list becomes [C, B, A]. Index 0 is already in front, and
            // an index out of range is ignored.
            if (machine.ActiveOrderIndex > 0 && machine.ActiveOrderIndex < orders.Length)
            {
                var list = addToIngredient ? _ingredientData[_ingredientData.Count-1].data : _productData[_productData.Count-1].data;
                LedgerProductionData activeOrder = list[0];
                list[0] = list[machine.ActiveOrderIndex];
                list[machine.ActiveOrderIndex] = activeOrder;
            }

        }
        cablinets.Dispose();
    }

    public void ShowPopup(LedgerProductsData data)
    {
    }

    public void HidePopup()
    {
    }

    /// <summary>
    /// value is the toggle's page number. Turning a toggle on plays a sound, switches the page and
    /// rebuilds. Turning one off closes any open schematic panel.
    /// </summary>
    private void OnPageChange(bool isOn, int value)
    {
        if (isOn)
        {
            AudioManager.PlayAudio("ui_ledger_common_button", gameObject);
            ElementManager.ChangePage(value);
            GetProduction();
        }
        else
        {
            if (_schematicPanel != null)
            {
                _schematicPanel.Hide();
                _schematicPanel = null;
            }
        }
    }


    private void OnDisable()
    {
        if (_schematicPanel != null)
        {
            _schematicPanel.Hide();
            _schematicPanel = null;
        }
    }

    /// <summary>
    /// For an ingredient with no processes, returns true if any given cultivator's
    /// MultiPhaseEquipment item makes that ingredient. For a processed ingredient, returns true if
    /// any cached ingredient order has the same id and the same process mask. The cached lists must
    /// already be filled by UpdateProductionData. With no matching cultivator or order the result
    /// is false.
    /// </summary>
    public bool GetIngredientProductionStatus(Ingredient ingredient, NativeArray<Entity> cultivators)
    {
        if (ingredient.Processes.Value == 0) {
            var em = World.DefaultGameObjectInjectionWorld.EntityManager;

            // Check if Cultivator is producing the basic Ingredient
            foreach (var cultivator in cultivators) {
                var multi = em.GetComponentData<MultiPhaseEquipment>(cultivator);
                if (InventoryUnit.MakeIngredient(multi.ItemId).ItemId == ingredient.Id) {
                    return true;
                }
            }
        } else {
            for (var i = 0; i < _ingredientData.Count; i++)
            {
                for (var j = 0; j < _ingredientData[i].data.Count; j++)
                {
                    if (_ingredientData[i].data[j].order.Item.ItemId == ingredient.id &&
                        _ingredientData[i].data[j].order.Item.Processes.Value == ingredient.Processes.Value)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Makes sure the cached lists are current: the first call initializes, which refreshes through
    /// GetProduction, and later calls re-read the buffers. The method then returns the first order
    /// whose potion id matches, or null.
    /// </summary>
    public LedgerProductionInfo GetProductOrder(LedgerProductsData product)
    {
        if (!Initialized) Initialize();
        else UpdateProductionData();


        for (var i = 0; i < _productData.Count; i++)
        {
            for (var j = 0; j < _productData[i].data.Count; j++)
            {
                if (World.DefaultGameObjectInjectionWorld.EntityManager.GetComponentData<Potion>(_productData[i].data[j].order.Product).id == product.id)
                {
                    return new LedgerProductionInfo()
                    {
                        entity = _productData[i].entity,
                        data = _productData[i].data[j]
                    };
                }
            }
        }
        return null;
    }
}
