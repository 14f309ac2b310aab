/*
 * Adds rival and market commands to the Lua environment; RegisterRivalCommands is called from
 * Start. Market segments pass between C# and Lua as tables with a Category name, while AI events
 * and player info become tables through static helper methods. The data comes from the Rivals
 * manager's state and event buffer, the MarketSegmentLeader singleton buffer, and the player info
 * held on the game state.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Unity.Entities;
using Unity.Collections;
using UnityEngine;
using PixelCrushers.DialogueSystem;
using Language.Lua;
using BovineLabs.Event.Systems;
using Unity.Jobs;

public partial class LuaCommands : MonoBehaviour
{
	private void RegisterRivalCommands()
    {
		Lua.RegisterFunction("GetAIEventsSince", this, GetType().GetMethod("GetAIEventsSince", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetLastAIEvent", this, GetType().GetMethod("GetLastAIEvent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetPlayer", this, GetType().GetMethod("GetPlayer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetNumPlayers", this, GetType().GetMethod("GetNumPlayers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetNumPassiveLoopsRequired", this, GetType().GetMethod("GetNumPassiveLoopsRequired", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetAllMarketSegments", this, GetType().GetMethod("GetAllMarketSegments", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ShowRivalState", this, GetType().GetMethod("ShowRivalState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.Environment.Register("GetMarketLeader", new LuaFunc(this.GetMarketLeader));
		Lua.Environment.Register("GetActiveEventNames", new LuaFunc(this.GetActiveEventNames));
		Lua.Environment.Register("GetSuperiorPotionsOfPlayer", new LuaFunc(this.GetSuperiorPotionsOfPlayer));
		Lua.Environment.Register("SendRivalMessage", new LuaFunc(this.SendRivalMessage));

		// Enum tables
		Lua.Environment.SetNameValue("AIEventType", CreateEnumTable(typeof(AIEventType)));
	}

	/// <summary>
	/// Only Category is read. When the name does not parse, TryParse writes the enum's default
	/// value and the result is ignored, so no error is reported.
	/// </summary>
	public static MarketSegment TableToMarketSegment(LuaTable table)
	{
		var category = (table.GetValue("Category") as LuaString).Text;
		MarketSegment segment = new MarketSegment();
		Enum.TryParse(category, true, out segment.Category);
		return segment;
	}

	public static LuaTable MarketSegmentToTable(MarketSegment segment)
    {
		LuaTable table = new LuaTable();
		table.SetNameValue("Category", new LuaString(segment.Category.ToString()));
		return table;
	}

	public static LuaTable DepartmentToTable(Department department)
	{
		LuaTable table = new LuaTable();
		table.SetNameValue("Category", new LuaString(department.Category.ToString()));
		table.SetNameValue("Size", new LuaNumber(department.Size));
		table.SetNameValue("LastUpdateTime", new LuaNumber(department.LastUpdateTime));
		return table;
	}

	/// <summary>
	/// Returns the leading player's index for the segment. It returns -1 when the segment's entry
	/// has no player, or when the segment has no entry at all.
	/// </summary>
	private LuaValue GetMarketLeader(LuaValue[] args)
	{
		
		MarketSegment segment = TableToMarketSegment(args[0] as LuaTable);
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var worldQuery = entityManager.CreateEntityQuery(typeof(MarketSegmentLeader));
		var marketLeaders = entityManager.GetBuffer<MarketSegmentLeader>(worldQuery.GetSingletonEntity());
		foreach (var leader in marketLeaders)
		{
			var ms = leader.Segment;
			if (ms.Equals(segment))
			{
				if (leader.Player == Entity.Null)
				{
					return new LuaNumber(-1);
				}
				var pi = entityManager.GetComponentData<PlayerInfo>(leader.Player);
				return new LuaNumber(pi.PlayerIndex);
			}
		}
		worldQuery.Dispose();
		return new LuaNumber(-1);
	}
		
	/// <summary>
	/// Returns the names of events that are not in cooldown and not yet finished.
	/// </summary>
	private LuaValue GetActiveEventNames(LuaValue[] args)
    {
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var query = entityManager.CreateEntityQuery(
			new EntityQueryDesc
			{
				All = new ComponentType[] { ComponentType.ReadOnly<ActiveRandomEvent>() },
				None = new ComponentType[] { ComponentType.ReadOnly<ActiveRandomEvent.InCooldown>() }
			});
		
		var randomEvents = query.ToComponentDataArray<ActiveRandomEvent>(Allocator.TempJob);

		var results = new LuaTable();
		foreach (var e in randomEvents)
		{
			if (!e.IsFinished)
            {
				var db = Database.GetItem<Database.RandomEvent>(e.Id);
				results.AddValue(new LuaString(db.Name));
			}
		}

		
		randomEvents.Dispose();
		query.Dispose();
		return results;
	}

	public static LuaTable AIEventToTable(AIEvent e)
    {
		LuaTable table = new LuaTable();
		table.SetNameValue("Time", new LuaNumber(e.Time));
		table.SetNameValue("PlayerId", new LuaNumber(e.PlayerId));
		table.SetNameValue("Type", new LuaNumber((int)e.Type));
		table.SetNameValue("Name", new LuaString(e.Name.ToString()));
		table.SetNameValue("ActiveLoop", LuaBoolean.From(e.ActiveLoop));
		return table;
    }

	/// <summary>
	/// DevelopmentPhase indexes both the scenario's and the AI configuration's rival phase arrays,
	/// so it must be in range for both. The key research id is an empty string when the phase has
	/// none.
	/// </summary>
	public static LuaTable PlayerInfoToTable(PlayerInfo p)
    {
		LuaTable table = new LuaTable();
		table.SetNameValue("PlayerId", new LuaNumber(p.PlayerIndex));
		table.SetNameValue("ActorName", new LuaString(p.ActorName.ToString()));
		table.SetNameValue("ShortActorName", new LuaString(p.ShortActorName.ToString()));
		table.SetNameValue("HouseName", new LuaString(p.HouseNameKey.ToString()));
		table.SetNameValue("PotionNameGroup", new LuaNumber(p.PotionNameGroup));
		
		table.SetNameValue("DevelopmentPhase", new LuaNumber(p.DevelopmentPhase));
		var lastPhase = GameManager.Config.scenario.rivalPhases[p.DevelopmentPhase];
		table.SetNameValue("MinAppeal", new LuaNumber(lastPhase.MinPotionAppeal));
		table.SetNameValue("MaxAppeal", new LuaNumber(lastPhase.MaxPotionAppeal));

		var keyResearch = GameManager.Config.ai.rivalPhases[p.DevelopmentPhase].KeyResearchUnlock;
		string keyResearchId = keyResearch != null ? keyResearch.Id.Guid.ToString() : "";
		table.SetNameValue("DevelopmentPhaseKeyTech", new LuaString(keyResearchId));
		
		var rivalState = GameManager.Rivals.GetState(p.PlayerIndex);
		table.SetNameValue("NumPassiveLoops", new LuaNumber(rivalState.NumPassiveStatesDone));
		table.SetNameValue("PreviousActiveLoopTime", new LuaNumber(rivalState.PreviousActiveLoopTime));
		table.SetNameValue("PreviousPassiveLoopTime", new LuaNumber(rivalState.PreviousPassiveLoopTime));

		
		return table;
    }

	/// <summary>
	/// A negative time counts back from now, so -60 returns events stamped within 60 time units of
	/// the current GameTime.Time. Events come back in buffer order.
	/// </summary>
	private LuaValue GetAIEventsSince(double time)
    {
		if (time < 0)
			time = GameManager.Singletons.Get<GameTime>().Time + time;
		var events = new LuaTable();
		var gameEvents = Rivals.GetEventBuffer();
		foreach (var e in gameEvents)
        {
			if (e.Time >= time)
            {
				events.AddValue(AIEventToTable(e));
            }
        }
		return events;
    }

	/// <summary>
	/// type is the integer from the AIEventType table. The search starts at the end of the buffer,
	/// so the match nearest the end is returned, and nil when there is none.
	/// </summary>
	private LuaValue GetLastAIEvent(double playerId, double type, bool active)
    {
		AIEventType aiType = (AIEventType)(int)type;
		var gameEvents = Rivals.GetEventBuffer();
		for (int i=gameEvents.Length-1; i>=0; i--)
		{
			if (gameEvents[i].PlayerId == (int)playerId && gameEvents[i].Type == aiType && gameEvents[i].ActiveLoop == active)
			{
				return AIEventToTable(gameEvents[i]);
			}
		}
		return LuaNil.Nil;
    }


	private LuaValue GetPlayer(double id)
    {
		return LuaRival.Create((int)id);
	}
    
	private LuaValue GetNumPlayers()
	{
		return new LuaNumber(GameState.GetNumPlayers());
    }

	/// <summary>
	/// Phases past the end use the last configured phase: with 4 phases, phase 7 reads index 3.
	/// </summary>
	private LuaValue GetNumPassiveLoopsRequired(double phase)
    {
		int num = (int)phase;
		if (num >= GameManager.Config.scenario.rivalPhases.Length)
			num = GameManager.Config.scenario.rivalPhases.Length - 1;
		return new LuaNumber(GameManager.Config.scenario.rivalPhases[num].NumPassiveStatesToFinish);
    }

	private LuaValue GetAllMarketSegments()
    {
		LuaTable segments = new LuaTable();
		foreach (PotionCategory category in GameConfiguration.TrackedPotionCategories)
		{
			segments.AddValue(MarketSegmentToTable(new MarketSegment(category)));
		}
		return segments;
	}

	/// <summary>
	/// The arguments are a player index and a segment table. The Temp NativeList is filled by
	/// GetSuperiorPotions and disposed after the tables are built.
	/// </summary>
	private LuaValue GetSuperiorPotionsOfPlayer(LuaValue[] args)
    {
		int num = (int)(args[0] as LuaNumber).Number;
		MarketSegment segment = TableToMarketSegment(args[1] as LuaTable);
		LuaTable resultTable = new LuaTable();
		var bestPotions = new NativeList<Entity>(Allocator.Temp);
		Entity playerEntity = GameState.GetPlayerEntity(num);
		segment.GetSuperiorPotions(bestPotions, playerEntity);
		foreach (var potion in bestPotions)
		{
			resultTable.AddValue(GetPotionDataTable(potion));
		}
		bestPotions.Dispose();
		return resultTable;
    }

	/// <summary>
	/// Queues a letter from a rival. The sender's name and title are localized from the player
	/// info. Each key and value in the third argument must be a string, and the pairs are passed
	/// with the letter's text key.
	/// </summary>
	private LuaValue SendRivalMessage(LuaValue[] args)
    {
		int playerIndex = (int)(args[0] as LuaNumber).Number;
		string keyName = (args[1] as LuaString).Text;
		LuaTable values = args[2] as LuaTable;

		// Sender
		var rivalInfo = GameState.GetPlayerInfo(playerIndex);
		var rival = GameManager.Rivals.GetState(playerIndex);
		var _ = DialogueManager.MasterDatabase.GetActor(rivalInfo.ActorName.ToString()).GetPortraitSprite();
		string npcName = Localize.GetText("House/"+rivalInfo.ShortActorName+"/Leader/Name");
		string titleText = Localize.GetText(rivalInfo.HouseNameKey.ToString());

		Dictionary<string, string> valuesMap = new Dictionary<string, string>();

		foreach (var kvp in values.Dict)
        {
			string k = (kvp.Key as LuaString).Text;
			string v = (kvp.Value as LuaString).Text;
			valuesMap.Add(k, v);
        }

		var letter = new NotificationDialogue.Letter
		{
			ActorName = rivalInfo.ActorName.ToString(),
			NPCName = npcName,
			NPCTitle = titleText,
			TextKey = keyName,
			Values = valuesMap,
			ButtonText = Localize.GetText("UI/Ok"),
		};

		GameManager.UIManager.notificationDialogue.AddLetter(letter);


		return LuaNil.Nil;

	}

	/// <summary>
	/// Debug text of a rival's update schedule and, for each segment, its available recipes, with
	/// launched ones marked by a leading "*".
	/// </summary>
	private LuaValue ShowRivalState(double rivalIndex)
	{
		var rival = GameManager.Rivals.GetState((int)rivalIndex);
		var player = GameState.GetPlayerInfo((int)rivalIndex);
		StringBuilder sb = new StringBuilder();
		sb.AppendFormat("{0}: {1}\n", (int)rivalIndex, player.ActorName.ToString());
		sb.AppendFormat("Next update: {0}, {1}\n", rival.NextUpdateTime, rival.IsActiveState);
		sb.AppendFormat("Previous passive: {0}\n", rival.PreviousPassiveLoopTime);
		sb.AppendFormat("Previous active: {0}\n", rival.PreviousActiveLoopTime);
		sb.AppendFormat("Num passives done: {0}\n", rival.NumPassiveStatesDone);
		sb.Append("Segments:\n");
		foreach (var segment in rival.AvailablePotions.Keys)
        {
			sb.AppendFormat("  {0}\n    ", segment.ToString());
			foreach (var recipe in rival.AvailablePotions[segment])
            {
				if (recipe.IsLaunched)
                {
					sb.Append("*");
                }
				var r = Database.GetItem<Database.PotionRecipe>(recipe.RecipeId);
				sb.Append(r.Name);
				sb.Append(" ");
			}
			sb.Append("\n");
        }
		return new LuaString(sb.ToString());
	}
}
