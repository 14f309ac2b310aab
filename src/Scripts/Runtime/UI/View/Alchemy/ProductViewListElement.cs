/*
 * A selectable list entry that shows a localized label, swaps its selection sprite, and reports
 * clicks through OnClick.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ProductViewListElement : MonoBehaviour
{
    public Image selectionIcon;
	public Sprite normalIcon;
	public Sprite selectedIcon;
    public string elementName;
    public Action<int> OnClick;
    
    public int Index { get; set; }
    public int PartIndex { get; set; }

    public void SetPart(int partIndex, string name, string localizedName)
    {
        PartIndex = partIndex;
        elementName = name;
        
        //set text
        GetComponentInChildren<TextMeshProUGUI>().text = localizedName;
    }

    public void SetSelected(bool selected)
    {
        selectionIcon.sprite = selected ? selectedIcon : normalIcon;
        // With no normal sprite, the icon is hidden while unselected instead of showing an empty
        // image.
        if (normalIcon == null)
            selectionIcon.gameObject.SetActive(selected);
    }

    public void OnButtonClick()
    {
        // Reports Index, not PartIndex.
        OnClick?.Invoke(Index);
    }
}
