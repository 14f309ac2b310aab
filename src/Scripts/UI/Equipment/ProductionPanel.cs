/*
 * Shows and edits the production order queue of one machine entity, reading its ProductionOrder
 * buffer, ProductionStatus and related ECS components through the default world's EntityManager.
 * Show hooks the pause key, the filter and the SelectionPanel callbacks, and decides whether the
 * machine works on potions or on processed ingredients. It then calls UpdateList, which rebuilds
 * the rows with the active order rotated to the top; each row's buttons capture the order's
 * position in the buffer. Selecting the trailing "choose" element switches to a picking mode that
 * lists candidate potions or ingredients, and picking one appends an order, either directly or
 * through a schematic popup, before returning to the queue view. Update polls the production
 * status and rebuilds the list when it changes, and Hide releases the hooks and destroys the
 * panel.
 */
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using TMPro;

public class ProductionPanel : MonoBehaviour, IHideable
{
	/// <summary>
	/// Potion is the default; Ingredient is chosen in Show only when the machine's Machine
	/// component reports IsProcessor. It decides which candidate list picking mode shows and what
	/// kind of order a pick creates.
	/// </summary>
	private enum ItemType {
		Potion,
		Ingredient
	}

	public bool IsVisible => _isVisible;

	public GameObject productionToggles;
	public ToggleSwapButton productionOnButton;
	public ToggleSwapButton productionOffButton;
	public GameObject chooseProductionHeader;
	public PotionCategoryFilter filter;
	public GameObject listElementPrefab;
	public GameObject chooseItemPrefab;
	public GameObject schematicPanelPrefab;
	public RectTransform scrollView;
	/// <summary>
	/// Used as the scroll view's top and height while the potion filter bar is visible. The normal
	/// values are captured from the scroll view in Show.
	/// </summary>
	public float scrollViewTopWithFilters;
	public float scrollViewSizeWithFilters;

	/// <summary>
	/// Machine whose ProductionOrder buffer is shown and edited; UpdateList and Update read its
	/// ProductionStatus without a HasComponent check.
	/// </summary>
	private Entity _machine;
	/// <summary>
	/// Process flag of a processing machine, copied from Machine.Process in Show only when
	/// IsProcessor is set; otherwise it keeps its default value.
	/// </summary>
	private IngredientProcessResult _process;
	private bool _isVisible;
	/// <summary>
	/// True while the list shows candidates instead of the queue; it makes OnElementSelected treat
	/// a selection as a new order and makes Update skip its rebuild so the candidate list is not
	/// replaced.
	/// </summary>
	private bool _isPickingNewItem;
	private PotionCategory _filterCategory;
	private GameObject _targetObject;
	private SelectionPanel _panel;
	private ProductionSchematicPanel _schematicPanel;
	/// <summary>
	/// Queue in display order after rotation; each entry keeps originalIndex, its position in the
	/// ECS buffer, which is what the order actions need.
	/// </summary>
	private List<OrderListEntry> _orders;
	private bool _usesSchematic;
	/// <summary>
	/// Buffer index of the order whose storage target dialog was opened last.
	/// </summary>
	private int _selectedIndex;
	private ScrollRect _scrollRect;
	private float _scrollViewNormalTop;
	private float _scrollViewNormalSize;
	private ItemType _itemType;
	/// <summary>
	/// Snapshot of ActiveOrderIndex and State taken at the end of UpdateList and compared in Update
	/// to detect progress made by the production systems.
	/// </summary>
	private int _lastActiveOrderIndex;
	private Equipment.ProductionState _productionState;

	/// <summary>
	/// Called once on a fresh panel; Hide ends its life by destroying the GameObject, so the
	/// subscriptions made here are not meant to be made twice.
	/// </summary>
	public void Show(GameObject target, Vector2 position, Entity machine)
	{
		_isVisible = true;
		GameManager.UIManager.BlockEntityPanels = true;
		GameManager.Input.OverrideEsc(true);
		var actions = GameManager.Input.Actions.MainView;
		actions.PauseMenu.performed += OnPauseKey;
		// The normal scroll layout is recorded before anything changes it, so UpdateList can
		// restore it after ShowPotions has switched to the filter layout.
		_scrollRect = scrollView.GetComponent<ScrollRect>();
		_scrollViewNormalTop = scrollView.anchoredPosition.y;
		_scrollViewNormalSize = scrollView.sizeDelta.y;

		filter.OnFilterChanged += OnFilterChanged;
		_targetObject = target;
		_machine = machine;
		_panel = GetComponent<SelectionPanel>();
		// Assigned rather than added, so this panel is the only receiver of element selections.
		_panel.OnElementSelected = OnElementSelected;
		_panel.OnHide += Hide;

		if (_panel.sortButtons != null) {
			_panel.sortButtons.OnSortingChanged += OnSortingChanged;
		}

		_isPickingNewItem = false;
		productionToggles.SetActive(true);
		chooseProductionHeader.SetActive(false);

		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		_itemType = ItemType.Potion;

		// Machines without a Machine component, or whose Machine is not a processor, stay on
		// potions and leave _process untouched.
		if (manager.HasComponent<Equipment.Machine>(_machine)) {
			var machineComponent = manager.GetComponentData<Equipment.Machine>(_machine);
			if (machineComponent.IsProcessor) {
				_itemType = ItemType.Ingredient;
				_process = machineComponent.Process;
			}
		}

		// UpdateList must run before the count check below, since it is what fills _orders.
		UpdateList();

		// With an empty queue the method returns before registering the panel's rect with the
		// tutorial graphics.
		if (_orders.Count == 0) {
			GameManager.Tutorial.SetBarkGraphicState("TB_03B.1", 4);
			return;
		}

		RectTransform rectTransform = transform.GetComponent<RectTransform>();
		if (rectTransform != null) {
			GameManager.Tutorial.Graphics.AddGraphicRect("TB_03B.1", "productionPanel", rectTransform);
			GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.9", "productionPanel", rectTransform);
		}
	}

