/*
 * Lists wholesale ingredient offers and the house's standing orders for one ingredient group at a
 * time, split into a common and a rare category, and opens dialogs to sign, cancel or enlarge an
 * order. Show creates the group toggles once, then UpdateList copies the available-contracts
 * buffer into _offers and the house's order buffer into _orders and rebuilds the rows. Each row's
 * buttons capture an index into whichever of those two lists the row came from, so both lists and
 * the house buffer must keep their order until the next UpdateList. While a dialog is open the
 * game is paused and hide-on-outside-click is off; the dialog callbacks turn both back.
 */
using System.Collections.Generic;
using System.Linq;
using static Database;
using static Inventory;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.U2D;


public class WholesalePanel : MonoUIPanel, IHideable
{
    public Transform groupButtons;
    public Transform categoryLayout;
    public GameObject categoryPrefab;
    public GameObject elementPrefab;
    public GameObject ingredientGroupButtonPrefab;
    public GameObject orderDialogPrefab;
    public TextMeshProUGUI researchNeededText;
    /// <summary>
    /// Set the first time Show runs, so the group toggles are created only once.
    /// </summary>
    private bool _isInitialized;
    private System.Guid _selectedGroup;

    private List<WholesaleOrder> _offers = new List<WholesaleOrder>();
    private List<WholesaleOrder> _orders = new List<WholesaleOrder>();
    private List<WholesaleListElement> _elements = new List<WholesaleListElement>();
    private EntityQuery _offerQuery;
    private EntityQuery _orderQuery;
    /// <summary>
    /// Position in _orders of the order being modified, kept from OnModifyOrder until the dialog's
    /// OnModifyDone callback.
    /// </summary>
    private int _modifyIndex;

    
    
    public bool IsVisible { get; private set; }
    public override void Show()
    {
        if (IsVisible)
            return;

        AudioManager.PlayAudio("ui_construction_menu_open", gameObject);
        base.Show();
                      
        IsVisible = true;
        gameObject.SetActive(true);

        if (!_isInitialized)
            Initialize();

        UpdateList();
    }

    public override void Hide()
    {
        if (IsVisible)
        {

            AudioManager.PlayAudio("ui_construction_menu_close", gameObject);
            base.Hide();
            
            IsVisible = false;
            gameObject.SetActive(false);
        }
    }

    public void UpdateList()
    {
        if (!IsVisible)
            return;

        // Every category object is destroyed on each refresh, which also drops the old row
        // listeners.
        foreach (Transform child in categoryLayout)
        {
            Destroy(child.gameObject);
        }

        // A locked group shows only the research warning and leaves the category area empty.
        if (!GameManager.Research.IsIngredientGroupUnlocked(_selectedGroup, out var goalId))
        {
            string text = Localize.GetText("UI/IngredientUnlockWarning");
            ResearchItem goal = Database.GetItem<ResearchItem>(goalId);
            // The {research goal} placeholder in the localized text is replaced with the name of
            // the research that unlocks the group.
            text = text.Replace("{research goal}", goal.LocalizedName);
            researchNeededText.text = text;
            researchNeededText.gameObject.SetActive(true);
            return;
        }
        researchNeededText.gameObject.SetActive(false);
        
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var part = GameManager.Singletons.GetEntity<Wholesales.AvailableContracts>();
        var offerBuffer = entityManager.GetBuffer<WholesaleOrder>(part);
        _offers.Clear();
        // Buffers are copied into managed lists so that row indices refer to a fixed snapshot
        // until the next refresh.
        foreach (var order in offerBuffer)
            _offers.Add(order);
        
        part = GameManager.Singletons.GetEntity<House>();
        var orderBuffer = entityManager.GetBuffer<WholesaleOrder>(part);
        _orders.Clear();
        foreach (var order in orderBuffer)
            _orders.Add(order);

        // Ingredients of the selected group sorted by localized name; each rarity gets its own
        // category even when it ends up with no rows.
        var commonIngredients = Database
            .GetItems<Database.Ingredient>()
            .Where(i => i.GroupId == _selectedGroup && i.Rarity == IngredientRarity.Common)
            .OrderBy(i => i.LocalizedName)
            .ToList();

        var rareIngredients = Database
            .GetItems<Database.Ingredient>()
            .Where(i => i.GroupId == _selectedGroup && i.Rarity == IngredientRarity.Rare)
            .OrderBy(i => i.LocalizedName)
            .ToList();

        GameObject commonCategory = Instantiate(categoryPrefab);
        commonCategory.transform.SetParent(categoryLayout, false);
        FillCategory(commonCategory.transform, _selectedGroup, false, commonIngredients);
        
        GameObject rareCategory = Instantiate(categoryPrefab);
        rareCategory.transform.SetParent(categoryLayout, false);
        FillCategory(rareCategory.transform, _selectedGroup, true, rareIngredients);
    }

