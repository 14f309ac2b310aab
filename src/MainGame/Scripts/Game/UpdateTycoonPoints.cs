/*
 * Once per simulation update, drops happy-customer records older than one game day, then adds
 * Tycoon Points to the GameState singleton unless the cap is already reached. The per-day rate
 * comes from CalculatePointsPerDay, which is static and public, so other callers can get the same
 * figure together with a breakdown in TycoonPointBonuses. That rate sums a base value, worker
 * admin skill boosted by the Diligent trait, market segment leadership and room content modifiers,
 * then scales the sum by the Administrator and Entrepreneur trait percentages. The per-day rate is
 * scaled down to the frame's share using the configured game-hour length.
 */
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Burst;
using UnityEngine;

/// <summary>
/// Calculates & updates the amount of Tycoon Points the player has earned per day.
/// </summary>
[UpdateInGroup(typeof(GameSimulationGroup))]
public class UpdateTycoonPoints : SystemBase
{
	/// <summary>
	/// Static so the static CalculatePointsPerDay can use it, which means an instance of this
	/// system must have run OnCreate first.
	/// </summary>
	private static EntityQuery _workerQuery;
	private static EntityQuery _marketLeaderQuery;
	[ReadOnly] private EntityQuery _SingletonEntityQuery_GameTime_162;
	[ReadOnly] private EntityQuery _SingletonEntityQuery_GameState_163;
	private EntityQuery _SingletonEntityQuery_GameState_164;
	