	/// <summary>
	/// Rebuilds the queue view from the current ECS state; called after every edit so that rows,
	/// button states and captured indices match the buffer again.
	/// </summary>
	public void UpdateList()
	{
		// Picking mode may have shown the filter and moved the scroll view; this puts both back to
		// the layout saved in Show.
		filter.gameObject.SetActive(false);
		scrollView.sizeDelta = new Vector2(scrollView.sizeDelta.x, _scrollViewNormalSize);
		scrollView.anchoredPosition = new Vector2(scrollView.anchoredPosition.x, _scrollViewNormalTop);

		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		// Machines with a Cooker component add and edit orders through production schematics
		// instead of directly.
		_usesSchematic = manager.HasComponent<Equipment.Cooker>(_machine);
		var status = manager.GetComponentData<Equipment.ProductionStatus>(_machine);
		var isDisabled = manager.HasComponent<Equipment.Disabled>(_machine);
		var process = IngredientProcessResult.None;
		if (manager.HasComponent<Equipment.Machine>(_machine))
			process = manager.GetComponentData<Equipment.Machine>(_machine).Process;

		// Only the button that would change the current state is clickable: when the machine is
		// disabled the "on" button works, otherwise the "off" button.
		productionOnButton.enabled = isDisabled;
		productionOffButton.enabled = !isDisabled;
		productionOnButton.SetState(!isDisabled);
		productionOffButton.SetState(isDisabled);

		// A default DynamicBuffer is not created, so the links.IsCreated check further down stands
		// in for "this machine has no SchematicLink buffer".
		var links = new DynamicBuffer<SchematicLink>();
		if (manager.HasComponent<SchematicLink>(_machine))
			links = manager.GetBuffer<SchematicLink>(_machine);

		var orders = manager.GetBuffer<ProductionOrder>(_machine);
		_orders = new List<OrderListEntry>();

		// Orders without a Product entity are ingredient orders; their stored item has this
		// machine's process bit cleared, so it is set here to show and compare the processed
		// result.
		for (int i = 0; i < orders.Length; i++) {
			if (orders[i].Product == Entity.Null) {
				InventoryUnit item = orders[i].Item;
				item.Processes.SetBits((int)_process, true);
				_orders.Add(new OrderListEntry {item=item, originalIndex=i});
			}
			else {
				_orders.Add(new OrderListEntry {entity=orders[i].Product, originalIndex=i});
			}
		}

		// Rotates the list so the active order comes first. Example: four orders with
		// ActiveOrderIndex 2 display as buffer orders 2, 3, 0, 1. An index of 0 or one out of
		// range leaves the buffer order as it is.
		if (status.ActiveOrderIndex > 0 && status.ActiveOrderIndex < _orders.Count) {
			var tmpOrders = new OrderListEntry[_orders.Count];
			for (int i = 0; i < _orders.Count; ++i) {
				tmpOrders[i] = _orders[(status.ActiveOrderIndex + i) % _orders.Count];
			}
			_orders.Clear();
			_orders.AddRange(tmpOrders);
		}

		// Stock data from the CycleProductionOrder system, used below to flag rows whose storage
		// target is already met.
		var productionData = World.DefaultGameObjectInjectionWorld.GetExistingSystem<CycleProductionOrder>().GetProductionData();

		// Each element is the boxed product Entity for potion orders or the InventoryUnit for
		// ingredient orders, in the same order as _orders, so element i belongs to _orders[i].
		var elements = new object[_orders.Count];
		for (int i = 0; i < _orders.Count; ++i) {
			if (_orders[i].entity != Entity.Null)
				elements[i] = _orders[i].entity;
			else
				elements[i] = _orders[i].item;
		}

		var title = _usesSchematic ? Localize.GetText("UI/CookerProduction") : EntityPrefabManager.GetInstanceName(_machine);
		_panel.Initialize(listElementPrefab, elements, title, false);
		for (int i = 0; i < _orders.Count; ++i) {
			var element = (ProductionListElement)_panel.GetElement(i).Element;

			var lastOutput = _orders[i].entity != Entity.Null
				? CycleProductionOrder.IsStorageTargetReached(_orders[i].entity, productionData)
				: CycleProductionOrder.IsStorageTargetReached(_orders[i].item, process, productionData);
			element.SetStorageTargetReached(lastOutput);

			// orderIndex is the buffer position captured by the order-level actions (repeat,
			// storage target, delete, schematic), while listIndex below is the display row used by
			// the move buttons, which translate it through _orders when clicked.
			var orderIndex = _orders[i].originalIndex;

			element.repeatButton.SetState(orders[orderIndex].IsRepeating);
			element.repeatButton.GetComponent<ToggleSpriteStateButton>().onValueChanged.AddListener((bool isOn) => OnToggleRepeat(orderIndex, isOn));
			element.repeatButton.GetComponent<Tooltip>().SetText(Localize.GetText(orders[orderIndex].IsRepeating ? "Production/RepeatOn" : "Production/RepeatOff"));

			var storageTarget = StorageTarget.GetTarget(GetStorageTargetItem(orders[orderIndex]));
			element.storageTargetButton.button.onClick.AddListener(() => OnStorageTargetButton(orderIndex));
			// A target of zero or less is shown as the infinity sprite rather than a number.
			element.storageTargetButton.storageTargetNumber.text = storageTarget > 0 ? storageTarget.ToString() : "<sprite name=\"Infinity\">";

			element.deleteButton.onClick.AddListener(() => OnDeleteOrder(orderIndex));

			var listIndex = i;
			element.indexTopButton.onClick.AddListener(() => OnMoveToTop(listIndex));
			element.indexUpButton.onClick.AddListener(() => OnMoveIndex(listIndex, -1));
			element.indexDownButton.onClick.AddListener(() => OnMoveIndex(listIndex, 1));
			element.indexBottomButton.onClick.AddListener(() => OnMoveToBottom(listIndex));
			// The top row cannot move further up and the bottom row cannot move further down; a
			// single-order list disables all four move buttons.
			element.indexTopButton.interactable = i != 0;
			element.indexUpButton.interactable = i != 0;
			element.indexDownButton.interactable = i != _orders.Count - 1;
			element.indexBottomButton.interactable = i != _orders.Count - 1;

			// On cookers every row gets a schematic edit button; the potion entity is read from
			// _orders when the button is clicked.
			if (_usesSchematic) {
				element.SetSchematicButtonMode(true);
				element.schematicButton.onClick.AddListener(() => OnModifySchematic(orderIndex, _orders[listIndex].entity));
			}
			else if (_orders[i].entity == Entity.Null && links.IsCreated && SchematicLink.IsLinked(links, orders[orderIndex].SerialNumber)) {
				element.SetSchematicButtonMode(false);
			}
			else {
				element.schematicButton.gameObject.SetActive(false);
			}
		}

		// The trailing "choose" element is added with null data, which OnElementSelected reads as
		// a request to open the picker.
		var button = _panel.AddElement(chooseItemPrefab, null) as ProductionListElement;
		if (_itemType == ItemType.Potion) {
			button.productName.text = Localize.GetText("CabinetPanel/ChoosePotion");
			var rectTransform = button.GetComponent<RectTransform>();
			if (rectTransform != null) {
				GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.9", "choosepotion", rectTransform);
				GameManager.Tutorial.Graphics.AddGraphicRect("TB_03B.1", "choosepotion", rectTransform);
				GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.9", "choosepotion", rectTransform);
			}
		}
		else if (_itemType == ItemType.Ingredient) {
			button.productName.text = Localize.GetText("UI/AddIngredient");
		}

		// The dividers sit at element positions 0 and 2; after the rotation above the active order
		// is the first row, under the in-production divider.
		_panel.AddDivider(0, Localize.GetText("OrderStatus/InProduction"));
		_panel.AddDivider(2, Localize.GetText("OrderStatus/Queued"));

		_panel.Show();

		// Ingredient lists keep the sort buttons disabled; only potion picking turns them on.
		if (_itemType == ItemType.Ingredient && _panel.sortButtons != null) {
			_panel.sortButtons.EnableButtons(false, false);
		}

		// Snapshot for Update; the state is read again here rather than taken from the earlier
		// status copy.
		_lastActiveOrderIndex = status.ActiveOrderIndex;
		_productionState = manager.GetComponentData<Equipment.ProductionStatus>(_machine).State;

		GameManager.Tutorial.SetBarkGraphicState("TB_01.9", 2);
		GameManager.Tutorial.SetBarkGraphicState("TB_03B.1", 2);
		GameManager.Tutorial.SetBarkGraphicState("TB_01.9", 2);
	}

