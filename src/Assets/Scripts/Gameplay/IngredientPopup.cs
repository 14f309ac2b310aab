/*
 * Fills and places a hover card that describes one ingredient from LedgerIngredientData. Show sets
 * the icon, name and group, then builds a rich-text body with a "used in" list of potions and a
 * "sources" section summing contract barrels and crop output. Hide releases the card through
 * Addressables, so the card must have been created by an Addressables instantiation.
 */
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class IngredientPopup : MonoBehaviour, IHideable
{
    public GameObject pinButton;
    public RectTransform rectTransform;
    public IngredientIcon ingredientIcon;
    public TextMeshProUGUI hoverTitle;
    public TextMeshProUGUI hoverInfo;
    public TextMeshProUGUI hoverContent;
    public GameObject separator;

    public bool IsVisible { get; set; }

    public void Show(LedgerIngredientData data, Vector3 position, bool ledger = false)
    {
        IsVisible = true;
        // The pin button is hidden only when the card is not opened from the ledger; with ledger
        // true its current active state is left untouched.
        if (!ledger && pinButton != null) pinButton.SetActive(false);
        rectTransform.anchoredPosition = position;
        ingredientIcon.SetIngredient(data.ingredient, IngredientGroupIconState.Normal);
        hoverTitle.SetText(data.ingredientName);
        hoverInfo.SetText(data.ingredientGroup);
        // The separator is shown only when at least one of the potions, orders or crops lists has
        // entries, so a card with no body shows no divider.
        separator.SetActive((data.potions.Count > 0) || (data.orders.Count > 0) || (data.crops.Count > 0));
        // The body is cleared before any appending, because every later line uses += and would
        // otherwise add to text left over from a previous Show.
        hoverContent.SetText("");
        if (data.potions.Count > 0)
        {
            hoverContent.text += "<b>" + Localize.GetText("Ledger/Ingredients/UsedIn") + "</b>\n";
            for (int i = 0; i < data.potions.Count; i++)
                hoverContent.text += data.potions[i] + "\n";
        }
        if (data.orders.Count > 0 || data.crops.Count > 0)
        {
            // The blank line is added only when the "used in" section above was written, so the
            // sources heading never starts with an empty line.
            if (data.potions.Count > 0) hoverContent.text += "\n";
            hoverContent.text += "<b>" + Localize.GetText("Ledger/Ingredients/Sources") + "</b>\n";
            if (data.orders.Count > 0)
            {
                // The orders list holds barrel counts that are summed before pluralizing; for
                // example [2, 3] gives 5, which is passed to Pluralize with "barrel".
                int totalOrders = 0; for(int i = 0; i < data.orders.Count; i++) totalOrders += data.orders[i];
                hoverContent.text += Localize.Pluralize(totalOrders, "barrel") + Localize.GetText("Ledger/Ingredients/FromContracts") + "\n";
            }
            if (data.crops.Count > 0)
            {
                // The crop values are summed the same way, and the total is written as a per-day
                // figure.
                int totalCrops = 0; for (int i = 0; i < data.crops.Count; i++) totalCrops += data.crops[i];
                hoverContent.text += totalCrops + "blrs/d from crops\n";
            }
        }
    }

    public void Hide()
    {
        Addressables.ReleaseInstance(gameObject);        
    }
}
