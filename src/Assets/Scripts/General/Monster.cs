/*
 * Spawns monster entities and drives their behaviour. SpawnMonster picks a prefab and start
 * position for each monster type. InstantiateMonster places the entity, records its room and sets
 * the horizontal range it wanders in. Each frame MonsterHit turns a HitByBanish component into
 * either a knockout or a Banished tag. MonsterIdling runs after it: it counts down knockouts,
 * removes banished monsters (ogres first run off screen) and sends idle monsters to random x
 * positions. Both systems queue their changes through the NPC command buffer.
 */
using System;

using AK.Wwise;

using BovineLabs.Event.Systems;


using PixelCrushers.DialogueSystem;

using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;

using UnityEngine;

using Debug = UnityEngine.Debug;
using Random = Unity.Mathematics.Random;

/// <summary>
/// Holds tuning values copied from MonsterAuthoring plus runtime state written by the spawn helpers
/// and the two systems below.
/// </summary>
public struct Monster : IComponentData
{
	public MonsterType Type;

	public Guid BanishBaseRecipeId;
	public float SpookRadius;

	public float MinIdleTime;
	public float MaxIdleTime;

	public float MoveSpeedMultiplier;

	/// <summary>
	/// Has two uses: how long an idle monster waits before its next move, or how much knockout time
	/// is left while KnockedOut is set.
	/// </summary>
	public float IdleDuration;
	public bool KnockedOut;

	public int NumNPCsSpooked;

	/// <summary>
	/// Horizontal wander range used by MonsterIdling, set once in InstantiateMonster.
	/// </summary>
	public float MinX;
	public float MaxX;

	public static Entity InstantiateMonster(string prefabId, float3 initialPosition)
	{
		var em = World.DefaultGameObjectInjectionWorld.EntityManager;
		var monsterPrefab = EntityPrefabManager.GetPrefab(prefabId);
		// A missing prefab yields Entity.Null, which SpawnMonster also returns.
		if (monsterPrefab == Entity.Null)
		{
			Debug.LogError($"Monster prefab {prefabId} not found");
			return Entity.Null;
		}

		var monster = em.Instantiate(monsterPrefab);
		em.SetComponentData(monster, new Translation { Value = initialPosition });

		var state = em.GetComponentData<NPC.State>(monster);
		var pathFinder = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().PathFinder;
		// CurrentRoom stays Entity.Null when the position lies in no room, which sends the code to
		// the outdoor branch below.
		state.CurrentRoom = House.RoomAtTilePosition(House.WorldToTile(initialPosition), pathFinder.Rooms);
		em.SetComponentData(monster, state);

		var monsterComponent = em.GetComponentData<Monster>(monster);
		if (state.CurrentRoom != Entity.Null)
		{
			var monsterRoom = em.GetComponentData<Room>(state.CurrentRoom);
			// Insets the range from the room walls, e.g. bounds xMin 10 and xMax 20 give a range
			// of 11 to 18.
			monsterComponent.MinX = monsterRoom.Bounds.xMin + 1;
			monsterComponent.MaxX = monsterRoom.Bounds.xMax - 2;
		}
		else
		{
			// Outside the house, the range is the strip between the customer spawn point and the
			// construction area on the side where the monster starts. For example, spawn x 50 on
			// the left gives MinX -43 and MaxX equal to construction xMin minus 2.
			if (initialPosition.x < 0) // left side.
			{
				monsterComponent.MinX = -GameManager.HouseSceneManager.Scene.customerSpawnXPosition + 7;
				monsterComponent.MaxX = GameManager.HouseSceneManager.Scene.constructionBounds.xMin - 2;
			}
			else
			{
				monsterComponent.MinX = GameManager.HouseSceneManager.Scene.constructionBounds.xMax + 2;
				monsterComponent.MaxX = GameManager.HouseSceneManager.Scene.customerSpawnXPosition - 7;
			}
		}

		em.SetComponentData(monster, monsterComponent);

		return monster;
	}

