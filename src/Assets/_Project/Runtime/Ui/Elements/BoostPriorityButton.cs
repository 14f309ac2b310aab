/*
 * When clicked, raises every work order bound to the machine entity of the parent panel to
 * priority 10000.
 */
using Unity.Entities;
using Unity.Collections;
using UnityEngine;
using static Equipment;

public class BoostPriorityButton : MonoBehaviour
{
	public void OnClick()
	{
		Entity entity = transform.parent.GetComponent<EntityUIPanel>().Entity;
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

		if (entityManager.HasComponent<ProductionStatus>(entity))
		{
			ProductionStatus productionStatus = entityManager.GetComponentData<ProductionStatus>(entity);

			// Machines that are idle or blocked by full storage are left unchanged.
			if (productionStatus.State is ProductionState.Idle or ProductionState.StorageBlocked)
			{
				return;
			}
		}

		// Only machines that are processing, waiting for input or needing an operator are boosted.
		// The buffer is copied to a temporary array, and each matching order's WorkOrder component
		// is rewritten.
		if (entityManager.HasComponent<Processing>(entity) || entityManager.HasComponent<WaitingForInput>(entity) || entityManager.HasComponent<NeedsOperator>(entity))
		{
			Entity workOrderEntity = GameManager.Singletons.GetEntity<WorkOrderList>();
			DynamicBuffer<WorkOrderEntry> workOrders = entityManager.GetBuffer<WorkOrderEntry>(workOrderEntity);
			NativeArray<WorkOrderEntry> sortedOrders = workOrders.ToNativeArray(Allocator.Temp);

			foreach (WorkOrderEntry order in sortedOrders)
			{
				if (order.Machine == entity)
				{
					WorkOrder workOrder = entityManager.GetComponentData<WorkOrder>(order.Entity);
					workOrder.Priority = 10000;
					entityManager.SetComponentData(order.Entity, workOrder);
				}
			}
		}
	}
}
