/*
 * Represents one unit row inside a filter group. It shows the owner's stock count, a crate or
 * barrel sprite and the highlighted name, and it toggles selection. It shows a delete button only
 * while stock is above zero and forwards hover and delete to its owning element.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class InventoryFilterItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject buttonSelectedOn;
    public GameObject buttonSelectedOff;
    public TextMeshProUGUI text;
    public GameObject deleteButton;

    public bool isSelected;

	private string _itemName;

    private InventoryFilterElement _owner;

    public InventoryUnit unit;

    public void Initialize(InventoryFilterElement owner_, string name_, bool selection_, InventoryUnit unit_)
    {
        _owner = owner_;
		unit = unit_;
        _itemName = name_;

		deleteButton.SetActive(_owner.CheckItem(unit) > 0);
		// Initialization ends by reporting to the owner, which ignores the call while it is still
		// loading.
		OnClickFilter(selection_);
    }

    public void OnClickFilter(bool value)
    {
        isSelected = value;
        buttonSelectedOn.SetActive(isSelected);
        buttonSelectedOff.SetActive(!isSelected);
        text.SetText(BuildText());
		// The owner is told about every change, including changes pushed from the group button,
		// which the owner skips while _isSelecting is set.
		_owner.OnFilterItemClicked();
    }

	public void OnClickDelete()
	{
        _owner.OnDeleteItemClicked(unit);
	}

    public void Refresh()
    {
		deleteButton.SetActive(_owner.CheckItem(unit) > 0);
		text.SetText(BuildText());
    }

    private string BuildText()
    {
        // The result looks like "10 <sprite name=barrel> name", with a crate sprite for crate
        // units.
        string sprite = "barrel";
		if (unit.IsCrate) sprite = "crate";
		return _owner.CheckItem(unit).ToString() + " <sprite name=" + sprite + "> " + _owner.HighlightText(_itemName, isSelected);
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		// The owner is null until Initialize runs, so pointer events before that do nothing.
		if (_owner != null)
		{
			_owner.ShowHoverPopup(unit);
		}
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		if (_owner != null)
		{
			_owner.HideHoverPopup();
		}
	}
}
