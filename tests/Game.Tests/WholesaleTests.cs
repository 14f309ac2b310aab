/*
 * Drives the wholesale panel as a player would on a new game and checks what orders do to storage,
 * credits and the order buffers. Placed orders live in a WholesaleOrder buffer on the House
 * singleton, and the day's offers live in one on the AvailableContracts singleton. OpenAndOrder
 * opens the panel when it is hidden and presses an offer's order button, which opens the order
 * dialog on the modal canvas. Tests then set the barrels, confirm and run frames before reading
 * buffers, and move time on with the bank loan tests' helper to reach the six o'clock deliveries.
 */
using System.Linq;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class WholesaleTests
{
    // The ingredient units that the storages hold.
    static int UnitsInStorage(System.Guid ingredient)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var storages = manager.CreateEntityQuery(typeof(Storage.StorageUnit)).ToComponentDataArray<Storage.StorageUnit>(Unity.Collections.Allocator.Temp);
        // Each StorageUnit points at an inventory entity, and the units in its InventoryUnit
        // buffer are counted by item id, so units of other items are left out. Two barrels ordered
        // show as 2.
        return storages.ToArray().Sum(s => manager.GetBuffer<InventoryUnit>(s.Inventory).ToNativeArray(Unity.Collections.Allocator.Temp).ToArray().Count(u => u.ItemId == ingredient));
    }

    [Fact]
    public void AnOrderedBatchIsDeliveredIntoStorageAndPaidOnce()
    {
        StartedGame.NewGame();
        // The order dialog for the first offer is left open.
        var panel = OpenAndOrder(0);
        Assert.True(panel.IsVisible);
        var credits = GameManager.Instance.GetGameState().Credits;
        // Later lookups take the last dialog under the canvas, so the one opened most recently is
        // the one used.
        var dialog = GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<WholesaleOrderDialog>();
        dialog.OnBarrelsUpdated(2); // two of the offer's four barrels
        dialog.OnConfirmButton();
        StartedGame.Frames(5);

        // The order is read after the frames so its element shows the delivery already made. On a
        // fresh game it is the only order, at index 0.
        var order = World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<WholesaleOrder>(GameManager.Singletons.GetEntity<House>())[0];
        Assert.Equal(2, UnitsInStorage(order.Unit.ItemId));
        // The order is paid once: two units at the unit price, so a price of 10 lowers credits by
        // 20.
        Assert.Equal(credits - 2 * order.UnitPrice, GameManager.Instance.GetGameState().Credits);
        Assert.Equal(6, order.NumDeliveriesRemaining); // a batch: daily for a week

        // modified to four barrels: the two more are delivered at once
        panel.categoryLayout.GetComponentsInChildren<WholesaleListElement>()[0].modifyButton.onClick.Invoke();
        dialog = GameManager.UIManager.modalDialogCanvas.GetComponentsInChildren<WholesaleOrderDialog>().Last();
        dialog.OnBarrelsUpdated(4);
        dialog.OnConfirmButton();
        StartedGame.Frames(5);
        order = World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<WholesaleOrder>(GameManager.Singletons.GetEntity<House>())[0];
        // Modifying the order sets its amount to four rather than adding four.
        Assert.Equal(4, order.Amount);
        // Storage ends at four units, not six, so only the two extra barrels were delivered.
        Assert.Equal(4, UnitsInStorage(order.Unit.ItemId));

        // cancelled for a fee
        credits = GameManager.Instance.GetGameState().Credits;
        panel.categoryLayout.GetComponentsInChildren<WholesaleListElement>()[0].cancelButton.onClick.Invoke();
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        StartedGame.Frames(5);
        // The cancelled order is gone from the House buffer.
        Assert.Equal(0, World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<WholesaleOrder>(GameManager.Singletons.GetEntity<House>()).Length);
        // order is the copy read before cancelling, so the fee is for the four-barrel order.
        // Requiring a fee above zero keeps the credits check from passing when nothing is charged.
        Assert.True(order.GetCancellationFee() > 0);
        Assert.Equal(credits - order.GetCancellationFee(), GameManager.Instance.GetGameState().Credits);
        panel.Hide();
    }

    [Fact]
    public void AtSixTheOffersRefreshAndADailyBatchThatStorageCannotHoldIsAnnounced()
    {
        StartedGame.NewGame();
        // Offer 1 is ordered first as a daily batch, which takes two places on the pallet.
        var panel = OpenAndOrder(1);
        var dialog = GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<WholesaleOrderDialog>();
        dialog.OnBarrelsUpdated(2);
        dialog.OnConfirmButton(); // a batch: daily for a week
        StartedGame.Frames(5);
        // The returned panel is not needed here because panel already refers to it.
        OpenAndOrder(0);
        var first = panel.categoryLayout.GetComponentsInChildren<WholesaleListElement>()[0].ingredientName.text;
        // The list row shows only a localized name, so the ingredient id is found by matching that
        // name in the database.
        var offered = Database.GetItems<Database.Ingredient>().Single(i => i.LocalizedName == first).Id;
        dialog = GameManager.UIManager.modalDialogCanvas.GetComponentsInChildren<WholesaleOrderDialog>().Last();
        dialog.OnDailyToggle(false); // once: it takes the barrels from the offer
        dialog.OnBarrelsUpdated(4);
        dialog.OnConfirmButton();
        StartedGame.Frames(5);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var offers = manager.GetBuffer<WholesaleOrder>(GameManager.Singletons.GetEntity<Wholesales.AvailableContracts>());
        // A one-time order takes its barrels out of the day's offer, so four of four leaves zero.
        Assert.Equal(0, offers[Wholesales.FindIndex(offers, offered)].Amount);
        panel.Hide();

        BankLoanTests.SkipToHour(6);
        // At six the batch's daily delivery is due. The pallet's 6 places are already held by the
        // batch's 2 and the one-time 4, so the delivery is refused and announced.
        StartedGame.FramesUntil(() => BankLoanTests.Notified("Notification/DeliveryNoSpace"), 60); // the pallet is full
        offers = manager.GetBuffer<WholesaleOrder>(GameManager.Singletons.GetEntity<Wholesales.AvailableContracts>());
        // The six o'clock refresh sets the emptied offer back to the ingredient's maximum daily
        // amount.
        Assert.Equal(Database.GetItem<Database.Ingredient>(offered).MaxDailyWholesalesAmount, offers[Wholesales.FindIndex(offers, offered)].Amount);
        // The refused delivery is still counted off, taking the batch from 6 deliveries to 5.
        Assert.Equal(5, manager.GetBuffer<WholesaleOrder>(GameManager.Singletons.GetEntity<House>())[0].NumDeliveriesRemaining);
    }

    // Two orders made with no credits wait; at six the credits cover either but not both: the first is delivered and paid, the second waits.
    [Fact]
    public void WaitingOrdersAreDeliveredOnlyAsFarAsTheCreditsGo()
    {
        StartedGame.NewGame();
        var state = GameManager.Instance.GetGameState();
        // Credits are zeroed by changing them by their own negative. The changed state only takes
        // effect once written back with SetGameState.
        state.ChangeCredits(-state.Credits);
        GameManager.Instance.SetGameState(state);
        var panel = OpenAndOrder(0);
        var dialog = GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<WholesaleOrderDialog>();
        dialog.OnBarrelsUpdated(2);
        dialog.OnConfirmButton();
        StartedGame.Frames(5);
        OpenAndOrder(1);
        dialog = GameManager.UIManager.modalDialogCanvas.GetComponentsInChildren<WholesaleOrderDialog>().Last();
        dialog.OnBarrelsUpdated(2);
        dialog.OnConfirmButton();
        StartedGame.Frames(5);
        panel.Hide();

        var orders = World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<WholesaleOrder>(GameManager.Singletons.GetEntity<House>());
        // Both orders wait unpaid in the House buffer.
        Assert.Equal(2, orders.Length);
        var (first, second) = (orders[0], orders[1]);
        var (firstPrice, secondPrice) = (first.Amount * first.UnitPrice, second.Amount * second.UnitPrice); // batches: no delivery fee
        state = GameManager.Instance.GetGameState();
        // With prices 40 and 60, credits become 60. Paying the first leaves 20 if it cost 40, or 0
        // if it cost 60, either way short of the second.
        state.ChangeCredits(System.Math.Max(firstPrice, secondPrice)); // enough for either, not for both
        GameManager.Instance.SetGameState(state);
        BankLoanTests.SkipToHour(6);
        // Waits for the delivery notification, then gives storage and credits a few frames to
        // settle.
        StartedGame.FramesUntil(() => BankLoanTests.Notified("Notification/OrderDelivered"), 60);
        StartedGame.Frames(5);

        Assert.Equal(2, UnitsInStorage(first.Unit.ItemId));
        Assert.Equal(0, UnitsInStorage(second.Unit.ItemId));
        // Only the first order's price has been taken from the added credits.
        Assert.Equal(System.Math.Max(firstPrice, secondPrice) - firstPrice, GameManager.Instance.GetGameState().Credits);
    }

    static WholesalePanel OpenAndOrder(int element)
    {
        var panel = GameManager.UIManager.wholesalePanel;
        if (!panel.IsVisible)
            GameManager.UIManager.OnWholesalesButton();
        StartedGame.Frames(2);
        // After two frames the category list has its rows, and element picks the offer by its
        // position in that list.
        panel.categoryLayout.GetComponentsInChildren<WholesaleListElement>()[element].orderButton.onClick.Invoke();
        return panel;
    }

    [Fact]
    public void AnOrderThatStorageCannotHoldIsRefused()
    {
        StartedGame.NewGame();
        OpenAndOrder(0);
        // Confirming with the dialog's defaults orders the four barrels that the comment below
        // counts.
        GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<WholesaleOrderDialog>().OnConfirmButton();
        StartedGame.Frames(5);
        OpenAndOrder(1); // the starting pallet holds 6 barrels, 4 are taken
        // No order dialog opens; the confirm dialog shows the no-space title instead.
        Assert.Equal(Localize.GetText("UI/Wholesalers/NoSpaceTitle"), GameManager.UIManager.confirmDialog.Title);
        Assert.Null(GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<WholesaleOrderDialog>());
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        StartedGame.Frames(2); // the dimmer fades out
        GameManager.UIManager.wholesalePanel.Hide();
    }

    [Fact]
    public void AnOrderWithoutTheCreditsStaysPending()
    {
        StartedGame.NewGame();
        var state = GameManager.Instance.GetGameState();
        state.ChangeCredits(-state.Credits);
        GameManager.Instance.SetGameState(state);
        var panel = OpenAndOrder(0);
        GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<WholesaleOrderDialog>().OnConfirmButton();
        StartedGame.Frames(5);

        var order = World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<WholesaleOrder>(GameManager.Singletons.GetEntity<House>())[0];
        // The order is kept, but its first delivery waits: nothing is stored and nothing is paid.
        Assert.True(order.FirstDeliveryPending);
        Assert.Equal(0, UnitsInStorage(order.Unit.ItemId));
        Assert.Equal(0, GameManager.Instance.GetGameState().Credits);
        panel.Hide();
    }
}