	/// <summary>
	/// Queue rows carry data and are ignored here unless picking mode is on; only the null "choose"
	/// element does something in the queue view.
	/// </summary>
	void OnElementSelected(int index, object data)
	{
		if (data == null) {
			ShowAvailableProducts();
			return;
		}

		if (_isPickingNewItem) {
			var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
			var orders = manager.GetBuffer<ProductionOrder>(_machine);
			// The buffer length before anything is added, so it is the index a newly appended
			// order will get.
			var addOrderIndex = orders.Length;
			// SerialNumber is incremented on this copy for each new order and written back by
			// SetGameState after the switch.
			var gameState = GameManager.Instance.GetGameState();

			switch (_itemType) {
				case ItemType.Potion: {
					var entity = (Entity)data;
					// Plain machines add the order at once; cookers first open the schematic
					// popup, and the order is added later in OnNewSchematicReady only if the
					// schematic is accepted.
					if (!_usesSchematic) {
						var newOrder = new ProductionOrder {
							Enabled = true,
							Product = entity,
							SerialNumber = gameState.SerialNumber++,
							Schematic = Entity.Null,
							IsRepeating = false,
							ManuallyAdded = true
						};
						orders.Add(newOrder);
						var targetItem = GetStorageTargetItem(newOrder);
						// A default storage target for the potion's crate item is set only when
						// the item has no entry yet, so a target the player chose earlier is kept.
						var storageTargetList = manager.GetBuffer<StorageTarget>(GameManager.Singletons.GetEntity<StorageTargets>());
						if (StorageTarget.FindIndex(storageTargetList, targetItem) == -1)
							StorageTarget.SetTarget(targetItem, GameManager.Config.economy.defaultPotionStorageTarget);
						GameEvent.Create<ProductionOrdersChanged>(new ProductionOrdersChanged { Machine = _machine });
					}
					else {
						var (schematicEntity, data2) = ProductionSchematic.GetSchematic(entity, _machine);

						_schematicPanel = Instantiate(schematicPanelPrefab).GetComponent<ProductionSchematicPanel>();
						_schematicPanel.transform.SetParent(GameManager.UIManager.popupCanvas, false);
						// Outside-click hiding is switched off while the popup is open and
						// switched back on in the schematic ready callbacks.
						GetComponent<HideOnOutsideClick>().enabled = false;

						_schematicPanel.Show(_machine, schematicEntity, false, OnNewSchematicReady);
					}
				}
				break;

				case ItemType.Ingredient: {
					var ingredient = (InventoryUnit)data;
					var storageTargetList = manager.GetBuffer<StorageTarget>(GameManager.Singletons.GetEntity<StorageTargets>());
					// This check runs before the process bit is cleared below, so an ingredient
					// that carries any process flag gets the processed default and one with no
					// flags gets the raw default.
					if (StorageTarget.FindIndex(storageTargetList, ingredient) == -1)
						StorageTarget.SetTarget(ingredient, ingredient.Processes.Value != 0 ? GameManager.Config.economy.defaultProcessedIngredientStorageTarget : GameManager.Config.economy.defaultRawIngredientStorageTarget);
					// The order stores the item without this machine's process bit; UpdateList and
					// GetStorageTargetItem set the bit again when they need the output item.
					ingredient.Processes.SetBits((int)_process, false);
					var newOrder = new ProductionOrder {
						Enabled = true,
						Item = ingredient,
						SerialNumber = gameState.SerialNumber++,
						IsRepeating=false,
						ManuallyAdded = true
					};
					orders.Add(newOrder);
					GameEvent.Create<ProductionOrdersChanged>(new ProductionOrdersChanged { Machine = _machine });
				}
				break;
			}
			GameManager.Instance.SetGameState(gameState);

			var status = manager.GetComponentData<Equipment.ProductionStatus>(_machine);
			// If the machine is running its last order (active and next both point at the order
			// that was last before the add, with a nonzero active serial), the next index is moved
			// on. Example: three orders with active = next = 2 become four, and NextOrderIndex
			// becomes 3.
			if (status.NextOrderIndex == status.ActiveOrderIndex && status.NextOrderIndex == addOrderIndex - 1 && status.ActiveOrderSerialNumber != 0) {
				status.NextOrderIndex++;
				manager.SetComponentData(_machine, status);
			}

			_isPickingNewItem = false;
			productionToggles.SetActive(true);
			chooseProductionHeader.SetActive(false);

			//Disable to not mess with sorting and turning the visibility off.
			if (_panel.sortButtons != null) {
				_panel.sortButtons.EnableButtons(false, false);
			}

			// Leaves picking mode and rebuilds the queue so the new order appears.
			UpdateList();
		}
	}

