/*
 * Shows or clears the out-of-money and unaffordable-delivery notifications, and updates the
 * credits panel warning icons, whenever the player's credit total changes.
 */
using Unity.Collections;
using Unity.Entities;

[UpdateInGroup(typeof(UIUpdateGroup))]
public class MoneyWarnings : SystemBase
{
    private int _previousCredits;

    protected override void OnCreate()
    {
        RequireSingletonForUpdate<GameInitialized>();
    }

    protected override void OnUpdate()
    {
        GameState gameState = GetSingleton<GameState>();
        // Work happens only when credits differ from the last seen value. Because _previousCredits
        // starts at 0, a game starting with 0 credits raises no warning until credits change, and
        // new wholesale orders are not rechecked until then either.
        if (gameState.Credits == _previousCredits)
        {
            return;
        }
        _previousCredits = gameState.Credits;
        
        bool hasDebt = false;
        bool hasDeliveryDebt = false;
        
        if (gameState.Credits <= 0)
        {
            hasDebt = true;
            GameEvent.Create(new NotificationEvent
            {
                TextKey = "Notification/OutOfMoney",
                IsPermanent = true,
                UserId = -12,
                Priority = NotificationPriority.High
            });
        }
        else
        {
            // Each warning is created and removed with the same UserId, so the removal targets the
            // notification shown earlier.
            GameEvent.Create(new NotificationEvent
            {
                TextKey = "Notification/OutOfMoney",
                RemoveNotification = true,
                UserId = -12,
            });
        }
        
        DynamicBuffer<WholesaleOrder> buffer = GetBuffer<WholesaleOrder>(GetSingletonEntity<House>());
        int deliveryCost = 0;
        foreach (WholesaleOrder wholesaleOrder in buffer)
        {
            deliveryCost += wholesaleOrder.Amount * wholesaleOrder.UnitPrice;
        }

        // Warns when credits can't cover the sum of Amount times UnitPrice over all pending
        // orders. For example, 50 credits against an order of 3 at 20 costs 60 and triggers the
        // warning.
        if (deliveryCost > 0 && gameState.Credits < deliveryCost)
        {
            hasDeliveryDebt = true;
            GameEvent.Create(new NotificationEvent
            {
                TextKey = "Notification/DeliveryNoMoney",
                IsPermanent = true,
                UserId = -13,
                Priority = NotificationPriority.High
            });
        }
        else
        {
            GameEvent.Create(new NotificationEvent
            {
                TextKey = "Notification/DeliveryNoMoney",
                RemoveNotification = true,
                UserId = -13,
            });
        }
        
        GameManager.UIManager.creditsPanel.SetWarningIconState(hasDebt, hasDeliveryDebt);
    }
}
