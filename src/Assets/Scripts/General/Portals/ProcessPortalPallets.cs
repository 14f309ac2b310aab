/*
 * Empties each linked sender pallet's inventory into its receiver's inventory once per simulation
 * frame. It relies on LinkedToReceiver, which UpdatePortalPalletLinks sets earlier in the frame.
 * Item moves go through the shared inventory lookup data. Holder changes and the sent and received
 * flags are written through an end-of-simulation command buffer. The animator reads those flags.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using static Storage;
using static Inventory;
using static Equipment;

[UpdateInGroup(typeof(EquipmentSystemGroup))]
[UpdateAfter(typeof(UpdateProcessingMachines))]
public partial class ProcessPortalPallets : SystemBase
{
    /// <summary>
    /// Filled by WithStoreEntityQueryInField, so the system only updates while built sender pallets
    /// exist.
    /// </summary>
    private EntityQuery _query;

    protected override void OnCreate()
    {
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        LookupData data = LookupData.Create(this);
        var ecbSystem = World.GetOrCreateSystem<EndSimulationEntityCommandBufferSystem>();
        var ecb = ecbSystem.CreateCommandBuffer();
        
        Entities.ForEach(delegate(Entity entity, ref PortalPalletSender sender, in StorageUnit senderStorage)
        {
            // Senders whose PortalId had no matching receiver this frame are skipped.
            if (sender.LinkedToReceiver == Entity.Null)
                return;
            
            var receiverStorage = GetComponentDataFromEntity<StorageUnit>(true)[sender.LinkedToReceiver];

            var holder = data.holders[senderStorage.Inventory];
            var receiverHolder = data.holders[receiverStorage.Inventory];

            DynamicBuffer<InventoryUnit> senderBuffer = data.slots[senderStorage.Inventory];
            DynamicBuffer<InventoryUnit> recBuffer = data.slots[receiverStorage.Inventory];

            int itemsMoved = 0;

            bool itemsLeft = true;
            // Each pass moves the whole first slot. When that stack moves, the next stack becomes
            // slot 0. The loop ends when the sender is empty or a move returns 0, for example when
            // the receiver is full.
            while (senderBuffer.Length > 0 && itemsLeft)
            {
                int originalItemCount = senderBuffer[0].StackCount;
                int moved = Inventory.MoveItems(
                    data.holders,
                    data.slots,
                    senderStorage.Inventory,
                    receiverStorage.Inventory,
                    senderBuffer[0],
                    senderBuffer[0].StackCount);

                if (moved > 0)
                {
                    // The stack count read before the move is added, not the returned `moved`
                    // value.
                    itemsMoved += originalItemCount;

                    // The buffers are fetched again so the loop condition and the next
                    // senderBuffer[0] see the slots as they are after the move.
                    senderBuffer = data.slots[senderStorage.Inventory];
                    recBuffer = data.slots[receiverStorage.Inventory];
                }
                else
                {
                    itemsLeft = false;
                }
            }

            if (itemsMoved > 0)
            {
                // Both holders are marked changed only when at least one item moved. They are
                // written through the command buffer, so the values take effect at end of
                // simulation.
                holder.ChangedThisFrame = true;
                receiverHolder.ChangedThisFrame = true;
                sender.SentItemsThisFrame = true;
                ecb.SetComponent<Inventory.InventoryHolder>(senderStorage.Inventory, holder);
                ecb.SetComponent<Inventory.InventoryHolder>(receiverStorage.Inventory, receiverHolder);
                
                var receiver = GetComponentDataFromEntity<PortalPalletReceiver>(true)[sender.LinkedToReceiver];
                receiver.ReceivedItemsThisFrame = true;
                // The receiver's flag is set through the command buffer, so it becomes visible
                // after this frame's simulation ends.
                ecb.SetComponent(sender.LinkedToReceiver, receiver);
            }
        }).WithNone<PlannedForConstruction, UnderConstruction, RoomContent.Removed>()
            .WithStoreEntityQueryInField(ref _query)
            .Schedule();
        
        ecbSystem.AddJobHandleForProducer(Dependency);
        // Finalization runs after the transfer job, using the same lookup data.
        InventoryLookup.ScheduleFinalizationJob(data, Dependency);
    }
}