	public static Entity SpawnMonster(MonsterType monsterType)
	{
		string prefab;
		float3 initialPosition = float3.zero;

		switch (monsterType)
		{
			case MonsterType.Ghost:
				prefab = "Monster_Ghost";
				// Ghosts use rooms whose bottom edge is at y -1 or higher.
				if (!PickSpawnRoom(-1, int.MaxValue, out var room))
					return Entity.Null;
				
				initialPosition = new float3(room.Bounds.xMin + 2, room.Bounds.yMin + 1, 0);
				break;
			
			case MonsterType.Ogre:
				prefab = "Monster_Ogre";
				var spawnXPosition = GameManager.HouseSceneManager.Scene.customerSpawnXPosition;
				// Picks either side with equal chance. If the entrance on that side is blocked, a
				// single flip moves the ogre to the other side.
				if (UnityEngine.Random.value < 0.5f)
					spawnXPosition *= -1;

				if ((spawnXPosition > 0 && GameManager.HouseSceneManager.Scene.blockRightEntrance) || 
				    (spawnXPosition < 0 && GameManager.HouseSceneManager.Scene.blockLeftEntrance))
					spawnXPosition *= -1;

				initialPosition = new float3(spawnXPosition, 0, 0);
				break;
			
			case MonsterType.Skeleton:
				prefab = "Monster_Skeleton";

				// Skeletons use rooms whose bottom edge is at y -1 or lower, at a random x inside
				// the inset range.
				if (!PickSpawnRoom(-int.MaxValue, -1, out var room2))
					return Entity.Null;

				initialPosition = new float3(UnityEngine.Random.Range(room2.Bounds.xMin + 1, room2.Bounds.xMax - 2), room2.Bounds.yMin + 1, 0);
				break;

			default:
				return Entity.Null;
		}

		var monster = InstantiateMonster(prefab, initialPosition);
		var state = World.DefaultGameObjectInjectionWorld.EntityManager;

		// Ogres walk in from outside with no intro. Other monsters play Emerge, set game speed to
		// 1 while keeping the current pause state, pull the camera to the monster, shake the
		// screen and close open panels.
		if (monsterType != MonsterType.Ogre)
		{
			NPC.CreateTask(state, monster, Entity.Null, new NPCTaskPlayAnimation { AnimationName = "Emerge" });

			var gameTime = GameManager.Singletons.Get<GameTime>();
			GameEvent.Create(new ChangeGameSpeed { NewGameSpeed = 1, IsPaused = gameTime.IsPaused, IsUserInput = false });

			GameManager.UIManager.targetCamera.MoveToEntity(monster, 10, 1.0f, 0, 0);
			GameManager.UIManager.ShakeScreen(0.1f, 0.75f, 1);

			GameManager.UIManager.HideUIPanels();
			GameManager.UIManager.HideAllEntityPanels();

			if (GameManager.UIManager.ledgerPanel.IsVisible)
				GameManager.UIManager.ledgerPanel.Hide();
		}

		return monster;
	}

	/// <summary>
	/// Collects rooms that are not staircases, are of one of the five listed types, hold no cash
	/// register or cultivator, and have Bounds.yMin within [yMin, yMax]. It then picks one at
	/// random. It returns false and a default room when none qualify.
	/// </summary>
	private static bool PickSpawnRoom(int yMin, int yMax, out Room room)
	{
		var em = World.DefaultGameObjectInjectionWorld.EntityManager;
		room = default;
		
		var rooms = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().Rooms;
		// The Temp allocation is freed automatically at the end of the frame, so the list is not
		// disposed here.
		var possibleRooms = new NativeList<Room>(128, Allocator.Temp);
		foreach (var roomKVP in rooms)
		{
			if (roomKVP.Value.IsStaircase)
				continue;

			if (roomKVP.Value.Type == RoomType.Arboretum ||
			    roomKVP.Value.Type == RoomType.Shop ||
			    roomKVP.Value.Type == RoomType.CrewQuarters ||
			    roomKVP.Value.Type == RoomType.AlchemyLab ||
			    roomKVP.Value.Type == RoomType.Marketing)
			{
				var contentBuffer = em.GetBuffer<RoomContentEntry>(roomKVP.Key);
				var noCashRegister = true;
				foreach (var entryEntity in contentBuffer)
				{
					if (em.HasComponent<Shop.CashRegister>(entryEntity.Value) || em.HasComponent<Cultivator>(entryEntity.Value))
					{
						noCashRegister = false;
						break;
					}
				}

				if (noCashRegister)
				{
					var candidateRoom = roomKVP.Value;
					if (candidateRoom.Bounds.yMin >= yMin && candidateRoom.Bounds.yMin <= yMax)
						possibleRooms.Add(roomKVP.Value);
				}
			}
		}

		if (possibleRooms.Length == 0)
			return false;

		room = possibleRooms[UnityEngine.Random.Range(0, possibleRooms.Length)];
		return true;
	}

	[UpdateInGroup(typeof(NPCSystemGroup))]
	[UpdateAfter(typeof(MonsterHit))]
	public class MonsterIdling : SystemBase
	{
		private EntityQuery _query;

		protected override void OnCreate()
		{
			// The system only updates while entities match the ForEach query, which
			// WithStoreEntityQueryInField stores in _query.
			RequireForUpdate(_query);
		}

