/*
 * Renders one selectable ingredient row for a selection panel, showing the name, the available
 * count and the storage target. An empty ingredient id produces a "None" row with no icon or
 * target button. The target button opens a modal StorageTargetDialog. Its completion handler
 * releases the dialog, undoes the pause, the modal mode and the disabled outside-click hiding, and
 * on a valid result saves the targets and redraws the row.
 */
using System;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class CultivatorIngredientListElement : MonoBehaviour, ISelectionElement
{
	public IngredientIcon icon;
	public TextMeshProUGUI ingredientName;
	public StorageTargetButton storageTargetButton;
	public TextMeshProUGUI storageTargetNumber;

	public bool Initialized { get; set; }
	public Action<ISelectionElement> OnSelected { get; set; }

	public struct ElementData
	{
		public Guid prefabId;
		public Guid ingredientId;
		public int numAvailable;
	}

	ElementData _data;
	SelectionPanel _panel;

	public void Initialize(SelectionPanel panel, object data)
	{
		_panel = panel;
		_data = (ElementData)data;

		if (_data.ingredientId == Guid.Empty)
		{
			icon.gameObject.SetActive(false);
			ingredientName.text = Localize.GetText("CabinetPanel/None");
			storageTargetButton.gameObject.SetActive(false);
			return;
		}

		icon.gameObject.SetActive(true);
		var iconData = Database.GetItem<Database.Ingredient>(_data.ingredientId);
		icon.SetIngredient(new Ingredient() { Id = _data.ingredientId }, IngredientGroupIconState.Normal);
		// The label is the localized name followed by the available count in parentheses, e.g. 3
		// units gives "... (3)".
		ingredientName.text = $"{iconData.LocalizedName} ({_data.numAvailable})";

		UpdateStorageTarget();

		// Tutorial code
		RectTransform rt = icon.GetComponent<RectTransform>();

		// Registers the icon rect for a tutorial step's graphic and sets that bark's graphic
		// state.
		if (rt != null)
		{
			GameManager.Tutorial.Graphics.AddGraphicRect("TB_04B.5", "ingredient", rt);
			GameManager.Tutorial.SetBarkGraphicState("TB_04B.5", 3);
		}
	}

	void UpdateStorageTarget()
	{
		storageTargetButton.gameObject.SetActive(true);
		var unit = InventoryUnit.MakeIngredient(_data.ingredientId);
		int target = StorageTarget.GetTarget(unit);
		storageTargetNumber.text = target > 0 ? target.ToString() : "-";
		storageTargetButton.button.onClick.RemoveAllListeners();
		// Listeners are cleared first so repeated updates do not stack. The lambda captures the
		// target read now, which the dialog shows as its starting number.
		storageTargetButton.button.onClick.AddListener(() => { OnStorageTargetButton(target); });

		CanvasGroup canvasGroup = GetComponent<CanvasGroup>();

		if (target > 0)
		{
			NPCDeliverItems deliverSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>();
			NativeArray<Entity> inventories = deliverSystem.warehouseAndOutputsInventoriesQuery.ToEntityArray(Allocator.Temp);
			NativeList<Entity> workerInventories = new NativeList<Entity>(128, Allocator.Temp);
			deliverSystem.GetWorkerInventories(ref workerInventories);

			// Stock counts units in warehouse and output inventories plus those carried by
			// workers. For example, 12 stored and 8 carried against a target of 20 reaches the
			// target, which dims the row to half alpha and adds a skip tooltip.
			int numUnits = Inventory.GetNumUnitsInInventories(unit, inventories);
			numUnits += Inventory.GetNumUnitsInInventories(unit, (NativeArray<Entity>)workerInventories);

			storageTargetButton.SetTargetReached(numUnits >= target);

			if (numUnits >= target)
			{
				canvasGroup.alpha = 0.5f;
				GetComponent<Tooltip>().SetText(Localize.GetText("Production/SkipNotification"), null, TextAlignmentOptions.Center);
				return;
			}

			canvasGroup.alpha = 1f;
			GetComponent<Tooltip>().SetText(null, null, TextAlignmentOptions.Center);
			return;
		}

		storageTargetButton.SetTargetReached(false);
		canvasGroup.alpha = 1f;
		GetComponent<Tooltip>().SetText(null, null, TextAlignmentOptions.Center);
	}

	public void OnClick()
	{
		GameManager.UIManager.ledgerPanel.ingredientsPanel.UpdateElements(true);
		OnSelected?.Invoke(this);
	}

	void OnStorageTargetButton(int target)
	{
		World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);
		// Outside-click hiding on the selection panel is turned off while the modal dialog is open
		// and turned back on in OnStorageTargetUpdated.
		_panel.GetComponent<HideOnOutsideClick>().enabled = false;
		GameManager.UIManager.SetModalDialogMode(true);
		var dialog = Addressables.InstantiateAsync("UI/StorageTargetDialog").WaitForCompletion().GetComponent<StorageTargetDialog>();
		dialog.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
		var unit = InventoryUnit.MakeIngredient(_data.ingredientId);
		dialog.SetSelectedItems(null, unit);
		dialog.OnComplete = OnStorageTargetUpdated;
		dialog.number.text = target.ToString();
	}

	void OnStorageTargetUpdated(StorageTargetDialog dialog, bool isValid, StorageTargetDialog.Result result)
	{
		// The dialog came from Addressables.InstantiateAsync, so it is released through
		// Addressables rather than destroyed.
		Addressables.ReleaseInstance(dialog.gameObject);
		GameManager.UIManager.SetModalDialogMode(false);
		_panel.GetComponent<HideOnOutsideClick>().enabled = true;
		World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();

		if (isValid)
		{
			StorageTarget.SetTargets(result);
			UpdateStorageTarget();
		}
	}

	public GameObject GetGameObject()
	{
		return gameObject;
	}
}
