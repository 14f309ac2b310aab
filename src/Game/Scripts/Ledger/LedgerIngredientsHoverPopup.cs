/*
 * Fills the ingredient hover popup from a LedgerIngredientData: a partly bold title, the group
 * line, the potions the ingredient is used in, and optionally a production-status line with a
 * sprite. Hide releases the instance through Addressables.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.AddressableAssets;

public class LedgerIngredientsHover : MonoBehaviour, IHideable
{
    public bool IsVisible { get; set; }

    public IngredientIcon ingredientIcon;
    public TextMeshProUGUI hoverTitle;
    public TextMeshProUGUI hoverInfo;
    public TextMeshProUGUI hoverContent;
    public GameObject separator;

    public void Initialize(LedgerIngredientData data, bool showProductionStatus = false)
    {
        IsVisible = true;

        ingredientIcon.SetIngredient(data.ingredient);

        var title = "";
        // Only the part before the first "(" is bolded: "Salt (Rock)" becomes "<b>Salt
        // </b>(Rock)". A bracket at index 0, or no bracket at all (-1), bolds the whole name.
        var bracketIndex = data.ingredientName.IndexOf("(");

        if (bracketIndex > 0)
        {
            var ingredientFirstHalfName = "<b>" + data.ingredientName.Substring(0, bracketIndex) + "</b>";
            var ingredientSecondHalfName = data.ingredientName.Substring(bracketIndex, data.ingredientName.Length - bracketIndex);

            title = ingredientFirstHalfName + ingredientSecondHalfName;
        }
        else
        {
            title = "<b>" + data.ingredientName + "</b>";
        }

        hoverTitle.SetText(title);
        hoverInfo.SetText(data.ingredientGroup);

        // The separator shows when any of the three lists has entries, although only potions are
        // printed here.
        separator.SetActive(data.potions.Count > 0 || data.orders.Count > 0 || data.crops.Count > 0);

        // Cleared first because every line after this is appended with +=.
        hoverContent.SetText("");

        if (data.potions.Count > 0)
        {
            hoverContent.text += "<b>" + Localize.GetText("Ledger/Ingredients/UsedIn") + "</b>" + "\n";
            for (var i = 0; i < data.potions.Count; i++)
            {
                hoverContent.text += data.potions[i] + "\n";
            }
        }

        if (showProductionStatus)
        {
            // Not produced gives a red cross, reading "not cultivated" when Processes.Value is 0
            // and "not produced" otherwise. Produced with amount above 0 gives a green check, and
            // produced with zero gives a yellow out-of-stock warning.
            if (!data.isProduced)
            {
                if (data.ingredient.Processes.Value == 0)
                    hoverContent.text += string.Format("<sprite name=\"RedCross\"> {0}\n", Localize.GetText("Ledger/Ingredients/NotCultivated"));
                else
                    hoverContent.text += string.Format("<sprite name=\"RedCross\"> {0}\n", Localize.GetText("Ledger/Ingredients/NotProduced"));
            }
            else if (data.amount > 0)
            {
                hoverContent.text += string.Format("<sprite name=\"GreenCheckmark\"> {0}\n", Localize.GetText("Ledger/Ingredients/InStock"));
            }
            else
            {
                hoverContent.text += string.Format("<sprite name=\"YellowWarning\"> {0}\n", Localize.GetText("Ledger/Products/OutOfStock"));
            }
        }
    }

    public void Hide()
    {
        Addressables.ReleaseInstance(gameObject);
    }
}