	protected override void OnCreate()
	{
		_workerQuery = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Worker.State>() }, None = new ComponentType[] { ComponentType.ReadOnly<Worker.Dismissed>() } });
		_marketLeaderQuery = GetEntityQuery(typeof(MarketSegmentLeader));
		// Game time and state are not read until the game is initialized.
		RequireSingletonForUpdate<GameInitialized>();
	}
	
	protected override void OnUpdate()
	{
		var gameTime = _SingletonEntityQuery_GameTime_162.GetSingleton<GameTime>();
		var recentHappyCustomers = GetBuffer<RecentHappyCustomer>(_SingletonEntityQuery_GameState_163.GetSingletonEntity());

		var index = 0;
		// Cutoff is 24 game hours back; with 10 seconds per game hour and time 1000, records
		// stamped before 760 go.
		var removeBefore = gameTime.Time - (24f * GameManager.Config.time.secondsPerGameHour);

		// Counts leading expired entries and stops at the first recent one, so it assumes
		// timestamps are in ascending order.
		for ( ; index < recentHappyCustomers.Length && recentHappyCustomers[index].Timestamp < removeBefore; index++)
		{
		}

		if (index > 0)
			recentHappyCustomers.RemoveRange(0, index);

		var gameState = _SingletonEntityQuery_GameState_163.GetSingleton<GameState>();

		// At the cap nothing is added, though old records above are still pruned.
		if (gameState.TycoonPoints >= GameManager.Config.resources.maxTycoonPoints)
			return;

		var deltaTime = gameTime.DeltaTime;
		var bonuses = default(TycoonPointBonuses);
		var pointsPerDay = CalculatePointsPerDay(ref bonuses);
		// Reduces to pointsPerDay * deltaTime / (gameHoursPerDay * secondsPerGameHour); with 240
		// points per day, 24 hours per day, 10 seconds per hour and deltaTime 0.5, that adds 0.5.
		var pointsToAdd = (pointsPerDay / GameManager.Config.time.gameHoursPerDay / (60f * 60f)) * ((deltaTime * (60f * 60f)) / GameManager.Config.time.secondsPerGameHour);
		gameState.TycoonPoints += pointsToAdd;
		gameState.TycoonPoints = Mathf.Clamp(gameState.TycoonPoints, 0f, GameManager.Config.resources.maxTycoonPoints);
		GlobalStats.AddValue(GlobalStatType.TotalTycoonPointsGenerated, pointsToAdd);
		_SingletonEntityQuery_GameState_164.SetSingleton<GameState>(gameState);
	}

	public static float CalculatePointsPerDay(ref TycoonPointBonuses bonuses)
	{
		var gameState = GameManager.Singletons.Get<GameState>();
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var workerTraitLookup = World.DefaultGameObjectInjectionWorld.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup;
		// Base rate, truncated to a whole number, that the per-worker and bonus amounts are added
		// to.
		float adminSkillChunks = (int)GameManager.Config.resources.baseTycoonPointsPerDay;
		var entrepreneurAdminPoints = 0f;
		bonuses.AdminSkill = 0;
		bonuses.Perks = 0;
		bonuses.RoomContent = 0;
		float diligentProductionPerks = 0;

		var workers = _workerQuery.ToEntityArray(Allocator.Temp);

		foreach (var entity in workers)
		{
			var traits = entityManager.GetBuffer<WorkerTraitEntry>(entity);
			var skills = entityManager.GetBuffer<Worker.Skill>(entity);
			// Skill slot 4 is the one counted as admin skill here; AdminSkill records it before
			// the Diligent multiplier.
			var skillBonus = skills[4].Value;
			bonuses.AdminSkill += skillBonus;
						
			// Apply Diligent Trait
			WorkerTraits.GetValues(in workerTraitLookup, in traits, WorkerTrait.Diligent, out var diligentMultiplier, out _);
			if (diligentMultiplier > 0)
			{
				// Records only the extra from Diligent; skill 5 with multiplier 2 adds 5 here and
				// 10 to the total.
				diligentProductionPerks += skillBonus * ((int)diligentMultiplier - 1);
				skillBonus *= (int)diligentMultiplier;
			}

			adminSkillChunks += skillBonus;
			
			WorkerTraits.GetValues(in workerTraitLookup, in traits, WorkerTrait.Administrator, out var adminChunkBonus, out _);
			// Administrator and Entrepreneur values are summed as a percentage applied after all
			// flat amounts.
			entrepreneurAdminPoints += adminChunkBonus;

			WorkerTraits.GetValues(in workerTraitLookup, in traits, WorkerTrait.Entrepreneur, out var professionAdminChunkBonus, out _);
			entrepreneurAdminPoints += professionAdminChunkBonus;
		}
		
		workers.Dispose();

		var playerSegmentLeaders = entityManager.GetBuffer<MarketSegmentLeader>(_marketLeaderQuery.GetSingletonEntity());
		var playerEntity = GameState.GetPlayerEntity(0);

		foreach (var segmentLeaderBuffer in playerSegmentLeaders)
		{
			// One flat bonus for each segment entry led by player 0.
			if (segmentLeaderBuffer.Player == playerEntity)
				adminSkillChunks += GameManager.Config.resources.segmentLeaderTycoonPointsBonus;
		}

		//	Alchemy Stat Modifiers
		var guidSet = new NativeHashSet<System.Guid>(64, Allocator.Temp);
		var rsmq = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RecalculateRoomStats>().roomStatModifierQuery;
		var roomStatModifierEntities = rsmq.ToEntityArray(Allocator.Temp);

		foreach (var modifierEntity in roomStatModifierEntities)
		{
			var prefabId = entityManager.GetComponentData<EntityPrefab>(modifierEntity).Id;
			var modifierBuffer = entityManager.GetBuffer<RoomContent.StatModifier>(modifierEntity);

			foreach (var modifier in modifierBuffer)
			{
				if (modifier.Stat != StatType.TycoonPoints)
					continue;

				// Stackable modifiers always count; non-stackable ones count once per prefab id,
				// and a prefab already counted through a stackable modifier blocks its later
				// non-stackable ones.
				if (modifier.IsStackable)
				{
					adminSkillChunks += modifier.Value;
					bonuses.RoomContent += modifier.Value;
					guidSet.Add(prefabId);
					continue;
				}

				if (guidSet.Contains(prefabId))
					continue;

				adminSkillChunks += modifier.Value;
				bonuses.RoomContent += modifier.Value;
				guidSet.Add(prefabId);
			}
		}

		guidSet.Dispose();

		var adminMultiplier = entrepreneurAdminPoints / 100f;
		var baseTycoonPoints = (float)adminSkillChunks;
		// Flat total 50 with 20 trait points gives 50 * 1.2 = 60.
		adminSkillChunks = baseTycoonPoints * (1f + adminMultiplier);
		// Everything above the flat total, minus the Diligent extras, so Diligent extras fall into
		// Perks.
		bonuses.Perks = adminSkillChunks - (baseTycoonPoints - diligentProductionPerks); // Perks + product percentage bonus
		return adminSkillChunks;
	}

	protected override void OnCreateForCompiler()
	{
		base.OnCreateForCompiler();
		// Separate read-only and read-write GameState queries: 163 for reading the state and
		// buffer, 164 for writing it back.
		_SingletonEntityQuery_GameTime_162 = GetEntityQuery(ComponentType.ReadOnly<GameTime>());
		_SingletonEntityQuery_GameState_163 = GetEntityQuery(ComponentType.ReadOnly<GameState>());
		_SingletonEntityQuery_GameState_164 = GetEntityQuery(ComponentType.ReadWrite<GameState>());
	}
}
