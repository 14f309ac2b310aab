/*
 * Turns buildings under construction into construction work orders and cancels them again. The
 * planner system queues its changes through the planning command buffer, which creates an order
 * entity and lists it in the WorkOrderList buffer. It then tags the building with
 * ConstructionOrdered so later updates skip it. CancelRoomConstructionOrder finds such an order
 * through that buffer and marks it for cancellation.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;

public class ConstructionOrderPlanner
{
    /// <summary>
    /// Works directly through the EntityManager, so the changes apply at once rather than at
    /// command buffer playback.
    /// </summary>
    public static void CancelRoomConstructionOrder(Entity roomEntity)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        Entity orderList = GameManager.Singletons.GetEntity<WorkOrderList>();

        DynamicBuffer<WorkOrderEntry> orders = manager.GetBuffer<WorkOrderEntry>(orderList);

        // Only the first construction order targeting the room is cancelled; if none matches,
        // nothing happens.
        for (int i = 0; i < orders.Length; i++)
        {
            if (orders[i].Type == WorkOrder.OrderType.Construction &&
                manager.GetComponentData<WorkOrder>(orders[i].Entity).Target == roomEntity)
            {
                manager.AddComponent<WorkOrder.Cancel>(orders[i].Entity);
                // Adding a component is a structural change, so the loop ends here instead of
                // reading the buffer again.
                return;
            }
        }
    }

    [UpdateInGroup(typeof(PlanningSystemGroup))]
    [UpdateAfter(typeof(WorkOrderPlanner.CreateWorkOrders))]
    public partial class CreateConstructionOrders : SystemBase
    {
        private EntityQuery MissingOrderGroup;

        protected override void OnUpdate()
        {
            Profiler.BeginSample("ConstructionOrderPlanner");

            var ecb = World.GetExistingSystem<PlanningCommandBufferSystem>().CreateCommandBuffer();

            Entity orderList = GetSingletonEntity<WorkOrderList>();
            
            // Every order created in this pass gets the same timestamp and the configured
            // construction priority.
            float time = GetSingleton<GameTime>().Time;

            float constructionPriority = GameManager.Config.workers.constructionTaskPriority;

            // Uses the same query the ForEach below fills in, counting buildings that still lack
            // an order before any are created.
            UnityEngine.Assertions.Assert.IsTrue(MissingOrderGroup.CalculateEntityCount() < 10,
                "NEW Construction Order planner: Number of entities without a existing order is above 10. Possible bug. Open profiler for more information.");

            Entities
                .WithName("Create_Construction_Orders")
                .WithStoreEntityQueryInField(ref MissingOrderGroup)
                .WithAll<UnderConstruction>() // UnderConstruction so that debris cleanup is not included
                .WithNone<ConstructionOrdered>()
                .WithNone<PlannedForConstruction>()
                .WithNone<MarkedForRemoval>()
                .ForEach((Entity entity) =>
                {
                    WorkOrder order = new WorkOrder
                    {
                        Timestamp = time,
                        Priority = constructionPriority,
                        Type = WorkOrder.OrderType.Construction,
                        Target = entity
                    };

                    // The new entities only exist once the planning command buffer plays back.
                    Entity orderEntity = ecb.CreateEntity();
                    ecb.AddComponent<WorkOrder>(orderEntity, order);
                    ecb.AddComponent<DebugName>(orderEntity, new DebugName { Value = "Work Order: Construct" });

                    ecb.AppendToBuffer(orderList, new WorkOrderEntry
                    {
                        Type = order.Type,
                        Entity = orderEntity,
                        Machine = entity
                    });

                    // Links the building to its order and keeps it out of this query on later
                    // updates.
                    ecb.AddComponent(entity, new ConstructionOrdered { WorkOrder = orderEntity });
                })
                .Schedule();

            // Makes the command buffer system wait for the scheduled job before playing back its
            // commands.
            World.GetExistingSystem<PlanningCommandBufferSystem>().AddJobHandleForProducer(Dependency);

            Profiler.EndSample();
        }
    }
}
