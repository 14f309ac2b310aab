/*
 * Lists the unlocked bottle styles as clickable elements and tracks which one is selected.
 * SelectedIndex is the element's position in the list. PartIndex is the style's position in the
 * full sequence passed to SetContent, with locked styles counted. For example, with A locked and
 * B, C unlocked, B is element 0 and part 1. Outside callers receive part indices: from
 * SetContent's return value, and through OnStyleSelected on a click (-1 when a selection is
 * cleared).
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BottlePartScrollView : MonoBehaviour
{
    /// <summary>
    /// When true, the list may have nothing selected and clicking the selected element deselects
    /// it.
    /// </summary>
    public bool allowEmptySelection;
    public int SelectedIndex { get; private set; }

    public int SelectedPartIndex
    {
        get
        {
            if (SelectedIndex < 0 || SelectedIndex >= _elements.Count)
                return -1;
            return _elements[SelectedIndex].PartIndex;
        }
    }

    public RectTransform layout;
    public GameObject elementPrefab;
    
    private List<ProductViewListElement> _elements = new List<ProductViewListElement>();
    private List<string> _names;

    private BottleLibrary _library;
    
    public Action<int> OnStyleSelected;

    public int NumElements => _elements.Count;
    
    /// <summary>
    /// Rebuilds the elements and selects the style whose NameKey equals selectedKey. If none
    /// matches, a list that must have a selection picks its first element.
    /// </summary>
    public int SetContent(IEnumerable<IBottleStyle> styles, string selectedKey, BottleLibrary library)
    {
        _library = library;
        
        foreach (Transform child in layout)
        {
            Destroy(child.gameObject);
        }
        _elements.Clear();

        int currentIndex = 0;
        int currentPartIndex = 0;
        SelectedIndex = -1;
        foreach (IBottleStyle style in styles)
        {
            // Locked styles still advance the part counter so part indices stay aligned with the
            // caller's style list.
            if (!library.IsUnlocked(style.NameKey))
            {
                currentPartIndex++;
                continue;
            }
            
            if (style.NameKey == selectedKey)
                SelectedIndex = currentIndex;

            AddElement(currentIndex++, currentPartIndex++, style.NameKey);
        }

        SetInitialSelection();

        return SelectedPartIndex;
    }

    /// <summary>
    /// Matches by part index; when nothing matches, SelectedIndex stays -1 and every element is
    /// shown unselected.
    /// </summary>
    public void SetSelection(int partIndex)
    {
        SelectedIndex = -1;
        
        for (int i = 0; i < _elements.Count; ++i)
        {
            ProductViewListElement element = _elements[i];

            element.SetSelected(element.PartIndex == partIndex);
            if (element.PartIndex == partIndex)
                SelectedIndex = i;
        }
    }

    private void AddElement(int index, int partIndex, string name)
    {
        ProductViewListElement element = Instantiate(elementPrefab).GetComponent<ProductViewListElement>();
        element.transform.SetParent(layout, false);

        // The element's index equals its list position, which is the value OnElementClicked
        // receives back.
        element.Index = index;
        
        element.SetPart(partIndex, name, Localize.GetText("BottleStyle/"+name));
        element.OnClick = OnElementClicked;
        _elements.Add(element);
        
        BottleData.BottleAlchemyDataEntry data = _library.GetPartData(name);

        // Tooltip shows the price per crate divided by the configured crate size, with the quality
        // text.
        float cost = data.PricePerBatch / GameManager.Config.alchemy.potionCrateSize;
        string qualityModText = "";
        // Base quality is shown when non-zero; otherwise a non-zero modifier is shown as a
        // multiplier, e.g. 1.5 gives "1.5x"; otherwise the text is empty.
        if (data.BaseQuality != 0)
            qualityModText = data.BaseQuality.ToString();
        else if(data.QualityModifier != 0)
            qualityModText = data.QualityModifier + "x";

        element.GetComponent<Tooltip>().SetText(string.Format(Localize.GetText("UI/ProductCreation/ContainerOption/Tooltip"), cost, qualityModText), null, TMPro.TextAlignmentOptions.Center);
    }

    private void SetInitialSelection()
    {
        if (!allowEmptySelection)
        {
            // An unmatched key (-1) is clamped to 0, selecting the first element.
            SelectedIndex = Mathf.Clamp(SelectedIndex, 0, _elements.Count - 1);
            _elements[SelectedIndex].SetSelected(true);
        }
        else
        {
            if (SelectedIndex != -1)
            {
                SelectedIndex = Mathf.Clamp(SelectedIndex, 0, _elements.Count - 1);
                _elements[SelectedIndex].SetSelected(true);
            }
            else
            {
                foreach (ProductViewListElement element in _elements)
                {
                    element.SetSelected(false);
                }
            }
        }
    }

    private void OnElementClicked(int index)
    {
        // Clicking a new element moves the highlight and reports its part index. Clicking the
        // selected one deselects it only when empty selection is allowed, and reports -1.
        if (index != SelectedIndex)
        {
            if (SelectedIndex != -1)
                _elements[SelectedIndex].SetSelected(false);
            _elements[index].SetSelected(true);
            SelectedIndex = index;
            OnStyleSelected?.Invoke(_elements[SelectedIndex].PartIndex);
            AudioEvent(_elements[index], true);
        }
        else
        {
            if (allowEmptySelection)
            {
                _elements[SelectedIndex].SetSelected(false);
                SelectedIndex = -1;
                OnStyleSelected?.Invoke(-1);
                AudioEvent(_elements[index], false);
            }
        }
    }

    private void AudioEvent(ProductViewListElement element, bool on)
    {
        // Only elements named "Fillings", "Labels" or "Embosses" make a sound; a label turned on
        // plays "ui_label_option_on".
        string eventType = GetEventType(element);
        if (eventType != string.Empty)
            AudioManager.PlayAudio("ui_"+ eventType + "_option_" + GetEventToggle(on), gameObject);
    }

    private string GetEventType(ProductViewListElement element)
    {
        if (element.elementName == "Fillings")
        {
            return "filling";
        }

        if (element.elementName == "Labels" || element.elementName == "Embosses")
        {
            return "label";
        }

        return string.Empty;
    }

    private string GetEventToggle(bool on)
    {
        return on ? "on" : "off";
    }
}
