/*
 * A selectable list entry that holds a Guid and shows a name, and that reports its Id through
 * OnClick when OnButtonClick runs.
 */
using System;
using BovineLabs.Event.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LaunchMarketingListElement : MonoBehaviour
{
    public Image selectionIcon;
    public Sprite normalIcon;
    public Sprite selectedIcon;

    public TextMeshProUGUI text;

    public Guid Id { get; set; }

    public Action<Guid> OnClick;

    public void SetItem(Guid id, string localizedName)
    {
        Id = id;
        // This writes to the first TextMeshProUGUI found on this object or its children, which
        // need not be the text field.
        GetComponentInChildren<TextMeshProUGUI>().text = localizedName;
    }

    public void SetEnabled(bool enabled)
    {
        GetComponent<Button>().interactable = enabled;
    }

    public void SetTooltip(string tooltip)
    {
        GetComponent<Tooltip>().SetText(tooltip, null, TextAlignmentOptions.Center);
    }

    public void SetSelected(bool selected)
    {
        selectionIcon.sprite = selected ? selectedIcon : normalIcon;

        // When no normal icon is set, the icon is shown only while the entry is selected.
        if (normalIcon == null)
            selectionIcon.gameObject.SetActive(selected);
    }

    public void OnButtonClick()
    {
        OnClick?.Invoke(Id);
    }
}
