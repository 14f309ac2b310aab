/*
 * Keeps a category filter in step with a row of toggles paired by index with filters, and reports
 * user changes through OnFilterChanged.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class PotionCategoryFilter : MonoBehaviour
{
    public ToggleGroup toggleGroup;
    public Toggle[] toggles;

    public PotionCategory[] filters;

    public Action<PotionCategory> OnFilterChanged;

    public PotionCategory ActiveFilter
    {
        set
        {
            _activeFilter = value;
            for (int i = 0; i < filters.Length; ++i)
            {
                // Uses the no-notify setter, so setting ActiveFilter from code raises no event; a
                // value not in filters switches every toggle off.
                toggles[i].SetIsOnWithoutNotify(filters[i] == value);
            }
        }
        get
        {
            return _activeFilter;
        }
    }

    PotionCategory _activeFilter;

    void Start()
    {
        for (int i = 0; i < filters.Length; ++i)
        {
            // Copied to a local so each listener captures its own category instead of the shared
            // loop index.
            var category = filters[i];
            toggles[i].onValueChanged.AddListener((bool isOn) => OnFilterToggle(isOn, category));
        }
    }

    void OnFilterToggle(bool isOn, PotionCategory category)
    {
        if (isOn)
            _activeFilter = category;
        else
            _activeFilter = PotionCategory.None;

        OnFilterChanged?.Invoke(_activeFilter);
    }
}
