/*
 * A single-selection list of id-labelled elements made from a prefab under layout, with the choice
 * held in SelectedId and changes reported through OnItemSelected. allowEmptySelection decides two
 * things: whether clicking the selected element deselects it, and whether SetSelection falls back
 * to the first element. Disabled blocks clicks only; SetSelection and the content methods still
 * work while it is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class MarketingScrollView : MonoBehaviour
{
    public bool allowEmptySelection;
    public RectTransform layout;
    public GameObject elementPrefab;

    public Guid SelectedId { get; set; }
    public bool Disabled { get; set; } = false;
    
    public Action<Guid> OnItemSelected;

    private List<LaunchMarketingListElement> _elements = new List<LaunchMarketingListElement>();

    /// <summary>
    /// names and tooltips are read by the same index as ids, so they need at least as many entries.
    /// The element list is cleared at once, while Unity's Destroy removes the old child objects
    /// later.
    /// </summary>
    public Guid SetContent(List<Guid> ids, List<string> names, List<string> tooltips, Guid selected)
    {
        foreach (var child in layout)
        {
            Destroy(((Transform)child).gameObject);
        }
        _elements.Clear();

        for (int i = 0; i < ids.Count; ++i)
        {
            var element = AddElement(ids[i], names[i]);
            if (tooltips != null)
            {
                element.SetTooltip(tooltips[i]);
            }
        }
        
        SelectedId = selected;
        SetSelection();

        return SelectedId;
    }

    public bool ContainsElement(Guid id)
    {
        return _elements.Exists(e => e.Id == id);
    }

    public LaunchMarketingListElement GetElement(Guid id)
    {
        return _elements.Find(e => e.Id == id);
    }

    public void RemoveElement(Guid id)
    {
        for (int i = 0; i < _elements.Count; ++i)
        {
            if (_elements[i].Id == id)
            {
                Destroy(_elements[i].gameObject);
                _elements.RemoveAt(i);
                break;
            }
        }

        if (SelectedId == id)
        {
            SelectedId = Guid.Empty;
            SetSelection();
        }
    }

    public LaunchMarketingListElement AddElement(Guid id, string name)
    {
        var go = Instantiate(elementPrefab);
        LaunchMarketingListElement element = go.GetComponent<LaunchMarketingListElement>();
        element.transform.SetParent(layout, false);
        
        element.SetItem(id, name);
        element.OnClick = OnElementClicked;

        _elements.Add(element);

        return element;
    }

    /// <summary>
    /// When the id is not found among the elements, it is reset to empty and OnItemSelected fires.
    /// That is the only case in which this method notifies the listener.
    /// </summary>
    public void SetSelection()
    {
        if (!allowEmptySelection)
        {
            if (SelectedId == Guid.Empty && _elements.Count > 0)
            {
                SelectedId = _elements[0].Id;
            }
        }

        bool found = false;
        foreach (var element in _elements)
        {
            element.SetSelected(element.Id == SelectedId);
            if (element.Id == SelectedId)
            {
                found = true;
            }
        }

        if (!found && SelectedId != Guid.Empty)
        {
            SelectedId = Guid.Empty;
            OnItemSelected?.Invoke(SelectedId);
        }
    }

    private void OnElementClicked(Guid id)
    {
        if (Disabled)
        {
            return;
        }
        
        // Clicking the selected element deselects it only when empty selection is allowed;
        // otherwise the click does nothing and no callback fires.
        if (id == SelectedId)
        {
            if (allowEmptySelection)
            {
                id = Guid.Empty;
            }
            else
            {
                return;
            }
        }

        SelectedId = id;
        foreach (var element in _elements)
        {
            element.SetSelected(element.Id == SelectedId);
        }
        OnItemSelected?.Invoke(SelectedId);
    }
}
