/*
 * For each end-of-processing event from a bottler whose output item is a bottle, records a
 * production ledger transaction charging that bottle's costs and queues a produced-item
 * notification. Both go through the planning command buffer, so they take effect when that buffer
 * plays back, not during this loop.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Serialization;
using Unity.Jobs;
using static Equipment;

[UpdateInGroup(typeof(PlanningSystemGroup)), UpdateBefore(typeof(CycleProductionOrder)), UpdateAfter(typeof(CleanupWorkOrders))]
public partial class HandleFinishedProducts : SystemBase
{
    PlanningCommandBufferSystem _ecbSystem;

    protected override void OnCreate()
    {
        _ecbSystem = World.GetExistingSystem<PlanningCommandBufferSystem>();
    }

    protected override void OnUpdate()
    {
        // A fresh buffer each update; the ledger and notification entities exist only after
        // playback.
        var ecb = _ecbSystem.CreateCommandBuffer();
        var inventoryDatabase = InventoryDatabase.GetDatabase();

        Entities
            .WithAll<EndProcessingEvent>()
            .ForEach((Entity eventEntity, in EndProcessingEvent end) =>
            {
                if (HasComponent<Bottler>(end.MachineEntity))
                {
                    InventoryDatabaseEntry item = inventoryDatabase[end.Output.ItemId];

                    // A bottler output whose database entity lacks Bottle yields neither
                    // transaction nor notification.
                    if (HasComponent<Bottle>(item.entity))
                    {
                        var bottle = GetComponent<Bottle>(item.entity);
                        // Costs are negated so production counts as spending, e.g. bottle 3, cap
                        // 1, trinket 2 gives -6 credits for one unit.
                        int creditsMade = -(int)(bottle.BottleCost + bottle.CapCost + bottle.TrinketCost);
                        Ledger.CreateTransaction(ecb, new Ledger.TransactionEvent()
                        {
                            Type = Ledger.TransactionType.Production,
                            DatabaseId = end.Output.ItemId,
                            Amount = 1,
                            Credits = creditsMade
                        });

                        GameEvent.Create(ecb, new NotificationEvent
                        {
                            TextKey = "Notification/ProducedItem",
                            Item = end.Output
                        }, true);
                    }
                }
            }).Run();
    }
}