		protected override void OnUpdate()
		{
			var spawnX = GameManager.HouseSceneManager.Scene.customerSpawnXPosition;

			var gameTime = GetSingleton<GameTime>();
			var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
			// The seed is at least 1 because Unity.Mathematics.Random does not accept a zero seed.
			var random = new Random((uint)UnityEngine.Random.Range(1, int.MaxValue));

			Entities
				.WithStoreEntityQueryInField(ref _query)
				.ForEach((Entity entity, ref Monster monster, in Translation translation) =>
				{
					// Waits while a task change is pending, so it does not queue a second task on
					// top of it.
					if (HasComponent<NPC.SwitchTask>(entity))
						return;
					
					// Only idle or knocked-out monsters go on. A moving monster is left alone
					// until its task finishes.
					if (!HasComponent<NPC.Idle>(entity) && !monster.KnockedOut)
						return;

					if (HasComponent<Monster.Banished>(entity))
					{
						// The first time an idle ogre is handled, it is sent running to the
						// off-screen spawn point on the side of its wander range and marked
						// MovingOut. Once it is idle again it falls through and is destroyed.
						// Other monster types are destroyed at once.
						if (monster.Type == MonsterType.Ogre)
						{
							var banishComponent = GetComponent<Monster.Banished>(entity);
							if (!banishComponent.MovingOut)
							{
								// A negative MinX means the wander range is on the left side, so
								// the ogre exits to the left.
								var outsideDestination = new float3(monster.MinX < 0 ? -spawnX : spawnX, translation.Value.y, 0);
								NPC.CreateTask(ecb, entity, Entity.Null, new NPCTaskMove { TargetPosition = outsideDestination });

								banishComponent.MovingOut = true;

								ecb.AddComponent(entity, new NPCMoveModifier { WalkAnimation = "Ogre Panic Run", MoveSpeedMultiplier = 1.5F });
								ecb.SetComponent(entity, banishComponent);

								return;
							}
						}
						
						ecb.DestroyEntity(entity);
						return;
					}

					if (monster.KnockedOut)
					{
						// Counts down game time. When the count drops below zero, the monster
						// plays Reform and then waits 5 seconds before it moves again.
						monster.IdleDuration -= gameTime.DeltaTime;
						if (monster.IdleDuration < 0)
						{
							monster.KnockedOut = false;
							NPC.CreateTask(ecb, entity, Entity.Null, new NPCTaskPlayAnimation { AnimationName = "Reform" });
							
							monster.IdleDuration = 5.0f;
						}

						return;
					}

					var idle = GetComponent<NPC.Idle>(entity);
					// Idle.Timestamp marks when idling began. Nothing happens until IdleDuration
					// has passed since then.
					if (gameTime.Time < idle.Timestamp + monster.IdleDuration)
						return;

					// Rolls the wait for after the next move, e.g. MinIdleTime 2 and MaxIdleTime 6
					// give a wait between 2 and 6.
					monster.IdleDuration = random.NextFloat(monster.MinIdleTime, monster.MaxIdleTime);
					var randomPosition = new float3(random.NextFloat(monster.MinX, monster.MaxX), translation.Value.y, 0);
					NPC.CreateTask(ecb, entity, Entity.Null, new NPCTaskMove { TargetPosition = randomPosition });
				}).Schedule();

			// Registers the scheduled job so the command buffer system waits for it before playing
			// back the queued commands.
			World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
		}
	}

	[UpdateAfter(typeof(NPCTaskNextAction))]
	[UpdateInGroup(typeof(NPCSystemGroup))]
	public class MonsterHit : SystemBase
	{
		private EntityQuery _query;

		protected override void OnCreate()
		{
			RequireForUpdate(_query);
		}

		protected override void OnUpdate()
		{
			var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();

			Entities
				.WithStoreEntityQueryInField(ref _query)
				.ForEach((Entity entity, ref Monster monster, in Translation translation, in HitByBanish hit) =>
				{
					if (hit.Timeout == 0)
					{
						// Banish monster
						NPC.CreateTask(ecb, entity, Entity.Null, new NPCTaskPlayAnimation { AnimationName = "Banish" });
						monster.KnockedOut = false;
						// MonsterIdling removes the entity once it sees this tag on an idle
						// monster.
						ecb.AddComponent<Banished>(entity);
					}
					else
					{
						// Knock out monster
						monster.KnockedOut = true;
						NPC.CreateTask(ecb, entity, Entity.Null, new NPCTaskPlayAnimation { AnimationName = "Pile", StartAnimationName = "Banish Temporarily", Flags = NPCActionPlayAnimation.AnimationFlags.Loop });
						// Seeds the countdown that MonsterIdling decrements while KnockedOut is
						// set.
						monster.IdleDuration = hit.Timeout;
					}

					// Removes the hit so it is handled only once.
					ecb.RemoveComponent<HitByBanish>(entity);
				}).Run();

			World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
		}
	}

	public struct Banished : IComponentData
	{
		/// <summary>
		/// Set once an ogre has been sent off screen, so its next idle frame destroys it instead of
		/// queuing another exit.
		/// </summary>
		public bool MovingOut;
	}

	public struct HitByBanish : IComponentData
	{
		/// <summary>
		/// Knockout length in seconds of game time. Zero means banish.
		/// </summary>
		public float Timeout;
	}
}
