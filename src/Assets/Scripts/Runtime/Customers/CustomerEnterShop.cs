/*
 * Walks a customer into the shop in two phases, driven by the task entity. On the first update of
 * an active, idle task without Initialized, the owner is placed at the spawn edge on the entrance
 * row, may get a move modifier, gets a queued move to the entrance, and the task is marked
 * Initialized. Later, once the action buffer has emptied, a modifier flagged ClearOnEnterShop is
 * removed and the task finishes.
 */
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;


[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(Customer.CustomerActionPlanner))]
public class CustomerEnterShop : SystemBase
{
	private EntityQuery _query;

	protected override void OnCreate()
	{
		RequireSingletonForUpdate<GameInitialized>();
		RequireForUpdate(_query);
	}

	protected override void OnUpdate()
	{
		var commandBufferSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
		var ecb = commandBufferSystem.CreateCommandBuffer();
		var spawnX = GameManager.Tutorial.CustomerSpawnPosition();

		Entities
			.WithStoreEntityQueryInField(ref _query)
			.WithAll<NPCTask.Active, NPCTask.Idle>()
			.ForEach((Entity taskEntity,
				ref DynamicBuffer<NPC.Action> actions,
				in CustomerTaskEnterShop enter,
				in NPCTask task) =>
		{
			if (!HasComponent<NPCTask.Initialized>(taskEntity))
			{
				Debug.Log("*** START ENTER SHOP");

				var npcPosition = enter.Entrance.Position;
				// Only x changes. Entering from the right starts at +spawnX and from the left at
				// -spawnX, on the entrance's row.
				npcPosition.x = enter.Entrance.EnterFromRight ? spawnX : -spawnX;
				
				var translation = GetComponent<Translation>(task.Owner);
				translation.Value = House.TileFloorToWorld(npcPosition);
				// This is written through the command buffer, so the teleport applies at playback,
				// not inside this job.
				ecb.SetComponent(task.Owner, translation);
				
				// An existing NPCMoveModifier is left alone. The override's walk only applies when
				// there is none.
				if (HasComponent<AnimationOverride>(task.Owner) &&
				    !HasComponent<NPCMoveModifier>(task.Owner))
				{
					var animationOverride = GetComponent<AnimationOverride>(task.Owner);
					if (!animationOverride.EnterShop.IsEmpty)
					{
						// A speed of 0 counts as unset and gives a multiplier of 1.
						// ClearOnEnterShop marks this modifier for removal in the finish phase.
						ecb.AddComponent(task.Owner, new NPCMoveModifier()
						{
							WalkAnimation = animationOverride.EnterShop,
							MoveSpeedMultiplier = animationOverride.EnterShopMoveSpeed != 0 ? animationOverride.EnterShopMoveSpeed : 1f,
							ClearOnEnterShop = true
						});
					}

					// Walking in from the right needs the walk animation flipped horizontally.
					if (enter.Entrance.EnterFromRight)
					{
						GameEvent.Create(ecb, new AnimationChange()
						{
							Entity = task.Owner,
							Flags = AnimationUpdateFlags.ForceUpdate,
							Animation = "Walk",
							HorizontalFlip = true
						});
					}
					actions.Add(new NPC.Action()
					{
						Type = NPC.ActionType.Move,
						TargetPosition = House.TileFloorToWorld(enter.Entrance.Position)
					});
					// It is queued after the move, so the end animation plays once the customer
					// reaches the entrance.
					if (!animationOverride.EnterShopEnd.IsEmpty)
					{
						actions.Add(new NPC.Action()
						{
							Type = NPC.ActionType.PlayAnimation,
							Text = animationOverride.EnterShopEnd
						});
					}
				}
				else
				{
					if (enter.Entrance.EnterFromRight)
					{
						GameEvent.Create(ecb, new AnimationChange()
						{
							Entity = task.Owner,
							Flags = AnimationUpdateFlags.ForceUpdate,
							Animation = "Walk",
							HorizontalFlip = true
						});
					}
					actions.Add(new NPC.Action()
					{
						Type = NPC.ActionType.Move,
						TargetPosition = House.TileFloorToWorld(enter.Entrance.Position)
					});
				}

				// Marks setup as done, so later updates only check for completion.
				ecb.AddComponent(taskEntity, new NPCTask.Initialized());
			}	
			else if (actions.Length == 0)
			{
				Debug.Log("*** FINISH ENTER SHOP");
				
				// Only modifiers flagged for entering the shop are removed. Others stay on the
				// owner.
				if (HasComponent<NPCMoveModifier>(task.Owner) && GetComponent<NPCMoveModifier>(task.Owner).ClearOnEnterShop)
					ecb.RemoveComponent<NPCMoveModifier>(task.Owner);

				NPCTask.FinishTask(ecb, taskEntity, task.Owner);
			}
		}).Schedule();

		commandBufferSystem.AddJobHandleForProducer(Dependency);
	}
}
