/*
 * Fills one list row for a wholesale order. It shows the ingredient icon and name, then either the
 * active-order section (remaining deliveries and unit price) or the offer section (price tier icon
 * and unit price). It shows as many barrel markers as the order's amount.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class WholesaleListElement : MonoBehaviour
{
    public GameObject content;

    public IngredientIcon ingredientIcon;
    public TextMeshProUGUI ingredientName;

    public GameObject orderContent;
    public TextMeshProUGUI orderDuration;
    public TextMeshProUGUI orderPrice;

    public GameObject offerContent;
    public TextMeshProUGUI offerPrice;
    public Image offerPriceTierIcon;
    public Sprite[] priceTierIcons;
    public Button orderButton;
    public Button cancelButton;
    public Button modifyButton;
    public Transform barrels;

    public Image background;
    public Color backgroundOdd;
    public Color backgroundEven;

    private int _orderIndex;

    public void SetData(WholesaleOrder order, int index, bool activeOrder)
    {
        _orderIndex = index; // Don't use the index for lambda expressions, because they'll keep the last value
        CanvasGroup cg = GetComponent<CanvasGroup>();

        ingredientIcon.SetIngredient(new Ingredient() { Id = order.Unit.ItemId }, IngredientGroupIconState.Normal);

        Database.Ingredient item = Database.GetItem<Database.Ingredient>(order.Unit.ItemId);
        ingredientName.text = item.LocalizedName;

        if (activeOrder)
        {
            offerContent.SetActive(false);
            orderContent.SetActive(true);
            orderDuration.text = Localize.FormatDuration(order.NumDeliveriesRemaining);
            orderPrice.text = Localize.FormatCredits(order.UnitPrice);
        }
        else
        {
            orderContent.SetActive(false);
            offerContent.SetActive(true);
            // The PriceTier value is used directly as an array index. priceTierIcons must
            // therefore be ordered like the enum and hold an entry for every tier.
            offerPriceTierIcon.sprite = priceTierIcons[(int)order.PriceTier];
            offerPrice.text = Localize.FormatCredits(order.UnitPrice);

            if (order.Amount == 0)
            {
                // SetData only ever disables this button. It never sets it back to interactable.
                orderButton.interactable = false;
            }
        }

        for (int i = 0; i < barrels.childCount; i++)
        {
            // Example: with Amount 3 and 5 barrel children, the first 3 are shown and the rest are
            // hidden.
            barrels.GetChild(i).gameObject.SetActive(i < order.Amount);
        }
    }
}
