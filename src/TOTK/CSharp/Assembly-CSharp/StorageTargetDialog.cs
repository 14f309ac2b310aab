/*
 * Shows a dialog for setting a storage target on the selected inventory items. The caller passes
 * the items through SetSelectedItems, which builds a list of selection modes suited to ingredients
 * or potions and spawns one grouped toggle per mode. The number field cycles between 1 and a digit
 * limit, and 0 is shown as an infinity sprite meaning no target. Accept or Cancel reports the
 * count, the items and the mode of the checked toggle through OnComplete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Unity.Entities;
using System.Linq;

public class StorageTargetDialog : MonoBehaviour
{
    public TextMeshProUGUI title;
    public TextMeshProUGUI infoText;
    public TextMeshProUGUI number;
    public RectTransform selectionLayout;
    public int minimumValue;
    public int maximumValue;
    public bool allowTwoDigits;

    /// <summary>
    /// Receives the dialog, whether it was accepted, and the result.
    /// </summary>
    public Action<StorageTargetDialog, bool, Result> OnComplete;

    HashSet<InventoryUnit> _items;
    List<StorageTargetSelection> _selections = new List<StorageTargetSelection>();
    List<Toggle> _toggles = new List<Toggle>();

    // Start is called before the first frame update
    void Start()
    {
        AudioManager.PlayAudio("ui_event_window_appeared", gameObject);

        // Shows a starting text of "0" as the infinity sprite, matching how the buttons display
        // zero.
        if (number.text == "0")
        {
            number.text = "<sprite name=\"Infinity\">";
        }
    }

    public void SetSelectedItems(HashSet<InventoryUnit> items, InventoryUnit clickedItem)
    {
        // A null or empty selection falls back to a one-item set holding the clicked item.
        if (items != null && items.Count > 0)
        {
            _items = items;
        }
        else
        {
            _items = new HashSet<InventoryUnit>() { clickedItem };
        }

        if (selectionLayout != null)
        {
            if (clickedItem.Type == InventoryUnitType.Ingredient)
            {
                AddIngredientSelections(_items, clickedItem);
            }
            else
            {
                AddPotionSelections(_items, clickedItem);
            }

            CreateSelectionMenu();
        }
    }

    /// <summary>
    /// Always adds three modes in fixed order: this potion, its category, and all potions.
    /// </summary>
    void AddPotionSelections(HashSet<InventoryUnit> items, InventoryUnit clickedItem)
    {
        _selections.Add(new StorageTargetSelection
        {
            SelectionMode = StorageTargetSelectionMode.Single,
            Description = Localize.GetText("Production/StorageTarget/ThisPotion"),
            Item = clickedItem,
        });

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var entity = Inventory.Database.GetUnit(clickedItem.ItemId).entity;
        var potion = entityManager.GetComponentData<Potion>(entity);
        _selections.Add(new StorageTargetSelection
        {
            SelectionMode = StorageTargetSelectionMode.PotionCategory,
            Description = Localize.GetText($"Production/StorageTarget/PotionCategory/{potion.Category}"),
        });

        _selections.Add(new StorageTargetSelection
        {
            SelectionMode = StorageTargetSelectionMode.AllPotions,
            Description = Localize.GetText("Production/StorageTarget/AllPotions"),
        });
    }

    void AddIngredientSelections(HashSet<InventoryUnit> items, InventoryUnit clickedItem)
    {
        // More than one item offers "selected ingredients"; otherwise the first choice is "this
        // ingredient".
        if (items.Count > 1)
        {
            _selections.Add(new StorageTargetSelection
            {
                SelectionMode = StorageTargetSelectionMode.AllSelected,
                Description = Localize.GetText("Production/StorageTarget/SelectedIngredients"),
            });
        }
        else
        {
            _selections.Add(new StorageTargetSelection
            {
                SelectionMode = StorageTargetSelectionMode.Single,
                Description = Localize.GetText("Production/StorageTarget/ThisIngredient"),
            });
        }
        
        var ingredient = Database.GetItem<Database.Ingredient>(clickedItem.ItemId);
        var name = ingredient.LocalizedName;
        // The variations choice appears only when every item shares the clicked item's ItemId.
        if (items.Any(i => i.ItemId != clickedItem.ItemId) == false)
        {
            _selections.Add(new StorageTargetSelection
            {
                SelectionMode = StorageTargetSelectionMode.Ingredient,
                Description = Localize.GetText("Production/StorageTarget/IngredientVariations", name),
                Item = clickedItem,
            });
        }
        
        // A mixed selection gets neither the raw nor the processed choice. For example, two units
        // of one ingredient, one raw and one processed, give three toggles: selected, variations,
        // and all ingredients.
        if (items.All(i => i.Processes.Value == 0))
        {
            _selections.Add(new StorageTargetSelection
            {
                SelectionMode = StorageTargetSelectionMode.RawIngredients,
                Description = Localize.GetText("Production/StorageTarget/RawIngredients"),
            });
        }
        else if (items.All(i => i.Processes.Value != 0))
        {
            _selections.Add(new StorageTargetSelection
            {
                SelectionMode = StorageTargetSelectionMode.ProcessedIngredients,
                Description = Localize.GetText("Production/StorageTarget/ProcessedIngredients"),
            });
        }

        _selections.Add(new StorageTargetSelection
        {
            SelectionMode = StorageTargetSelectionMode.AllIngredients,
            Description = Localize.GetText("Production/StorageTarget/AllIngredients"),
        });
    }

    void CreateSelectionMenu()
    {
        var group = selectionLayout.GetComponent<ToggleGroup>();
        foreach (var selection in _selections)
        {
            // Toggles are created in the same order as _selections, so toggle i stands for
            // _selections[i] when Finish reads them.
            var go = Addressables.InstantiateAsync("UI/StorageTargetSelectionToggle").WaitForCompletion();
            go.GetComponentInChildren<TextMeshProUGUI>().text = selection.Description;

            var toggle = go.GetComponentInChildren<Toggle>();
            toggle.group = group;
            _toggles.Add(toggle);
            
            go.transform.SetParent(selectionLayout, false);
        }

        // The first mode starts checked.
        _toggles[0].isOn = true;

        // calculate the proper width of the layout
        StartCoroutine(WaitForLayout());
    }

    IEnumerator WaitForLayout()
    {
        // Waits one frame so the spawned toggles have their layout sizes before they are measured.
        yield return null;

        // set the width of the layout to the longest entry
        var longest = 0f;
        foreach (var toggle in _toggles)
        {
            var rt = toggle.transform as RectTransform;
            var width = rt.sizeDelta.x;
            if (longest < width)
            {
                longest = width;
            }
        }
        selectionLayout.sizeDelta = new Vector2(longest, selectionLayout.sizeDelta.y);
        LayoutRebuilder.ForceRebuildLayoutImmediate(selectionLayout);

        // Show our contents once we're done with spawning
        GetComponent<CanvasGroup>().alpha = 1;
    }

    void OnDestroy()
    {
        foreach (var toggle in _toggles)
        {
            Addressables.ReleaseInstance(toggle.gameObject);
        }
    }

    public void OnDecreaseButton()
    {
        // A failed parse leaves 0, which is what the infinity sprite text yields.
        int.TryParse(number.text, out var value);
        // Never goes below minimumValue, or 0 when that is not positive. With a minimum of 2, the
        // value stays at 2.
        value = Mathf.Max(value - 1, minimumValue > 0 ? minimumValue : 0);
        number.text = value > 0 ? value.ToString() : "<sprite name=\"Infinity\">";
    }

    public void OnIncreaseButton()
    {
        int.TryParse(number.text, out var value);
        value = value + 1;
        if (maximumValue > 0 && value > maximumValue)
        {
            value = 0;
        }

        // Wraps to 0 (infinity) past the limit. Without two digits, 9 becomes 10 and then 0. A
        // positive maximumValue wraps first.
        if (allowTwoDigits == false)
        {
            if (value > 9)
            {
                value = 0;
            }
        }
        else
        {
            if (value > 99)
            {
                value = 0;
            }
        }
        number.text = value > 0 ? value.ToString() : "<sprite name=\"Infinity\">";
    }

    public void OnAcceptButton()
    {
        AudioManager.PlayAudio("ui_event_window_accept", gameObject);
        Finish(true);
    }

    public void OnCancelButton()
    {
        AudioManager.PlayAudio("ui_event_window_reject", gameObject);
        Finish(false);
    }

    void Finish(bool isValid)
    {
        // The infinity sprite text fails to parse, so Target 0 stands for no limit.
        int.TryParse(number.text, out var target);
        var result = new Result
        {
            Target = target,
        };
        if (_items != null)
        {
            result.Items = _items.ToList();
        }
        if (_toggles != null)
        {
            for (int i = 0; i < _toggles.Count; i++)
            {
                if (_toggles[i].isOn)
                {
                    result.SelectionMode = _selections[i].SelectionMode;
                    break;
                }
            }
        }

        OnComplete?.Invoke(this, isValid, result);
    }

    public class Result
    {
        public StorageTargetSelectionMode SelectionMode;
        public List<InventoryUnit> Items;
        public int Target;
    }
}
