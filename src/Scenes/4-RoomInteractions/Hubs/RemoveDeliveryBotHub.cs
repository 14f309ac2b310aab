/*
 * When a bot hub's room content is removed and not moved, every bot in its ActiveBot buffer gets
 * Worker.Dismissed, before removed room content is cleaned up.
 */
using ActiveBot = DeliveryBotHub.ActiveBot;

using Unity.Collections;
using Unity.Entities;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateBefore(typeof(CleanupRemovedRoomContent))]
public partial class RemoveDeliveryBotHub : SystemBase
{
	private EntityQuery _query;

	protected override void OnCreate()
	{
		RequireForUpdate(_query);
	}

	protected override void OnUpdate()
	{
		// Structural changes can't happen mid-iteration, so dismissals are queued and played back
		// afterwards.
		var ecb = new EntityCommandBuffer(Allocator.Temp);

		Entities
			.WithStoreEntityQueryInField(ref _query)
			.ForEach((Entity entity, ref DynamicBuffer<ActiveBot> bots, in RoomContent content, in RoomContent.Removed removed) =>
			{
				// Relocated content keeps its bots.
				if (removed.MovedToRoom != Entity.Null)
					return;

				foreach (var bot in bots)
					ecb.AddComponent<Worker.Dismissed>(bot.Bot);
			})
			.Run();

		ecb.Playback(EntityManager);
		ecb.Dispose();
	}
}
