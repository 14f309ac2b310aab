/*
 * Draws one recipe row: effect and element icons joined by a plus, the name, and category and
 * recipe icons. The row is bold and clickable only when both the effect and the element are among
 * the available effects. While the pointer is over a row with produced potions, a popup built from
 * addressable prefabs lists those potions, and it is released on pointer exit or when the row is
 * disabled.
 */
using Zallelia.Dbtool;
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class AlchemyRecipeCollectionElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Image checkmark;
    public TextMeshProUGUI icons;
    public TextMeshProUGUI recipeName;
    public TextMeshProUGUI categoryIcon;
    public TextMeshProUGUI recipeIcon;
    public Button button;
    public AssetReference popupPrefab;
    public AssetReference productPrefab;

    /// <summary>
    /// Called with the recipe id when an enabled row is clicked.
    /// </summary>
    private Action<Guid> _callback;
    /// <summary>
    /// Potions already produced from this recipe; these decide the checkmark and fill the hover
    /// popup.
    /// </summary>
    private List<LedgerProductsData> _products;
    private GameObject _popup;

    public void Initialize(Database.PotionRecipe recipe, HashSet<PotionEffect> availableEffects, List<LedgerProductsData> potions, Action<Guid> buttonCallback)
    {
        _callback = buttonCallback;
        _products = potions;

        // A checkmark appears once at least one potion has been made from this recipe.
        checkmark.enabled = _products.Count > 0;

        // A TextMeshPro position tag that places the plus icon at a fixed offset after the effect
        // icon.
        var icon = "<pos=\"44px\">";
        var boldFont = Localize.GetFontName("Default Bold");
        // The argument is true when the effect is not available.
        var effectIcon = recipe.Effect.GetIconText(!availableEffects.Contains(recipe.Effect));
        var elementIcon = recipe.Element.GetIconText(!availableEffects.Contains(recipe.Element));

        if (availableEffects.Contains(recipe.Effect) && availableEffects.Contains(recipe.Element))
        {
            icons.text = $"{effectIcon}{icon}<sprite name=\"Plus\">{elementIcon}";
            recipeName.text = $"<font=\"{boldFont}\">{recipe.LocalizedName}</font>";
            button.interactable = true;

            // Only available rows get a listener; unavailable rows are also non-interactable.
            button.onClick.AddListener(() => _callback?.Invoke(recipe.Id));
        }
        else
        {
            icons.text = $"{effectIcon}{icon}<sprite name=\"Plus_Dim\">{elementIcon}";
            recipeName.text = $"{recipe.LocalizedName}";
            button.interactable = false;
        }

        // Sizes the layout to the name's preferred text width.
        recipeName.GetComponent<LayoutElement>().preferredWidth = recipeName.GetPreferredValues().x;
        categoryIcon.text = " " + recipe.Category.GetIconText();
        recipeIcon.text = " " + recipe.GetIconText();
    }

    /// <summary>
    /// Releases a popup that is still open if the row is disabled while under the pointer.
    /// </summary>
    private void OnDisable()
    {
        if (_popup != null)
        {
            Addressables.ReleaseInstance(_popup);
            _popup = null;
        }
    }

    public void OnPointerEnter(PointerEventData data)
    {
        if (_products?.Count == 0)
        {
            return;
        }

        // Blocks until the prefab is loaded, then parents it to the root so it is not clipped by
        // the row's layout.
        _popup = Addressables.InstantiateAsync(popupPrefab).WaitForCompletion();
        _popup.transform.SetParent(this.transform.root, false);

        for (var i = 0; i < _products.Count; ++i)
        {
            var productElem = Addressables.InstantiateAsync(productPrefab).WaitForCompletion().GetComponent<LedgerProductsElement>();
            productElem.transform.SetParent(_popup.transform, false);
            productElem.DisablePopups = true;
            productElem.EnableButtons(false);
            // Odd rows get the alternate row style.
            productElem.Initialize(null, _products[i], i % 2 == 1);
        }

        var transform = (RectTransform)_popup.transform;
        transform.anchoredPosition = UIHelpers.CalculateTooltipPosition((RectTransform)this.transform, transform, true);
    }

    public void OnPointerExit(PointerEventData data)
    {
        if(_popup != null)
        {
            Addressables.ReleaseInstance(_popup);
            _popup = null;
        }
    }
}
