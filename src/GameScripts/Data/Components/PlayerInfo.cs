/*
 * AddPlayer builds a player in one pass: the PlayerInfo fields, a PlayerSegment buffer filled from
 * the segments given, an empty Department buffer, and last an entry in the game state's
 * PlayerInfoEntry buffer, whose length before that entry fixed the player's index.
 */
using Unity.Collections;
using Unity.Entities;

// One player of the market: the human (index 0) and the rival houses, each on its own entity listed in the game
// state's PlayerInfoEntry buffer, with the market segments it sells in (PlayerSegment).
public struct PlayerInfo : IComponentData
{
	public int PlayerIndex;
	public FixedString64 ActorName;
	public FixedString64 ShortActorName;
	public FixedString64 HouseNameKey;
	public int PotionNameGroup;
	public int DevelopmentPhase;
	public FixedString128 UpdateFunc;

	public static Entity GetPlayerEntity(int index)
	{
		return GameState.GetPlayerEntity(index);
	}

	public static Entity AddPlayer(string actorName, string shortActorName, string houseNameKey, int potionNameGroup)
	{
		// Passes no segments and no update function, so the player gets an empty PlayerSegment
		// buffer and an empty UpdateFunc.
		return AddPlayer(actorName, shortActorName, houseNameKey, potionNameGroup, null, null);
	}

	public static Entity AddPlayer(string actorName, string shortActorName, string houseNameKey, int potionNameGroup, MarketSegment[] marketSegments, string updateFunc)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var gameStateEntity = GameManager.Instance.GetGameStateEntity();
		// Counted before the entry is appended, so the index equals the entry's position: with two
		// players listed, the new one gets 2.
		var playerIndex = manager.GetBuffer<PlayerInfoEntry>(gameStateEntity).Length;

		var entity = manager.CreateEntity();
		// Null names become empty strings; DevelopmentPhase is not set and stays 0.
		manager.AddComponentData(entity, new PlayerInfo
		{
			PlayerIndex = playerIndex,
			ActorName = actorName ?? "",
			ShortActorName = shortActorName ?? "",
			HouseNameKey = houseNameKey ?? "",
			PotionNameGroup = potionNameGroup,
			UpdateFunc = updateFunc ?? ""
		});

		var segments = manager.AddBuffer<PlayerSegment>(entity);
		if (marketSegments != null)
		{
			foreach (var segment in marketSegments)
				segments.Add(new PlayerSegment { Segment = segment });
		}

		manager.AddBuffer<Department>(entity);
		manager.GetBuffer<PlayerInfoEntry>(gameStateEntity).Add(new PlayerInfoEntry { Player = entity });
		return entity;
	}
}
