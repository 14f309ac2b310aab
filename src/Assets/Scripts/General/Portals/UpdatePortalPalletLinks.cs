/*
 * Links each sender pallet to the built receiver pallet with the same PortalId at the start of
 * every simulation frame. It also clears the sender's SentItemsThisFrame flag before
 * ProcessPortalPallets runs. First it builds a map from PortalId to receiver entity on the main
 * thread. Then a job stores the match on each sender and points the sender inventory's
 * LinkedFilter at the receiver's inventory.
 */
using Unity.Collections;
using Unity.Entities;
using static Storage;
using static Inventory;

[UpdateInGroup(typeof(EarlySimulationGroup))]
public class UpdatePortalPalletLinks : SystemBase
{
    public EntityQuery portalReceiverQuery;
    
    private EntityQuery _query;

    protected override void OnCreate()
    {
        // Uses the same exclusions as the sender job, so unbuilt or removed receivers are never
        // linked.
        portalReceiverQuery = GetEntityQuery(new EntityQueryDesc[]
        {
            new EntityQueryDesc()
            {
                All = new[]
                {
                    ComponentType.ReadOnly<PortalPalletReceiver>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>(),
                    ComponentType.ReadOnly<RoomContent.Removed>()
                }
            }
        });
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        // The map is sized to the receiver count and allocated as TempJob, because the scheduled
        // job reads it.
        NativeHashMap<int, Entity> receivers = new NativeHashMap<int, Entity>(portalReceiverQuery.CalculateEntityCount(), Allocator.TempJob);

        NativeArray<Entity> receiverEntities = portalReceiverQuery.ToEntityArray(Allocator.Temp);
        NativeArray<PortalPalletReceiver> receiverData = portalReceiverQuery.ToComponentDataArray<PortalPalletReceiver>(Allocator.Temp);
        for (int i = 0; i < receiverEntities.Length; i++)
        {
            // The indexer overwrites, so when two receivers share a PortalId the one later in
            // query order wins.
            receivers[receiverData[i].PortalId] = receiverEntities[i];
        }
        receiverEntities.Dispose();
        receiverData.Dispose();

        var ecbSystem = World.GetOrCreateSystem<EndSimulationEntityCommandBufferSystem>();
        var ecb = ecbSystem.CreateCommandBuffer();
        
        Entities.ForEach(delegate(ref PortalPalletSender sender, in StorageUnit storage)
        {
            sender.SentItemsThisFrame = false;
            
            Entity linkedReceiver;
            // If no receiver matches, linkedReceiver stays Entity.Null. This clears the link, and
            // the inventory's LinkedFilter is left unchanged.
            receivers.TryGetValue(sender.PortalId, out linkedReceiver);
            sender.LinkedToReceiver = linkedReceiver;
            
            var holder = GetComponentDataFromEntity<InventoryHolder>(true)[storage.Inventory];

            if (linkedReceiver == Entity.Null)
                return;
            
            var receiverStorage = GetComponentDataFromEntity<StorageUnit>(true)[linkedReceiver];

            //Always update the receiver, as incase the linked receiver has changed since last frame.
            holder.LinkedFilter = receiverStorage.Inventory;
            ecb.SetComponent(storage.Inventory, holder);
            
        }).WithNone<PlannedForConstruction, UnderConstruction, RoomContent.Removed>()
            .WithStoreEntityQueryInField(ref _query)
            .Schedule();
        
        ecbSystem.AddJobHandleForProducer(Dependency);
        // Disposal waits on the job's handle, so the map stays valid until the job finishes.
        receivers.Dispose(Dependency);
    }
}
