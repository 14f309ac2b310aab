/*
 * Drives one group row of the inventory filter panel. Initialize configures the row from
 * InventoryFilterData: separator rows show only the separator panel, and the all, room-content and
 * adjacent-content rows mirror the panel's automatic filter. Ingredient-group rows spawn one
 * InventoryFilterItem per displayable unit, each selected according to the panel's saved filter.
 * Child clicks come back through OnFilterItemClicked, which recomputes the group's selection and
 * saves through the panel. Deletion goes through a modal dialog that removes stock from the
 * owner's first inventory entity and then refreshes the panel.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Unity.Entities;

public class InventoryFilterElement : MonoBehaviour
{
    public GameObject mainPanel;
    public GameObject separatorPanel;
    public GameObject itemPrefab;

    public RectTransform contentLayout;

    public Button buttonSelectedOn;
    public Button buttonSelectedOff;

	private List<InventoryFilterItem> _filterItems = new List<InventoryFilterItem>();
    private bool _isSelected;
	/// <summary>
	/// Set while a group-level click pushes its value into every child, so the children's callbacks
	/// into OnFilterItemClicked return early and the group saves only once.
	/// </summary>
	private bool _isSelecting;
    /// <summary>
    /// True for the whole of Initialize, because each child's Initialize calls back into
    /// OnFilterItemClicked; that callback must not change the automatic filter or save while the
    /// row is being built.
    /// </summary>
    private bool _isLoading;

    public Button buttonOpenedOn;
    public Button buttonOpenedOff;
    private bool _isOpened;
    private bool _groupFound;
    public TextMeshProUGUI text;
    private InventoryFilterPanel InventoryFilterPanel;
	private InventoryFilterData _data;

	/// <summary>
	/// Keeps the unit chosen for deletion between opening the dialog and its OnDelete callback.
	/// </summary>
	private InventoryUnit _deleteUnit;

    public bool IsSelected => _isSelected;
    public InventoryFilterData Data => _data;
    public List<InventoryFilterItem> FilterItems => _filterItems;

    public void Initialize(InventoryFilterPanel owner_, InventoryFilterData data_)
    {
        _isLoading = true;

        InventoryFilterPanel = owner_;
        _data = data_;
        mainPanel.SetActive(_data.group.groupType != InventoryFilterGroupType.separator);
        separatorPanel.SetActive(_data.group.groupType == InventoryFilterGroupType.separator);
        buttonOpenedOn.gameObject.SetActive(false);
        // The expand arrow is shown only for groups that have items, and the row starts collapsed.
        buttonOpenedOff.gameObject.SetActive(_data.items.Count > 0);

        foreach (Transform child in contentLayout)
            Destroy(child.gameObject);

        if (_data.group.groupType == InventoryFilterGroupType.all)
        {
			// The "all" row counts as selected exactly when the panel's filter is empty.
			_isSelected = InventoryFilterPanel.IsFilterEmpty();
			CheckSelectedButtons();
		}
        else if (_data.group.groupType == InventoryFilterGroupType.roomcontent)
        {
			foreach (Transform child in contentLayout)
				Destroy(child.gameObject);

			_isSelected = InventoryFilterPanel.GetAutomaticFilterType() == Inventory.AutomaticFilterType.RoomContent;
			CheckSelectedButtons();
		}
		else if (_data.group.groupType == InventoryFilterGroupType.adjacentcontent)
		{
			foreach (Transform child in contentLayout)
				Destroy(child.gameObject);

			_isSelected = InventoryFilterPanel.GetAutomaticFilterType() == Inventory.AutomaticFilterType.AdjacentContent;
			CheckSelectedButtons();
		}
		else if (_data.group.groupType != InventoryFilterGroupType.separator)
        {
            text.SetText(GroupName());
            InventoryFilters filter = InventoryFilters.all;
            // Three cases set the initial state. A group absent from the saved filter gets every
            // item selected. A group present with items uses a per-item ItemFound check. A group
            // present without items gets every item deselected.
            if (InventoryFilterPanel.GroupFound(_data.group.id, data_.group.groupType))
            {
                if (InventoryFilterPanel.GroupHasItems(_data.group.id, data_.group.groupType))
                {
                    _isSelected = true;
                    filter = InventoryFilters.list;
                }
                else
                {
                    _isSelected = false;
					filter = InventoryFilters.none;
				}
			}
            else
            {
                _isSelected = true;
                filter = InventoryFilters.all;
            }

			CheckSelectedButtons();

			for (int i = 0; i < _data.items.Count; i++)
            {
				InventoryFilterItem newItem = Instantiate(itemPrefab, contentLayout).GetComponent<InventoryFilterItem>();
                if(newItem != null)
                {
					string itemName = "";
					// Ingredient names come from the id and processes; mixture and potion names
					// come from the component on the entity held by the inventory database entry
					// for the unit.
					if (_data.items[i].Type == InventoryUnitType.Ingredient)
					{
						Database.GetItem<Database.Ingredient>(_data.items[i].ItemId);
						Ingredient newIngredient = new Ingredient(_data.items[i].ItemId, _data.items[i].Processes);
						itemName = newIngredient.GetDescription();
					}
					else if (_data.items[i].Type == InventoryUnitType.Item)
					{
						EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
						if (_data.items[i].ItemType == InventoryItemType.Mixture)
						{
							InventoryDatabaseEntry inventory = Inventory.Database.GetUnit(_data.items[i].ItemId);
							Mixture ownerEntityData = entityManager.GetComponentData<Mixture>(inventory.entity);
							itemName = ownerEntityData.Name.ToString();

						}
						else if (_data.items[i].ItemType == InventoryItemType.Potion)
						{
							InventoryDatabaseEntry inventory = Inventory.Database.GetUnit(_data.items[i].ItemId);
							Potion ownerEntityData = entityManager.GetComponentData<Potion>(inventory.entity);
							itemName = ownerEntityData.Name.ToString();
						}
					}

					// Units that end up with no name, such as other unit types, are never
					// initialized or added to _filterItems, so they play no part in the group's
					// selection.
					if (itemName != "")
					{
						bool state = true;
						if (filter == InventoryFilters.all)
						{
							state = true;
                        }
						else if (filter == InventoryFilters.none)
						{
							state = false;
						}
						else if (filter == InventoryFilters.list)
						{
							state = InventoryFilterPanel.ItemFound(_data.items[i]);
						}

                        newItem.Initialize(this, itemName, state, _data.items[i]);
						_filterItems.Add(newItem);
					}
				}
                
            }
        }

        _isLoading = false;
    }

	public void OnFilterItemClicked()
	{
		if (_isLoading) return;
		if (_isSelecting) return;

		// The group is selected if any child is selected; for example, one of three selected gives
		// true. With no children the previous value is kept.
		if (_filterItems.Count > 0)
		{
			bool _tmpFilter = false;
			for (int i = 0; i < _filterItems.Count; i++)
			{
				if (_filterItems[i].isSelected)
				{
					_tmpFilter = true;
					break;
				}
			}

			_isSelected = _tmpFilter;
		}

		// Any manual item change switches the panel away from the automatic filters before saving.
		InventoryFilterPanel.OnAutomaticFilterTypeChanged(InventoryFilterGroupType.none);
        CheckSelectedButtons();
        InventoryFilterPanel.Save();
    }

    public void OnSelectionButtonClick(bool value)
	{
		_isSelected = value;
		_isSelecting = true;

		// The automatic rows only switch the panel's automatic filter type and do not save here.
		// Group rows set every child to the value and then save once.
		if(_data.group.groupType == InventoryFilterGroupType.all || _data.group.groupType == InventoryFilterGroupType.roomcontent || _data.group.groupType == InventoryFilterGroupType.adjacentcontent)
		{
			InventoryFilterPanel.OnAutomaticFilterTypeChanged(_data.group.groupType);
			CheckSelectedButtons();
		}
		else
		{
			InventoryFilterPanel.OnAutomaticFilterTypeChanged(InventoryFilterGroupType.none);
			for (int i = 0; i < _filterItems.Count; i++)
			{
				_filterItems[i].OnClickFilter(value);
			}

			_isSelecting = false;

			CheckSelectedButtons();
			InventoryFilterPanel.Save();
		}
	}

    public void SetSelected(bool selected)
    {
        _isSelected = selected;
        CheckSelectedButtons();
    }

    private void CheckSelectedButtons()
    {
        buttonSelectedOn.gameObject.SetActive(_isSelected);
        buttonSelectedOff.gameObject.SetActive(!_isSelected);
        // The label is rebuilt here because its highlight depends on _isSelected.
        text.SetText(GroupName());
    }

    public void OnOpenedButtonClicked(bool value)
    {
        _isOpened = value;
        buttonOpenedOn.gameObject.SetActive(_isOpened);
        buttonOpenedOff.gameObject.SetActive(!_isOpened);
        contentLayout.gameObject.SetActive(_isOpened);

        // The panel is asked to re-lay out after the item list is shown or hidden.
        InventoryFilterPanel.UpdateLayout();
    }

    /// <summary>
    /// Counts stock of a unit in the first entity of the owner's InventoryEntities buffer, summing
    /// all stacks with the same id and processes value; stacks of 4 and 6 give 10.
    /// </summary>
    public int CheckItem(InventoryUnit unit)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity inventoryEntity = entityManager.GetBuffer<Inventory.InventoryEntities>(InventoryFilterPanel.OwnerEntity)[0].Value;

        DynamicBuffer<InventoryUnit> items = entityManager.GetBuffer<InventoryUnit>(inventoryEntity);
        int instocked = 0;
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i].ItemId == unit.ItemId && items[i].Processes.Value == unit.Processes.Value)
            {
                instocked += items[i].StackCount;
            }
        }

        return instocked;
	}

	public void OnDeleteItemClicked(InventoryUnit unit)
	{
		// Click-to-hide is disabled while the dialog is open and re-enabled in OnDelete.
		InventoryFilterPanel.clickHide.enabled = false;
		_deleteUnit = unit;
		GameManager.UIManager.SetModalDialogMode(true);
		// The dialog is loaded synchronously through WaitForCompletion, so its fields can be set
		// right away.
		StorageTargetDialog dialog = Addressables.InstantiateAsync("UI/DeleteGoodsDialog").WaitForCompletion().GetComponent<StorageTargetDialog>();
		dialog.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
		dialog.OnComplete = OnDelete;
		// Both the prefilled number and the maximum are the current stock, so the dialog starts at
		// deleting everything.
		dialog.number.text = CheckItem(unit).ToString();
		dialog.infoText.SetText(unit.GetDescription(false));
		dialog.maximumValue = CheckItem(unit);
		dialog.allowTwoDigits = true;
	}

	private void OnDelete(StorageTargetDialog dialog, bool isValid, StorageTargetDialog.Result result)
	{
		// The dialog is released and modal mode is ended whatever the outcome. Units are removed
		// only when the dialog reports a valid result, and the panel refreshes either way.
		Addressables.ReleaseInstance(dialog.gameObject);
		GameManager.UIManager.SetModalDialogMode(false);
		if (isValid)
		{
			Inventory.RemoveItems(World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<Inventory.InventoryEntities>(InventoryFilterPanel.OwnerEntity)[0].Value, _deleteUnit, result.Target);
		}

		InventoryFilterPanel.Refresh();
		InventoryFilterPanel.clickHide.enabled = true;
    }

    private string GroupName()
    {
        // An explicit group name takes precedence. Otherwise the raw or processed word, which
        // stays empty for other types, is combined with the localized name of the ingredient group
        // with this id. Spanish tables put the group name first.
        if(_data.group.name == "")
        {
            string txt = "";
			switch (_data.group.groupType)
			{
				case InventoryFilterGroupType.raw:
                    txt = Localize.GetText("InventoryFilter/Raw");
					break;
				case InventoryFilterGroupType.processed:
					txt = Localize.GetText("InventoryFilter/Processed");
					break;
			}

			Database.IngredientGroup group = Database.GetItem<Database.IngredientGroup>(_data.group.id);
			if (Localize.GetLoadedTableCode() == "es-ES" || Localize.GetLoadedTableCode() == "es-US")
				return HighlightText(group.LocalizedName + " " + txt, _isSelected);
			else
				return HighlightText(txt + " " + group.LocalizedName, _isSelected);
		}

        return HighlightText(_data.group.name, _isSelected);
    }

    public string HighlightText(string original, bool selected)
    {
        // Selected text is dark and bold; unselected text is grey.
        if (selected) return "<color=#282829><b>" + original + "</b></color>";
        return "<color=#626160>" + original + "</color>";
    }

    public void ShowHoverPopup(InventoryUnit unit)
    {
        InventoryFilterPanel.ShowPopup(unit);
    }

    public void HideHoverPopup()
    {
        InventoryFilterPanel.HidePopup();
    }
}
