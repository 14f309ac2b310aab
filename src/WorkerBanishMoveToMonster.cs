/*
 * Runs on every active banish task, Idle or not, to cut a walk short and start the throw. While a
 * Move action is running it compares positions each frame and, once in range, removes the move
 * components and sets MoveNotNeeded. That step then queues the throw animation, sets Banish and
 * adds Idle back, so WorkerBanishMonster finishes the task after the animation drains.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public partial class WorkerBanishMoveToMonster : SystemBase
{
	private EntityQuery _query;

	protected override void OnCreate()
	{
		// Skips updates while no entity matches the lambda's query, which
		// WithStoreEntityQueryInField writes into _query.
		RequireForUpdate(_query);
	}

	protected override void OnUpdate()
	{
		var commandBufferSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
		var ecb = commandBufferSystem.CreateCommandBuffer();

		Entities
			.WithAll<NPCTask.Active>()
			.WithNone<NPCTask.Finished>()
			.WithStoreEntityQueryInField(ref _query)
			.ForEach((Entity taskEntity, ref WorkerTaskBanishMonster banish, ref DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
			{
				var ownerPosition = GetComponent<Translation>(task.Owner).Value;

				if (banish.State == WorkerTaskBanishMonster.TaskState.MoveToMonster)
				{
					// Stop walking as soon as the monster is within reach on the same floor
					if (!HasComponent<NPCActionMove>(taskEntity))
						return;

					var monsterPosition = GetComponent<Translation>(banish.Monster).Value;
					if (ownerPosition.y == monsterPosition.y && math.abs(monsterPosition.x - ownerPosition.x) < banish.MonsterSpookRadius)
					{
						// Both move components are removed through the command buffer, so they go
						// at playback while the state changes immediately.
						ecb.RemoveComponent<NPCActionMove>(taskEntity);
						ecb.RemoveComponent<NPCActionMove.Initialized>(taskEntity);
						banish.State = WorkerTaskBanishMonster.TaskState.MoveNotNeeded;
					}
					return;
				}

				if (banish.State == WorkerTaskBanishMonster.TaskState.MoveNotNeeded)
				{
					// At the monster: throw the potion (tracked by WorkerBanishTrackBottle), turned towards it
					var animation = GetComponent<AnimationState>(task.Owner);
					// Faces the monster: with monster x 2 and owner x 5 the flip is set to true.
					animation.HorizontalFlip = GetComponent<Translation>(banish.Monster).Value.x < ownerPosition.x;
					SetComponent(task.Owner, animation);
					actions.Clear();
					actions.Add(new NPC.Action
					{
						Type = NPC.ActionType.PlayAnimation,
						Text = "Throw",
						Item = banish.Potion,
						Flags = (int)NPCActionPlayAnimation.AnimationFlags.UseThrowAttachment
					});
					banish.State = WorkerTaskBanishMonster.TaskState.Banish;
					banish.PreviousBottleX = ownerPosition.x;
					ecb.AddComponent<NPCTask.Idle>(taskEntity);
				}
			})
			.Schedule();

		commandBufferSystem.AddJobHandleForProducer(Dependency);
	}
}