	/// <summary>
	/// Returns the item under which an order's storage target is kept: for ingredient orders the
	/// stored item with the machine's process bit set, for potion orders a one-unit crate of the
	/// potion's SKU. Ingredient orders need a Machine component on the machine.
	/// </summary>
	private InventoryUnit GetStorageTargetItem(ProductionOrder order)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		if (order.Product == Entity.Null) {
			var targetItem = order.Item;
			var status = manager.GetComponentData<Equipment.Machine>(_machine);
			targetItem.Processes.SetBits((int)status.Process, true);
			return targetItem;
		}
		else {
			var targetItem = InventoryUnit.MakeItem(manager.GetComponentData<InventorySKU>(order.Product).Id, 1);
			targetItem.IsCrate = true;
			return targetItem;
		}
	}

	/// <summary>
	/// index is a buffer position. The game is paused, outside-click hiding and modal mode are
	/// switched, and OnStorageTargetUpdated reverses each of these steps when the dialog closes.
	/// </summary>
	void OnStorageTargetButton(int index)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var orders = manager.GetBuffer<ProductionOrder>(_machine);
		var order = orders[index];
		var targetItem = GetStorageTargetItem(order);
		var target = StorageTarget.GetTarget(targetItem);

		_selectedIndex = index;
		World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true, 0);
		GetComponent<HideOnOutsideClick>().enabled = false;

		GameManager.UIManager.SetModalDialogMode(true);

		// The dialog is loaded through Addressables and blocked on with WaitForCompletion, so it
		// exists before its fields are set on the next lines.
		var dialog = (Addressables.InstantiateAsync("UI/StorageTargetDialog", null, false, true).WaitForCompletion()).GetComponent<StorageTargetDialog>();
		dialog.SetSelectedItems(null, targetItem);
		dialog.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
		dialog.OnComplete = OnStorageTargetUpdated;

		dialog.number.text = target.ToString();
	}

	/// <summary>
	/// Releases the Addressables instance and undoes the pause, modal mode and outside-click change
	/// from OnStorageTargetButton; only a valid result is stored and redrawn.
	/// </summary>
	void OnStorageTargetUpdated(StorageTargetDialog dialog, bool isValid, StorageTargetDialog.Result result)
	{
		Addressables.ReleaseInstance(dialog.gameObject);
		GameManager.UIManager.SetModalDialogMode(false);
		GetComponent<HideOnOutsideClick>().enabled = true;
		World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume(0);
		if (isValid) {
			StorageTarget.SetTargets(result);
			UpdateList();
		}
	}

	/// <summary>
	/// Buffer elements are values, so the order is copied, changed and written back. The list is
	/// not rebuilt; only the matching row's tooltip text is updated, found by mapping the buffer
	/// index back to its display row.
	/// </summary>
	void OnToggleRepeat(int index, bool isOn)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var orders = manager.GetBuffer<ProductionOrder>(_machine);
		var order = orders[index];
		order.IsRepeating = isOn;
		orders[index] = order;

		var listIndex = _orders.FindIndex(o => o.originalIndex == index);
		((ProductionListElement)_panel.GetElement(listIndex).Element).repeatButton.GetComponent<Tooltip>().SetText(Localize.GetText(orders[index].IsRepeating ? "Production/RepeatOn" : "Production/RepeatOff"));
	}

	/// <summary>
	/// Opens the schematic popup for an existing potion order in edit mode; OnModifySchematicReady
	/// restores the panel when it closes.
	/// </summary>
	void OnModifySchematic(int index, Entity potionEntity)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var potion = manager.GetComponentData<Potion>(potionEntity);
		var recipeEntry = Inventory.Database.GetUnit(potion.RecipeId);
		var recipe = manager.GetComponentData<Recipe>(recipeEntry.entity);

		var (schematicEntity, data2) = ProductionSchematic.GetSchematic(potionEntity, _machine);

		_schematicPanel = Instantiate(schematicPanelPrefab).GetComponent<ProductionSchematicPanel>();
		_schematicPanel.transform.SetParent(GameManager.UIManager.popupCanvas, false);
		GetComponent<HideOnOutsideClick>().enabled = false;

		_schematicPanel.Show(_machine, schematicEntity, true, OnModifySchematicReady);
	}

	/// <summary>
	/// Raises ProductionOrdersChanged and rebuilds whether or not the edit was accepted.
	/// </summary>
	void OnModifySchematicReady(bool accept, Entity schematicEntity)
	{
		GameEvent.Create<ProductionOrdersChanged>(new ProductionOrdersChanged { Machine = _machine });
		_schematicPanel = null;
		_isPickingNewItem = false;
		productionToggles.SetActive(true);
		chooseProductionHeader.SetActive(false);
		GetComponent<HideOnOutsideClick>().enabled = true;
		UpdateList();
	}

	/// <summary>
	/// The panel state is restored before accept is checked, so a cancelled popup also returns to
	/// the queue view without adding anything.
	/// </summary>
	void OnNewSchematicReady(bool accept, Entity schematicEntity)
	{
		_schematicPanel = null;
		_isPickingNewItem = false;
		productionToggles.SetActive(true);
		chooseProductionHeader.SetActive(false);
		GetComponent<HideOnOutsideClick>().enabled = true;

		if (!accept) {
			UpdateList();
			return;
		}

		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var gameState = GameManager.Instance.GetGameState();
		var schematic = manager.GetComponentData<ProductionSchematic>(schematicEntity);
		var orders = manager.GetBuffer<ProductionOrder>(_machine);

		// The order stores the accepted schematic so later deletes can remove the processing
		// orders it placed on other machines.
		var order = new ProductionOrder {
			Enabled = true,
			Product = schematic.Product,
			SerialNumber = gameState.SerialNumber++,
			Schematic = schematicEntity,
			IsRepeating = false,
			ManuallyAdded = true
		};

		orders.Add(order);

		var targetItem = GetStorageTargetItem(order);
		var storageTargetList = manager.GetBuffer<StorageTarget>(GameManager.Singletons.GetEntity<StorageTargets>());
		if (StorageTarget.FindIndex(storageTargetList, targetItem) == -1)
			StorageTarget.SetTarget(targetItem, GameManager.Config.economy.defaultPotionStorageTarget);

		var potion = manager.GetComponentData<Potion>(schematic.Product);
		// Potions with a nonzero TimeCreated also mark subgoal 1 of the "BranchOut" goal as done,
		// if that goal is currently unlocked.
		if (potion.TimeCreated != 0) {
			var descriptor = Database.GetItem<Database.Goal>("BranchOut");
			if (GameManager.Goals.GetGoalStatus(descriptor.Id) == Database.Goal.Status.Unlocked)
				GameManager.Goals.SetSubgoalStatus(descriptor.Id, 1, Database.Goal.Status.Done);
		}

		var recipeEntry = Inventory.Database.GetUnit(potion.RecipeId);
		var buffer = manager.GetBuffer<InventoryUnit>(recipeEntry.entity);
		// Each processed ingredient in the potion's recipe gets the default processed storage
		// target, unless it already has one.
		foreach (var unit in buffer) {
			if (unit.Processes.Value != 0 && StorageTarget.FindIndex(storageTargetList, unit) == -1)
				StorageTarget.SetTarget(unit, GameManager.Config.economy.defaultProcessedIngredientStorageTarget);
		}

		GameManager.Instance.SetGameState(gameState);
		GameEvent.Create<ProductionOrdersChanged>(new ProductionOrdersChanged { Machine = _machine });

		UpdateList();
	}

	/// <summary>
	/// Enters picking mode; the sort buttons are enabled only when potions are listed.
	/// </summary>
	void ShowAvailableProducts()
	{
		_isPickingNewItem = true;
		productionToggles.SetActive(false);
		chooseProductionHeader.SetActive(true);

		//Show sort options if not previous selected and showing potions
		if (_panel.sortButtons != null) { //not showing the production menu
			_panel.sortButtons.EnableButtons(_itemType == ItemType.Potion,
				_itemType == ItemType.Potion); //showing potion menu
		}

		RefreshList();
	}

	/// <summary>
	/// Rebuilds the candidate list for the current item type; candidate rows are for selection
	/// only, so their per-order buttons are all disabled.
	/// </summary>
	void RefreshList()
	{
		object[] elements;
		if (_itemType == ItemType.Potion) {
			elements = ShowPotions();
		}
		else {
			elements = ShowIngredients();
		}

		for (int i = 0; i < elements.Length; i++)
			((ProductionListElement)_panel.GetElement(i).Element).DisableAllButtons();
	}

	/// <summary>
	/// Lists candidate potions with the filter bar shown and the scroll view resized to the filter
	/// layout from the inspector.
	/// </summary>
	private object[] ShowPotions()
	{
		filter.gameObject.SetActive(true);
		scrollView.sizeDelta = new Vector2(scrollView.sizeDelta.x, scrollViewSizeWithFilters);
		scrollView.anchoredPosition = new Vector2(scrollView.anchoredPosition.x, scrollViewTopWithFilters);

		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var orders = manager.GetBuffer<ProductionOrder>(_machine);
		// Products already in this machine's queue; they stay in the list but are shown as not
		// selectable.
		var produced = new NativeList<Entity>(Allocator.Temp);
		foreach (var order in orders) {
			if (order.Product != Entity.Null)
				produced.Add(order.Product);
		}

		object[] list = GetAvailablePotions(produced);

		_panel.Initialize(listElementPrefab, list, Localize.GetText("CabinetPanel/ChoosePotion"), false);
		for (int i = 0; i < _panel.GetNumElements(); i++) {
			var element = (ProductionListElement)_panel.GetElement(i).Element;
			if (produced.Contains(element.Product)) {
				element.EnableSelection(false, true);
			}
			else if (manager.HasComponent<AlchemyLab>(_machine)) {
				// On alchemy labs, potions not yet in the queue are enabled only when they pass
				// the lab restrictions.
				element.EnableSelection(CheckAlchemyLabRestrictions(manager, element));
			}
		}

		return list;
	}

	/// <summary>
	/// Lists candidate ingredients, disabling the ones already queued on this machine.
	/// </summary>
	private object[] ShowIngredients()
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var orders = manager.GetBuffer<ProductionOrder>(_machine);
		var produced = new NativeList<InventoryUnit>(Allocator.Temp);
		foreach (var order in orders) {
			var item = order.Item;
			// Queued items get the process bit set so they can be compared with the candidates
			// from GetAvailableIngredients, which also carry it.
			item.Processes.SetBits((int)_process, true);
			produced.Add(item);
		}

		object[] list = GetAvailableIngredients(produced);

		_panel.Initialize(listElementPrefab, list, Localize.GetText("UI/AddIngredient"), false);
		for (int i = 0; i < _panel.GetNumElements(); i++) {
			var element = (ProductionListElement)_panel.GetElement(i).Element;
			var found = false;
			foreach (var item in produced) {
				if (item.Equals(element.Ingredient)) {
					found = true;
					break;
				}
			}

			if (found)
				element.EnableSelection(false, true);
		}

		return list;
	}

	/// <summary>
	/// Stores the category used by GetAvailablePotions, where None means no filtering, and rebuilds
	/// the candidate list.
	/// </summary>
	void OnFilterChanged(PotionCategory filter)
	{
		_filterCategory = filter;
		RefreshList();
	}

	void OnSortingChanged(SortOptions sorting)
	{
		RefreshList();
	}

	/// <summary>
	/// Returns false, with an explanatory tooltip on the row, when the lab rejects the potion; both
	/// rejection reasons set the same text.
	/// </summary>
	private bool CheckAlchemyLabRestrictions(EntityManager manager, ProductionListElement element)
	{
		var reason = AlchemyLab.CheckLabRestrictions(_machine, element.Product);
		if (reason == AlchemyLab.InvalidProductReason.TooManyIngredients) {
			var prefab = manager.GetComponentData<EntityPrefab>(_machine);
			element.SetTooltip(Localize.FormatText("Equipment/TooComplexForLab", Localize.GetText($"{prefab.PrefabName}/Name")));
			return false;
		}
		else if (reason == AlchemyLab.InvalidProductReason.InvalidProcess) {
			var prefab = manager.GetComponentData<EntityPrefab>(_machine);
			element.SetTooltip(Localize.FormatText("Equipment/TooComplexForLab", Localize.GetText($"{prefab.PrefabName}/Name")));
			return false;
		}
		return true;
	}

	/// <summary>
	/// Collects player products that are not marked removed, sorts them with the sort buttons'
	/// setting, applies the category filter and returns them boxed as objects.
	/// </summary>
	private object[] GetAvailablePotions(NativeList<Entity> produced)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;

		var descriptor = new EntityQueryDesc[] {
			new EntityQueryDesc {
				All = new [] {
					ComponentType.ReadOnly<Potion>(),
					ComponentType.ReadOnly<InventorySKU>(),
					ComponentType.ReadOnly<PlayerProduct>()
				},
				None = new [] {
					ComponentType.ReadOnly<Potion.Removed>(),
				}
			}
		};
		var allPotionsQuery = manager.CreateEntityQuery(descriptor);

		var potionComponents = allPotionsQuery.ToComponentDataArray<Potion>(Allocator.Temp);
		var potionEntities = allPotionsQuery.ToEntityArray(Allocator.Temp);

		// Indices are sorted instead of the arrays themselves, so potionComponents and
		// potionEntities stay aligned by the same index.
		var indices = new NativeList<int>(potionEntities.Length, Allocator.Temp);
		for (int i = 0; i < potionEntities.Length; ++i)
			indices.Add(i);

		// Without sort buttons the query's own order is kept.
		if (_panel.sortButtons != null) {
			var comparer = new PotionComparer {
				sort = _panel.sortButtons.Sorting,
				potions = potionComponents,
				entities = potionEntities,
				producedPotions = produced
			};
			indices.Sort(comparer);
		}

		var list = new NativeList<Entity>(Allocator.Temp);
		for (int i = 0; i < potionEntities.Length; ++i) {
			if (_filterCategory == PotionCategory.None || potionComponents[indices[i]].Category == _filterCategory)
				list.Add(potionEntities[indices[i]]);
		}

		var array = new object[list.Length];
		for (int i = 0; i < list.Length; ++i)
			array[i] = list[i];

		return array;
	}

	/// <summary>
	/// Builds the list of ingredients this processor can make, sorted by description with already
	/// queued ones at the end.
	/// </summary>
	private object[] GetAvailableIngredients(NativeList<InventoryUnit> produced)
	{
		// Collect a list of all available raw ingredients by checking what can generate the chosen ingredient after processing
		var ingredientSources = new HashSet<InventoryUnit>();
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var machine = manager.GetComponentData<Equipment.Machine>(_machine);
		var ingredientGroup = machine.InputIngredientGroupId;
		var processOrder = GameManager.Config.alchemy.ingredientProcessPriority;

		var recipesQuery = manager.CreateEntityQuery(typeof(Recipe));
		var recipes = recipesQuery.ToEntityArray(Allocator.TempJob);

		foreach (var recipeEntity in recipes) {
			var buffer = manager.GetBuffer<InventoryUnit>(recipeEntity);

			foreach (var unit in buffer) {
				// An empty Guid group accepts ingredients from any group; otherwise only units of
				// the machine's input group are considered.
				if (ingredientGroup != System.Guid.Empty && Database.GetIngredientGroup(unit.ItemId) != ingredientGroup)
					continue;
				var flags = unit.Processes;
				// Only recipe units that use this machine's process can be produced here.
				if (!flags.IsSet((int)_process))
					continue;

				// determine which output flags the recipe should produce after being processed.
				// add the ingredient to the available sources if it can be processed
				var recipeFlags = new BitField32();
				recipeFlags.SetBits((int)_process, true);
				// Copies the unit's flags for processes ranked before this one in
				// ingredientProcessPriority, plus this process itself, so the result is the
				// ingredient as it leaves this machine. Example: with priority A, B, C and this
				// machine doing B, a unit flagged A, B and C yields A and B. The loop needs
				// _process to appear in the priority list.
				int i = 0;
				while (processOrder[i] != _process) {
					flags = unit.Processes;
					if (flags.IsSet((int)processOrder[i]))
						recipeFlags.SetBits((int)processOrder[i], true);
					++i;
				}

				var newUnit = unit;
				newUnit.Processes = recipeFlags;
				// The HashSet keeps one entry for equal units found in several recipes.
				ingredientSources.Add(newUnit);
			}
		}

		recipes.Dispose();
		recipesQuery.Dispose();

		var sortedList = new List<InventoryUnit>(ingredientSources);
		// The offset of 1000 dominates the description comparison, so a queued ingredient sorts
		// after any that is not queued, and names decide within each group.
		sortedList.Sort((InventoryUnit a, InventoryUnit b) => {
			var t1 = produced.Contains(a) ? 1000 : 0;
			var t2 = produced.Contains(b) ? 1000 : 0;
			return a.GetDescription(true).CompareTo(b.GetDescription(true)) + t1 - t2;
		});
		
		var list = new object[sortedList.Count];
		var index = 0;
		foreach (var unit in sortedList) {
			list[index++] = unit;
		}

		return list;
	}

	/// <summary>
	/// Holds either entity (potion orders) or item (ingredient orders); originalIndex is the
	/// position in the ECS buffer before rotation.
	/// </summary>
	class OrderListEntry
	{
		public Entity entity;
		public InventoryUnit item;
		public int originalIndex;
	}

	//Simple comparer for the NativeList<Entity> produced to see if we should set value +1k
	//We want produced to be at the bottom always.
	private struct PotionComparer : IComparer<int>
	{
		public SortOptions sort;
		public NativeArray<Potion> potions;
		public NativeArray<Entity> entities;
		public NativeList<Entity> producedPotions;

		/// <summary>
		/// Compares two indices into the parallel potions and entities arrays; any sort option not
		/// listed falls back to ascending name order.
		/// </summary>
		public int Compare(int indexA, int indexB)
		{
			var potionA = potions[indexA];
			var potionB = potions[indexB];

			var t1 = producedPotions.Contains(entities[indexA]) ? 1000 : 0;
			var t2 = producedPotions.Contains(entities[indexB]) ? 1000 : 0;

			switch (sort) {
				case SortOptions.NameAscending:
					return potionA.Name.CompareTo(potionB.Name) + t1 - t2;
				case SortOptions.NameDescending:
					return potionB.Name.CompareTo(potionA.Name) + t1 - t2;
				case SortOptions.DateAscending:
					return potionA.TimeCreated.CompareTo(potionB.TimeCreated) + t1 - t2;
				case SortOptions.DateDescending:
					return potionB.TimeCreated.CompareTo(potionA.TimeCreated) + t1 - t2;
			}

			return potionA.Name.CompareTo(potionB.Name) + t1 - t2;
		}
	}

	/// <summary>
	/// Show overrides ESC handling, so the pause action closes this panel.
	/// </summary>
	void OnPauseKey(InputAction.CallbackContext ctx)
	{
		Hide();
	}

	/// <summary>
	/// Unhooks the SelectionPanel and input events, clears the global flags set in Show, closes an
	/// open schematic popup, re-enables the popup trigger on the target object and destroys this
	/// panel; the target needs a MonoPrefabPopupTrigger in its children.
	/// </summary>
	public void Hide()
	{
		_panel.OnHide -= Hide;
		_isVisible = false;
		_isPickingNewItem = false;
		GameManager.UIManager.BlockEntityPanels = false;
		GameManager.Input.OverrideEsc(false);
		GameManager.Input.Actions.MainView.PauseMenu.performed -= OnPauseKey;
		_panel.Hide();
		if (_schematicPanel != null) {
			_schematicPanel.Hide();
			_schematicPanel = null;
		}
		_targetObject.GetComponentInChildren<MonoPrefabPopupTrigger>().SetEnabled(true);
		GameManager.Tutorial.SetBarkGraphicState("TB_01.9", 0);
		GameManager.Tutorial.SetBarkGraphicState("TB_03B.1", 0);
		GameManager.Tutorial.SetBarkGraphicState("TB_01.9", 0);
		Destroy(gameObject);
	}

	/// <summary>
	/// The production systems change the status on their own; when the active order or state
	/// differs from the snapshot, the list is rebuilt and the snapshot renewed.
	/// </summary>
	void Update()
	{
		if (_isPickingNewItem)
			return;

		//	Check for status changing from order finishing - need to update the production list
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var status = manager.GetComponentData<Equipment.ProductionStatus>(_machine);
		if (status.ActiveOrderIndex != _lastActiveOrderIndex || status.State != _productionState) {
			UpdateList();
			_lastActiveOrderIndex = status.ActiveOrderIndex;
			_productionState = status.State;
		}
	}

	/// <summary>
	/// Steps the normalized scroll position by one child's share of the content; with five children
	/// each step is 0.2, positive directions raising the position and negative ones lowering it.
	/// </summary>
	public void MoveDirection(int direction)
	{
		if (direction > 0 && _scrollRect.verticalNormalizedPosition < 1.0f)
			_scrollRect.verticalNormalizedPosition += 1.0f / _scrollRect.content.childCount;
		else if (direction < 0 && _scrollRect.verticalNormalizedPosition > 0.0f)
			_scrollRect.verticalNormalizedPosition -= 1.0f / _scrollRect.content.childCount;
	}

	/// <summary>
	/// Enables production on the machine and notifies listeners through ProductionOrdersChanged.
	/// </summary>
	public void OnEnableProduction()
	{
		ProductionOrder.EnableProduction(_machine);
		GameEvent.Create<ProductionOrdersChanged>(new ProductionOrdersChanged { Machine = _machine });
	}

	/// <summary>
	/// Pauses game time while the confirmation is open; OnDisableConfirmDone resumes it whatever
	/// the answer.
	/// </summary>
	public void OnDisableProduction()
	{
		World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true, 0);
		GameManager.UIManager.ShowConfirmDialog(Localize.GetText("UI/ConfirmCeaseProduction/Title"), Localize.GetText("UI/ConfirmCeaseProduction/Details"),
			Localize.GetText("UI/Yes"), Localize.GetText("UI/No"), OnDisableConfirmDone);
	}

	private void OnDisableConfirmDone(ConfirmDialogResult result)
	{
		World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume(0);
		if (result == ConfirmDialogResult.Ok) {
			ProductionOrder.DisableProduction(_machine);
			GameEvent.Create<ProductionOrdersChanged>(new ProductionOrdersChanged { Machine = _machine });
			UpdateList();
		}
	}

	/// <summary>
	/// Leaves picking mode and redraws the queue without adding an order.
	/// </summary>
	public void OnCancelRecipePick()
	{
		_isPickingNewItem = false;
		productionToggles.SetActive(true);
		chooseProductionHeader.SetActive(false);
		UpdateList();
		GameManager.Tutorial.SetBarkGraphicState("TB_03.8", 5);
	}
	
	/// <summary>
	/// originalIndex is a buffer position. Removals are recorded in one command buffer and played
	/// back at the end together with the change event; one branch returns early to ask for
	/// confirmation.
	/// </summary>
	private void OnDeleteOrder(int originalIndex)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var orders = manager.GetBuffer<ProductionOrder>(_machine);
		var ecb = new EntityCommandBuffer(Allocator.TempJob);

		var order = orders[originalIndex];
		
		// If potion need to delete entries for any linked schematics.
		if (order.Product != Entity.Null) {
			if (order.Schematic != Entity.Null) {
				// Before a schematic potion order is deleted, every processing order its schematic
				// placed on another machine is removed and the entry's machine is cleared.
				var schematic = manager.GetBuffer<ProductionSchematic.ProcessingEntry>(order.Schematic);
				for (int i = 0; i < schematic.Length; i++)
				{
					var unit = schematic[i];
					if (unit.Machine != Entity.Null) {
						// Deletes the stock entry as well as the potion.
						ProductionOrder.DeleteSchematicOrder(unit.Machine, order.Schematic, unit.Ingredient, ecb);
						// The buffers are fetched again after each call because a DynamicBuffer
						// handle is invalidated by structural changes, which that call may cause.
						schematic = manager.GetBuffer<ProductionSchematic.ProcessingEntry>(order.Schematic);
						unit.Machine = Entity.Null;
						schematic[i] = unit;
						orders = manager.GetBuffer<ProductionOrder>(_machine);
					}
				}
			}

			ProductionOrder.BatchDeleteOrder(ecb, _machine, orders, originalIndex);
			orders = manager.GetBuffer<ProductionOrder>(_machine);
		}
		else {
			var links = manager.GetBuffer<SchematicLink>(_machine);
			var linkedSchematics = SchematicLink.GetLinkedSchematics(links, order.SerialNumber, Allocator.TempJob);
			if (linkedSchematics.Length > 0) {
				// The output item is rebuilt with only this machine's process bit, matching how
				// schematic entries refer to processed ingredients.
				var item = order.Item;
				item.Processes.Clear();
				item.Processes.SetBits((int)_process, true);
				var backupProcessor = ProductionSchematic.FindProcessor(item, _machine);
				// If a backup is available, switch it over.
				if (backupProcessor != Entity.Null) {
					foreach (var schematic in linkedSchematics) {
						var data = manager.GetComponentData<ProductionSchematic>(schematic);
						var processor = ProductionSchematic.FindClosestProcessor(manager.GetComponentData<Translation>(data.Cooker), item, _machine);
						var entries = manager.GetBuffer<ProductionSchematic.ProcessingEntry>(schematic);
						// A copy taken before the entries change, so SendOrders receives both the
						// old and the new assignment.
						var oldEntries = new NativeArray<ProductionSchematic.ProcessingEntry>(entries.AsNativeArray(), Allocator.Temp);
						var changed = false;
						for (int i = 0; i < entries.Length; i++) {
							var entry = entries[i];
							if (entry.Ingredient.Equals(item) && entry.Machine == _machine) {
								entry.Machine = processor;
								entries[i] = entry;
								changed = true;
							}
						}
						if (changed) {
							var newEntries = new NativeArray<ProductionSchematic.ProcessingEntry>(entries.AsNativeArray(), Allocator.Temp);
							ProductionSchematic.SendOrders(ecb, schematic, oldEntries, newEntries, true, true);
						}
					}
				}
				else {
					// Otherwise, warn and abort?
					var potions = new NativeHashSet<Entity>(128, Allocator.Temp);
					ProductionSchematic.GetActiveProductsUsingIngredient(item, potions);
					// With no alternative processor and active products using the ingredient, the
					// player is shown which potions need it and asked to confirm; the delete then
					// continues in OnConfirmDeleteIngredient.
					if (!potions.IsEmpty) {
						var message = new StringBuilder();
						message.AppendFormat("<align=left>{0} {1}\n", Localize.GetText("UI/RemoveProcessingOrder"), Localize.GetText("UI/IngredientNeededFor"));
						foreach (var product in potions) {
							var name = manager.GetComponentData<Potion>(product).Name;
							message.Append($"<sprite name=\"SmallBullet\"> {name}\n");
						}
						message.Append("</align>");

						GetComponent<HideOnOutsideClick>().enabled = false;
						World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true, 0);
						GameManager.UIManager.ShowConfirmDialog(Localize.GetText("Production/Delete"), message.ToString(),
							Localize.GetText("UI/Ok"), Localize.GetText("UI/Cancel"), (ConfirmDialogResult result) => OnConfirmDeleteIngredient(result, originalIndex));
						// This early return skips the playback below, so the command buffer and
						// list are released here.
						linkedSchematics.Dispose();
						ecb.Dispose();
						return;
					}
				}
			}
			else 
				DeleteIngredientOrder(originalIndex, ecb, false);

			linkedSchematics.Dispose();
		}

		// The event is queued into the same command buffer so it is played back together with the
		// deletions.
		GameEvent.Create<ProductionOrdersChanged>(ecb, new ProductionOrdersChanged { Machine = _machine });
		ecb.Playback(manager);
		ecb.Dispose();

		UpdateList();
		GameManager.Tutorial.SetBarkGraphicState("TB_03.7", 3);
        GameManager.Tutorial.SetBarkGraphicState("TB_03.8", 5);
	}

	/// <summary>
	/// Restores outside-click hiding and game time; on Ok the ingredient order is deleted and the
	/// affected schematic entries are marked as not linked.
	/// </summary>
	private void OnConfirmDeleteIngredient(ConfirmDialogResult result, int originalIndex)
	{
		GetComponent<HideOnOutsideClick>().enabled = true;
		World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume(0);
		if (result == ConfirmDialogResult.Ok) {
			var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
			var ecb = new EntityCommandBuffer(Allocator.Temp);
			DeleteIngredientOrder(originalIndex, ecb, true);
			ecb.Playback(manager);
		}
	}

	/// <summary>
	/// For each schematic linked to the order's serial number, the first entry that uses this item
	/// on this machine is detached from the machine, and optionally flagged NotLinked; then the
	/// order's links are removed and its deletion is recorded in ecb for the caller to play back.
	/// </summary>
	private void DeleteIngredientOrder(int originalIndex, EntityCommandBuffer ecb, bool markAsNotLinked)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var orders = manager.GetBuffer<ProductionOrder>(_machine);
		var links = manager.GetBuffer<SchematicLink>(_machine);
		var order = orders[originalIndex];

		var linkedSchematics = SchematicLink.GetLinkedSchematics(links, order.SerialNumber, Allocator.TempJob);
		foreach (var schematic in linkedSchematics) {
			var entries = manager.GetBuffer<ProductionSchematic.ProcessingEntry>(schematic);
			var item = orders[originalIndex].Item;
			item.Processes.SetBits((int)_process, true);
			
			for (int i = 0; i < entries.Length; i++) {
				var entry = entries[i];
				if (entry.Ingredient.Equals(item) && entry.Machine == _machine) {
					entry.Machine = Entity.Null;
					if (markAsNotLinked)
						entry.NotLinked = true;
					entries[i] = entry;
					break;
				}
			}
		} 
		SchematicLink.RemoveAllLinks(links, order.SerialNumber);
		ProductionOrder.BatchDeleteOrder(ecb, _machine, orders, originalIndex);

		GameEvent.Create<ProductionOrdersChanged>(ecb, new ProductionOrdersChanged { Machine = _machine });
		UpdateList();
		linkedSchematics.Dispose();

		//Bump production key
		GameManager.Tutorial.SetBarkGraphicState("TB_03.7", 3);
		GameManager.Tutorial.SetBarkGraphicState("TB_03.8", 6);
	}

	/// <summary>
	/// Copies the order, sets its Enabled flag and writes it back, then raises
	/// ProductionOrdersChanged.
	/// </summary>
	private void OnOrderStatusChanged(int index, bool isOn)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var orders = manager.GetBuffer<ProductionOrder>(_machine);
		var order = orders[index];
		order.Enabled = isOn;
		orders[index] = order;
		GameEvent.Create<ProductionOrdersChanged>(new ProductionOrdersChanged { Machine = _machine });
	}

	/// <summary>
	/// Converts the display row to its buffer index before moving; direction -1 is up and 1 is
	/// down.
	/// </summary>
	void OnMoveIndex(int listIndex, int direction)
	{
		var orderIndex = _orders[listIndex].originalIndex;
		ProductionOrder.MoveOrder(_machine, orderIndex, direction);
		GameEvent.Create<ProductionOrdersChanged>(new ProductionOrdersChanged { Machine = _machine });
		UpdateList();
	}

	/// <summary>
	/// Same as OnMoveIndex with int.MinValue as the direction, the most negative step available.
	/// </summary>
	void OnMoveToTop(int listIndex)
	{
		var orderIndex = _orders[listIndex].originalIndex;
		ProductionOrder.MoveOrder(_machine, orderIndex, int.MinValue);
		GameEvent.Create<ProductionOrdersChanged>(new ProductionOrdersChanged { Machine = _machine });
		UpdateList();
	}

	/// <summary>
	/// Same as OnMoveIndex with int.MaxValue as the direction, the most positive step available.
	/// </summary>
	void OnMoveToBottom(int listIndex)
	{
		var orderIndex = _orders[listIndex].originalIndex;
		ProductionOrder.MoveOrder(_machine, orderIndex, int.MaxValue);
		GameEvent.Create<ProductionOrdersChanged>(new ProductionOrdersChanged { Machine = _machine });
		UpdateList();
	}
}
