/*
 * Charges a worker stamina and grants experience each time an active equipment work block
 * finishes. The worker is the construction task's owner, or failing that the machine's operator;
 * traits and mood scale the drain. Stamina, an ExperienceGained event and a CheckRest request are
 * recorded into the NPC command buffer.
 */
using BovineLabs.Event.Systems;
using JetBrains.Annotations;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
namespace Bubbles.AI.Behaviour.Worker {
	/// <summary>
	/// Drains a worker's stamina when they do a work block in an equipment room.
	/// </summary>
	[UpdateInGroup(typeof(NPCSystemGroup)), UpdateAfter(typeof(WorkerConstructAction))]
	public class WorkerDrainEquipmentStamina : SystemBase {
		/// <summary>
		/// Runs as a scheduled job, so the command buffer system is given its handle and waits for
		/// the job before playing back.
		/// </summary>
		[UsedImplicitly]
		protected override void OnUpdate() {
			var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
			var xpGain = GameManager.Config.workers.xpGainPerTimeBlock;
			var traitDataList = GetBufferFromEntity<WorkerTraitData>(true);
			var traitData = World.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup;
			var moodModifiers = World.GetExistingSystem<WorkerUpdateMood>().moodModifiers;
			var minStamina = GameManager.Config.workers.minStamina;
			Entities.ForEach((in Equipment.WorkBlockFinishedEvent finished) =>
				{
					if (!finished.IsActiveBlock) {
						return;
					}
					// If there is no construction task and no operator, the block is ignored.
					var workerEntity = Entity.Null;
					if (finished.ConstructionTask != Entity.Null) {
						var task = GetComponent<NPCTask>(finished.ConstructionTask);
						workerEntity = task.Owner;
					}
					else if (HasComponent<Equipment.HasOperator>(finished.MachineEntity)) {
						var hasWorker = GetComponent<Equipment.HasOperator>(finished.MachineEntity);
						workerEntity = hasWorker.Worker;
					}
					if (workerEntity != Entity.Null) {
						var state = GetComponent<global::Worker.State>(workerEntity);
						var stamina = GetComponent<NPC.Stamina>(workerEntity);
						var traitValues = GetBuffer<WorkerTraitEntry>(workerEntity);
						// Cost multiplier starts at 1, drops by each trait's percentage and shifts
						// by the mood multiplier's excess over 1; for example Strong_Arm 10 and
						// mood 1.2 give 1 - 0.1 + 0.2 = 1.1, so a rate of 5 drains 5.5.
						var staminaCost = 1f;
						WorkerTraits.GetValues(traitData, traitValues, WorkerTrait.Strong_Arm, out var strongArm, out _);
						staminaCost -= strongArm / 100f;
						WorkerTraits.GetValues(traitData, traitValues, WorkerTrait.Workhorse, out var workHorse, out _);
						staminaCost -= workHorse / 100f;

						var staminaRate = state.StaminaRate;
						var moodModifier = WorkerUpdateMood.GetMoodModifiers(moodModifiers, state.MoodStatus);
						staminaCost += moodModifier.StaminaMultiplier - 1f;
						staminaRate *= staminaCost;
						stamina.CurrentStamina -= staminaRate;
						// Only a lower bound is applied; the configured minimum is the floor.
						stamina.CurrentStamina = math.max(stamina.CurrentStamina, minStamina);
						GameEvent.Create(ecb, new ExperienceGained { Worker = workerEntity, Experience = xpGain }, true);
						ecb.SetComponent<NPC.Stamina>(workerEntity, stamina);
						// WasWorkFinished is true when bit 16 of BlockIndex is set.
						ecb.AddComponent<global::Worker.CheckRest>(workerEntity, new global::Worker.CheckRest() { WasWorkFinished = ( finished.BlockIndex & 65536 ) != 0 });
					}
				})
				.WithReadOnly(traitData)
				.Schedule();
			World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
		}
	}
}
