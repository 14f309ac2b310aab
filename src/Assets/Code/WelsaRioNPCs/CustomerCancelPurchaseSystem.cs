/*
 * Cancels initialized customer purchase tasks whose cash register lacks a CashRegister component
 * or is marked Removed, and clears their queued actions. It runs after planning and before
 * purchase handling and defers cancellation to the end-of-simulation command buffer.
 */
using static Customer;
using static RoomContent;
using Unity.Entities;

[UpdateAfter(typeof(CustomerActionPlanner))]
[UpdateBefore(typeof(CustomerHandlePurchase))]
[UpdateInGroup(typeof(NPCSystemGroup))]
public class CustomerCancelPurchase : SystemBase
{
	private EntityQuery _query;
	
	protected override void OnCreate()
	{
		// Uses the query stored by the ForEach below, so updates happen only while matching tasks
		// exist.
		RequireForUpdate(_query);
	}
	
	protected override void OnUpdate()
	{
		var ecbSystem = World.GetOrCreateSystem<EndSimulationEntityCommandBufferSystem>();
		var ecb = ecbSystem.CreateCommandBuffer();
		
		Entities
			.WithName("Cancel_Purchase_Task")
			.WithAll<NPCTask.Initialized>()
			.WithStoreEntityQueryInField(ref _query)
			.ForEach((Entity taskEntity, ref CustomerTaskPurchase purchase, ref DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
			{
				if (!HasComponent<Shop.CashRegister>(purchase.CashRegister) || HasComponent<Removed>(purchase.CashRegister))
				{
					NPCTask.CancelTask(ecb, taskEntity, task, task.Owner, true, true);
					actions.Clear();
					return;
				}
			}).Schedule();
		
		// The buffer waits for the scheduled job before playing back.
		ecbSystem.AddJobHandleForProducer(Dependency);
	}
}
