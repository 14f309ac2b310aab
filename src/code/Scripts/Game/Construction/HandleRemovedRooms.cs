/*
 * Refunds part of the construction cost of rooms tagged Room.Removed and destroys them through the
 * planning command buffer. The update stops early when no House singleton exists.
 */
using Unity.Entities;
using Unity.Profiling;
using UnityEngine;

[UpdateAfter(typeof(PlanningSystemGroup))]
[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateBefore(typeof(Ledger.CollectTransactionEvents))]
public partial class HandleRemovedRooms : SystemBase
{
    /// <summary>
    /// Filled by WithStoreEntityQueryInField, so the system updates only while removed rooms exist.
    /// </summary>
    private EntityQuery _query;
    
    protected override void OnCreate()
    {
        RequireForUpdate(_query);
    }

    readonly ProfilerMarker Marker = new ProfilerMarker("Destroy_Removed_Rooms");
    protected override void OnUpdate()
    {
        if (!HasSingleton<House>())
        {
            Debug.LogError("HandleRemovedRooms.OnUpdate(): Unable to acquire Ledger Singleton component");
            return;
        }
        var buffer = World.GetExistingSystem<PlanningCommandBufferSystem>().CreateCommandBuffer();
        Marker.Begin();
        Entities.WithAll<Room.Removed>().WithStoreEntityQueryInField(ref _query).WithoutBurst().ForEach((Entity entity, in Room room) =>
        {
            var roomManager = GameManager.RoomManager;
            var style = roomManager.GetRoomStyle(room.BaseStyleId.ToString());
            var size = style.GetMinSize();
            // This is the area beyond the style's minimum size. For example, 4x3 bounds with a 2x2
            // minimum gives 12 - 4 = 8 tiles.
            var area = room.Bounds.size.x * room.Bounds.size.y - size.x * size.y;
            // With a base cost of 100 and 10 per extra tile, 8 tiles give 180. A return percentage
            // of 50 then gives 90. Each int cast truncates.
            var cost = style.baseConstructionCost + (int)(area * style.additionalCostPerTile);
            cost = (int)(cost * GameManager.Config.construction.constructionCostReturnPercentage / 100f);
            // A zero refund creates no transaction, but the room is destroyed either way.
            if (cost != 0)
            {
                var transactionEvent = new Ledger.TransactionEvent
                {
                    Type = Ledger.TransactionType.Construction,
                    SubType = Ledger.TransactionSubType.Room,
                    DatabaseId = style.Id,
                    Credits = cost
                };
                Ledger.CreateTransaction(buffer, transactionEvent);
            }
            

            buffer.DestroyEntity(entity);
        }).Run();
        Marker.End();
    }
}