    private void FillCategory(Transform category, System.Guid groupId, bool rare, List<Database.Ingredient> ingredients)
    {
        TextMeshProUGUI title = category.Find("TitleBackground/CategoryTitle").GetComponent<TextMeshProUGUI>();
        Database.IngredientGroup group = Database.GetItem<Database.IngredientGroup>(groupId);
        string rareText = rare ? Localize.GetText("UI/Wholesalers/Rare") : Localize.GetText("UI/Wholesalers/Common");
        title.text = $"{group.LocalizedName} - {rareText}";
        
        int count = 0;
        for (int i = 0; i < ingredients.Count; i++)
        {
            bool isOrder = false;
            
            // A batch order for the ingredient takes precedence over an offer; otherwise the offer
            // is shown, and an ingredient with neither gets no row. Example: a non-batch order at
            // position 2 and an offer at position 5 give a row built from offer 5.
            int index = _orders.FindIndex(o => o.Unit.ItemId == ingredients[i].Id);
            if (index != -1 && _orders[index].IsBatchOrder)
                isOrder = true;
            else
            {
                index = _offers.FindIndex(o => o.Unit.ItemId == ingredients[i].Id);
                if (index == -1)
                    continue;
            }

            GameObject item = Instantiate(elementPrefab);
            WholesaleListElement element = item.GetComponent<WholesaleListElement>();
            element.transform.SetParent(category, false);
            // index points into _orders when isOrder is true and into _offers otherwise; all three
            // buttons get it, and the order button reads _offers while cancel and modify read
            // _orders.
            element.SetData(isOrder ? _orders[index] : _offers[index], index, isOrder);
            // count rather than i picks the stripe, so skipped ingredients do not break the
            // alternating colours.
            element.background.color = (count % 2) == 0 ? element.backgroundEven : element.backgroundOdd;
            element.orderButton.onClick.AddListener(() => OnOrderButton(index));
            element.cancelButton.onClick.AddListener(() => OnCancelOrder(index));
            element.modifyButton.onClick.AddListener(() => OnModifyOrder(index));
            
            count++;
        }
    }

    [SerializeField] public SpriteAtlas _wholesalerIconsAtlas;

    private void Initialize()
    {
        _isInitialized = true;

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var groups = Database.GetItems<Database.IngredientGroup>();
        
        foreach (Database.IngredientGroup group in groups)
        {
            Toggle toggle = Instantiate(ingredientGroupButtonPrefab).GetComponent<Toggle>();
            // Sprites are looked up by the group's short name with the suffixes normal, hover,
            // onclick and active; the selected state reuses hover and the disabled state reuses
            // normal.
            string iconName = "icon-" + group.ShortName;
            toggle.GetComponent<Image>().sprite = _wholesalerIconsAtlas.GetSprite(iconName + "-normal");
            var state = toggle.spriteState;
            state.highlightedSprite = _wholesalerIconsAtlas.GetSprite(iconName + "-hover");
            state.pressedSprite = _wholesalerIconsAtlas.GetSprite(iconName + "-onclick");
            state.selectedSprite = _wholesalerIconsAtlas.GetSprite(iconName + "-hover");
            state.disabledSprite = _wholesalerIconsAtlas.GetSprite(iconName + "-normal");
            toggle.spriteState = state;
            toggle.transform.Find("Active").GetComponent<Image>().sprite = _wholesalerIconsAtlas.GetSprite(iconName + "-active");
            toggle.group = groupButtons.GetComponent<ToggleGroup>();
            // The toggles share one ToggleGroup; the handler only acts on the toggle that turns
            // on.
            toggle.onValueChanged.AddListener(value => OnGroupButton(value, group.Id));
            toggle.transform.SetParent(groupButtons, false);
        }

        // Defaults to the first ingredient group from the database, so at least one group must
        // exist.
        _selectedGroup = groups[0].Id;
    }

    private void OnGroupButton(bool isOn, System.Guid groupId)
    {
        // Ignores the off event of the toggle being left and a re-selection of the current group.
        if (isOn && groupId != _selectedGroup)
        {
            _selectedGroup = groupId;
            UpdateList();
        }
    }

