/*
 * Picks the banish task's next step from banish.State once the NPC's action queue drains: queue a
 * Move to banish.Monster, hand off to WorkerBanishMoveToMonster for the throw, restart the task,
 * or finish it. Only Idle tasks are seen; this system drops that tag before the throw and the
 * other system adds it back.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class WorkerBanishMonster : SystemBase
{
	private EntityQuery _query;

	protected override void OnCreate()
	{
		RequireForUpdate(_query);
	}

	protected override void OnUpdate()
	{
		var commandBufferSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
		var ecb = commandBufferSystem.CreateCommandBuffer();

		Entities
			.WithAll<NPCTask.Active, NPCTask.Idle>()
			.WithNone<NPCTask.Finished>()
			.WithStoreEntityQueryInField(ref _query)
			.ForEach((Entity taskEntity, ref WorkerTaskBanishMonster banish, ref DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
			{
				// Queued actions are still running, so the next step is chosen only once all of
				// them have completed.
				if (actions.Length != 0)
					return;

				if (banish.State == WorkerTaskBanishMonster.TaskState.MoveToMonster)
				{
					var monsterPosition = GetComponent<Translation>(banish.Monster).Value;
					var ownerPosition = GetComponent<Translation>(task.Owner).Value;
					// Same floor means exactly equal y; e.g. owner x 3, monster x 5 and radius 4
					// give a gap of 2, so the throw can start without walking.
					if (ownerPosition.y == monsterPosition.y && math.abs(monsterPosition.x - ownerPosition.x) < banish.MonsterSpookRadius)
					{
						banish.State = WorkerTaskBanishMonster.TaskState.MoveNotNeeded;
						ecb.RemoveComponent<NPCTask.Idle>(taskEntity);
						return;
					}

					actions.Add(new NPC.Action { Type = NPC.ActionType.Move, Target1 = banish.Monster });
					return;
				}

				if (banish.State == WorkerTaskBanishMonster.TaskState.FetchPotion)
				{
					var inventory = GetComponent<NPC.State>(task.Owner).Inventory;
					// An empty inventory sends the state back to None and drops the task's
					// Initialized tag instead of walking.
					if (GetBuffer<InventoryUnit>(inventory).Length == 0)
					{
						banish.State = WorkerTaskBanishMonster.TaskState.None;
						ecb.RemoveComponent<NPCTask.Initialized>(taskEntity);
						return;
					}

					banish.State = WorkerTaskBanishMonster.TaskState.MoveToMonster;
					actions.Add(new NPC.Action { Type = NPC.ActionType.Move, Target1 = banish.Monster });
					return;
				}

				if (banish.State == WorkerTaskBanishMonster.TaskState.Banish || banish.State == WorkerTaskBanishMonster.TaskState.BanishDone)
				{
					actions.Clear();
					ecb.RemoveComponent<NPCMoveModifier>(task.Owner);
					NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, true);
				}
			})
			.Schedule();

		commandBufferSystem.AddJobHandleForProducer(Dependency);
	}
}
