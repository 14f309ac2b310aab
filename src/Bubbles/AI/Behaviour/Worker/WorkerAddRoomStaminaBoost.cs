/*
 * Raises a worker's stamina when its move task brings it into a different room. The owner gains
 * the new room's StaminaBoost as a percentage of its current stamina, and, if it has the Tag
 * trait, every worker in that room gains the trait's value as a flat amount. All writes go through
 * the planning command buffer, so they land at that buffer's playback.
 */
using BovineLabs.Event.Systems;
using JetBrains.Annotations;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
namespace Bubbles.AI.Behaviour.Worker {
	[UpdateInGroup(typeof(PlanningSystemGroup))]
	public class WorkerAddRoomStaminaBoost : SystemBase {
		EntityQuery _query;
		protected override void OnCreate() {
			RequireForUpdate(_query);
		}
		protected override void OnUpdate() {
			var statsData = World.GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();
			var minStamina = 0f;
			var ecb = World.GetExistingSystem<PlanningCommandBufferSystem>().CreateCommandBuffer();
			var traitLookup = GetBufferFromEntity<WorkerTraitEntry>(true);
			var traitData = World.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup;
			// Snapshot of every entity with worker, NPC state and stamina components; it is
			// scanned in full for each qualifying task and disposed once the job completes.
			var workers = GetEntityQuery(ComponentType.ReadOnly<global::Worker.State>(), ComponentType.ReadOnly<NPC.State>(), ComponentType.ReadOnly<NPC.Stamina>()).ToEntityArray(Allocator.TempJob);
			Entities.ForEach((Entity taskEntity, in NPCActionMove moving, in NPCTask task) =>
				{
					if (!HasComponent<global::Worker.State>(task.Owner)) {
						return;
					}
					var state = GetComponent<NPC.State>(task.Owner);
					var stamina = GetComponent<NPC.Stamina>(task.Owner);
					// Fires only when both rooms are real entities and differ, so a move inside
					// one room or to or from no room changes nothing.
					if (moving.PreviousRoom != state.CurrentRoom && moving.PreviousRoom != Entity.Null && state.CurrentRoom != Entity.Null) {
						if (stamina.CurrentStamina < stamina.MaxStamina) {
							var value = Stats.GetModifier(statsData, GetBuffer<RoomContentEntry>(state.CurrentRoom), StatType.StaminaBoost);
							if (value > 0) {
								// Percentage gain on current stamina, for example 40 with a boost
								// of 25 gives 10, so 50 after rounding, then clamped to the range
								// 0 to MaxStamina.
								var temp = math.abs(stamina.CurrentStamina * (value / 100f));
								stamina.CurrentStamina = Utils.RoundToInt(stamina.CurrentStamina + temp);
								stamina.CurrentStamina = math.clamp(stamina.CurrentStamina, minStamina, stamina.MaxStamina);
								ecb.SetComponent<NPC.Stamina>(task.Owner, stamina);
							}
						}
						var traitValues = traitLookup[task.Owner];
						WorkerTraits.GetValues(traitData, traitValues, WorkerTrait.Tag, out var chance, out _);
						if (chance > 0) {
							// The list includes the moving worker itself when it is in that room,
							// and any worker already at MaxStamina is skipped.
							foreach (var worker in workers) {
								if (GetComponent<NPC.State>(worker).CurrentRoom == state.CurrentRoom) {
									var otherStamina = GetComponent<NPC.Stamina>(worker);
									if (otherStamina.CurrentStamina < otherStamina.MaxStamina) {
										otherStamina.CurrentStamina = Utils.RoundToInt(otherStamina.CurrentStamina + chance);
										otherStamina.CurrentStamina = math.clamp(otherStamina.CurrentStamina, minStamina, otherStamina.MaxStamina);
										ecb.SetComponent<NPC.Stamina>(worker, otherStamina);
									}
								}
							}
						}
					}
				})
				.WithName("Worker_Add_Room_Stamina")
				.WithStoreEntityQueryInField(ref _query)
				.WithReadOnly(statsData)
				.WithReadOnly(traitData)
				.WithReadOnly(workers)
				.WithDisposeOnCompletion(statsData)
				.WithDisposeOnCompletion(workers)
				.Run();
		}

	}

}