    private void OnOrderButton(int index)
    {
        WholesaleOrder order = _offers[index];
        // The order amount is taken as the number of warehouse slots the delivery needs.
        if (!CheckAvailableSpace(order.Amount))
        {
            string text = Localize.FormatText("UI/Wholesalers/NoSpace", new object[]
            {
                Localize.Pluralize(order.Amount, "barrel",false),
                order.Unit.GetDescription(true)
            });
            GameManager.UIManager.ShowConfirmDialog(Localize.GetText("UI/Wholesalers/NoSpaceTitle"), text,
                Localize.GetText("UI/Ok"), null, null, false);
            return;
        }
        
        // Outside-click hiding is disabled and the game paused while the dialog is up;
        // OnConfirmOrder reverses both whatever the result.
        GetComponent<HideOnOutsideClick>().enabled = false;
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);
        GameManager.UIManager.ShowModalDimmer(true,true);
        WholesaleOrderDialog dialog = Instantiate(orderDialogPrefab).GetComponent<WholesaleOrderDialog>();
        dialog.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
        dialog.Initialize(_offers[index], false, OnConfirmOrder);
    }

    private void OnCancelOrder(int index)
    {
        // Pauses before asking; OnConfirmCancel resumes and re-enables outside-click hiding for
        // either answer.
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);
        WholesaleOrder order = _orders[index];
        string text = Localize.FormatText("UI/Wholesalers/ConfirmCancel", new object[]{
            order.Unit.GetDescription(true),
            Localize.FormatDuration(order.NumDeliveriesRemaining),
            order.GetCancellationFee()
        });

        GetComponent<HideOnOutsideClick>().enabled = false;
        GameManager.UIManager.ShowConfirmDialog(Localize.GetText("UI/Wholesalers/ConfirmCancelTitle"), text,
            Localize.GetText("UI/Yes"), Localize.GetText("UI/No"), result => OnConfirmCancel(result, index));
    }

    private void OnModifyOrder(int index)
    {
        GetComponent<HideOnOutsideClick>().enabled = false;
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);
        WholesaleOrder order = _orders[index];

        _modifyIndex = index;
        
        GameManager.UIManager.ShowModalDimmer(true,true);
        WholesaleOrderDialog dialog = Instantiate(orderDialogPrefab).GetComponent<WholesaleOrderDialog>();
        dialog.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
        dialog.Initialize(order, true, OnModifyDone);
    }

    private bool CheckAvailableSpace(int slotsNeeded)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().warehouseInventoriesQuery;
        NativeArray<InventoryHolder> warehouses = query.ToComponentDataArray<InventoryHolder>(Allocator.TempJob);
        NativeArray<Entity> entities = query.ToEntityArray(Allocator.TempJob);

        int totalSlots = 0;
        for (int i = 0; i < warehouses.Length; i++)
        {
            // A warehouse with MaxSlots of zero counts as unlimited, so space is reported at once.
            // Otherwise free slots are summed: a warehouse with 10 slots holding 7 units and one
            // with 5 slots holding 5 give 3 free.
            if (warehouses[i].MaxSlots == 0)
            {
                warehouses.Dispose();
                entities.Dispose();
                // The native arrays are disposed on this early return as well.
                return true;
            }
            var units = entityManager.GetBuffer<InventoryUnit>(entities[i]);
            totalSlots += warehouses[i].MaxSlots - units.Length;
        }

        warehouses.Dispose();
        entities.Dispose();
        return totalSlots >= slotsNeeded;
    }

    private void OnConfirmOrder(ConfirmDialogResult result, WholesaleOrder order)
    {
        GameManager.UIManager.ShowModalDimmer(false,true);
        GetComponent<HideOnOutsideClick>().enabled = true;
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();
        // The dimmer, outside-click hiding and game time are restored first; the order itself is
        // only placed on Ok.
        if (result == ConfirmDialogResult.Ok)
        {
            AudioManager.PlayAudio("ui_wholesalers_order_signed", gameObject);
            Wholesales.MakeOrder(order);
        }
    }

    private void OnConfirmCancel(ConfirmDialogResult result, int index)
    {
        GetComponent<HideOnOutsideClick>().enabled = true;
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();
        WholesaleOrder order = _orders[index];
        if (result == ConfirmDialogResult.Ok)
        {
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var part = GameManager.Singletons.GetEntity<House>();
            var orderBuffer = entityManager.GetBuffer<WholesaleOrder>(part);
            // The cancellation fee is booked as negative credits, then the order is removed from
            // the house buffer at the same position it had in _orders when the rows were built.
            Ledger.CreateTransaction(new Ledger.TransactionEvent
            {
                Type = Ledger.TransactionType.Wholesales,
                DatabaseId = order.Unit.ItemId,
                Credits = -order.GetCancellationFee()
            });
            orderBuffer.RemoveAt(index);
            // Rebuilds the rows so that their indices match the shortened buffer.
            UpdateList();
        }
    }

    private void OnModifyDone(ConfirmDialogResult result, WholesaleOrder order)
    {
        GameManager.UIManager.ShowModalDimmer(false,true);
        GetComponent<HideOnOutsideClick>().enabled = true;
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();

        // Only increases are applied: the new amount goes into ModifiedAmount of the live buffer
        // entry, leaving Amount untouched, and OrderAdded is added to the house entity. Example: a
        // current amount of 4 and a dialog amount of 6 set ModifiedAmount to 6; a dialog amount of
        // 3 changes nothing.
        if (_orders[_modifyIndex].Amount < order.Amount)
        {
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var part = GameManager.Singletons.GetEntity<House>();
            var orderBuffer = entityManager.GetBuffer<WholesaleOrder>(part);
            var o = orderBuffer[_modifyIndex];
            o.ModifiedAmount = order.Amount;
            orderBuffer[_modifyIndex] = o;
            UpdateList();
            EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
            em.AddComponent<Wholesales.OrderAdded>(part);
        }
    }
}
