/*
 * Runs the dialog for placing a new wholesale order or changing the barrel count of an active one.
 * Initialize fades the panel in and sets titles, buttons and the barrel selector for the chosen
 * mode. It hooks the selector's OnUpdate so every step writes the amount into _order and redraws
 * the price text. The daily toggle switches between a seven-delivery batch and a single delivery.
 * Both confirm and cancel pass the current _order to the callback, then fade out and destroy the
 * dialog.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class WholesaleOrderDialog : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public BarrelSelector barrels;
    public TextMeshProUGUI summaryText;
    public TextMeshProUGUI totalText;
    public Toggle dailyToggle;
    public TextMeshProUGUI deliveredDailyText;
    public TextMeshProUGUI cancellationFeeText;

    public TextMeshProUGUI daysRemainingText;
    public TextMeshProUGUI okButtonText;
    public TextMeshProUGUI cancelButtonText;

    private Action<ConfirmDialogResult, WholesaleOrder> _callback;
    private WholesaleOrder _order;
    private bool _updateActive;

    public void Initialize(WholesaleOrder order, bool updateActive, Action<ConfirmDialogResult, WholesaleOrder> callback)
    {
        GetComponent<PanelFader>().Show(true);
        _order = order;
        _updateActive = updateActive;
        _callback = callback;

        Database.Ingredient item = Database.GetItem<Database.Ingredient>(order.Unit.ItemId);

        // Apply titles/buttons according to the dialog type

        if (updateActive)
        {
            titleText.text = item.LocalizedName;

            // In update mode the toggle is hidden, so the order keeps the batch setting and
            // delivery count it came with.
            dailyToggle.gameObject.SetActive(false);

            // Increase-only: an active order can gain barrels up to MaxAmount but can't drop below
            // its current amount.
            barrels.SetAmount(order.MaxAmount, order.Amount, true);

            daysRemainingText.gameObject.SetActive(true);
            string days = Localize.FormatText("UI/DurationDaysShort", order.NumDeliveriesRemaining.ToString());
            daysRemainingText.text = Localize.FormatText("UI/Wholesalers/DaysRemaining", days);

            okButtonText.text = Localize.GetText("UI/Wholesalers/Update");
            cancelButtonText.text = Localize.GetText("UI/Ok");
        }
        else
        {
            titleText.text = Localize.GetText("UI/Wholesalers/ConfirmOrderTitle");

            dailyToggle.gameObject.SetActive(true);
            // New orders start as a seven-delivery batch, the same state that OnDailyToggle(true)
            // sets.
            _order.IsBatchOrder = true;
            _order.NumDeliveriesRemaining = 7;

            barrels.SetAmount(order.MaxAmount, order.Amount, false);

            daysRemainingText.gameObject.SetActive(false);

            okButtonText.text = Localize.GetText("UI/Wholesalers/Order");
            cancelButtonText.text = Localize.GetText("UI/Cancel");
        }

        // This is set after SetAmount, which never calls OnUpdate, so setting up the dialog fires
        // no update.
        barrels.OnUpdate = OnBarrelsUpdated;

        UpdateText();
    }

    private void UpdateText()
    {
        Database.Ingredient item = Database.GetItem<Database.Ingredient>(_order.Unit.ItemId);

        // Example: UnitPrice 12 and Amount 3 give a subtotal of 36. A batch order adds no fee, so
        // the total is 36. A single delivery adds the configured delivery fee.
        int subTotal = _order.UnitPrice * _order.Amount;
        int deliveryFee = !_order.IsBatchOrder ? GameManager.Config.economy.wholesaleDeliveryFee : 0;

        string barrelsText = Localize.Pluralize(_order.Amount, "barrel");
        string summary = Localize.FormatText("UI/Wholesalers/OrderSummary", barrelsText, item.LocalizedName, subTotal.ToString());
        string deliveryFeeText = Localize.FormatText("UI/Wholesalers/DeliveryFee", deliveryFee);

        // The delivery period shown is always one week.
        string numWeeks = Localize.Pluralize(1, "week");
        string deliveredDailyStr = Localize.FormatText("UI/Wholesalers/DeliveredDaily", numWeeks);
        deliveredDailyText.text = deliveredDailyStr;

        summaryText.text = summary + '\n' + deliveryFeeText;
        totalText.text = Localize.FormatText("UI/Wholesalers/Total", (subTotal + deliveryFee).ToString());

        // Resize the total text according to the summary text width
        float summaryWidth = summaryText.GetPreferredValues().x;
        RectTransform totalTransform = (RectTransform)totalText.transform;
        totalTransform.sizeDelta = new Vector2(summaryWidth, totalTransform.sizeDelta.y);

        if (_updateActive)
        {
            cancellationFeeText.gameObject.SetActive(false);
        }
        else
        {
            // The cancellation fee is shown only for new orders with the daily toggle on.
            cancellationFeeText.gameObject.SetActive(dailyToggle.isOn);

            if (dailyToggle.isOn)
            {
                int initialCancellationFee = _order.GetCancellationFee();
                cancellationFeeText.text = Localize.FormatText("UI/Wholesalers/InitialCancellationFee", initialCancellationFee.ToString());
            }
        }
    }

    public void OnBarrelsUpdated(int amount)
    {
        _order.Amount = amount;
        UpdateText();
    }

    public void OnDailyToggle(bool isOn)
    {
        _order.IsBatchOrder = isOn;
        // On gives a seven-delivery batch. Off gives a single delivery that is not a batch, so
        // UpdateText adds the delivery fee.
        _order.NumDeliveriesRemaining = isOn ? 7 : 1;
        UpdateText();
    }

    public void OnConfirmButton()
    {
        // The callback runs before the fade starts. The object is destroyed only when the fade-out
        // completes.
        _callback?.Invoke(ConfirmDialogResult.Ok, _order);

        GetComponent<PanelFader>().Show(false, () =>
        {
            Destroy(this.gameObject);
        });
    }

    public void OnCancelButton()
    {
        _callback?.Invoke(ConfirmDialogResult.Cancel, _order);

        GetComponent<PanelFader>().Show(false, () =>
        {
            Destroy(this.gameObject);
        });
    }
}
