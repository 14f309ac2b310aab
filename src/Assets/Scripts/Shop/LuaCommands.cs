/*
 * Lets Lua scripts run game operations. Start binds methods of this partial class to Lua names in
 * one of two ways. Lua.RegisterFunction finds a method by reflection, and the interpreter converts
 * its typed parameters. Lua.Environment.Register with a LuaFunc hands the method the raw LuaValue
 * array. Start also publishes enum tables and calls the potion, rival and quest registration
 * helpers kept in the other parts of the class. Commands read and write ECS data in the default
 * world, buffers on the game-state entity and GameManager subsystems. Many report an unknown name
 * with Debug.LogError and return nil, and modifier commands take their ids from
 * GameState.SerialNumber so a matching Remove command can find the entry later.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Localization.Tables;
using UnityEngine.SceneManagement;
using Unity.Entities;
using Unity.Collections;
using UnityEngine.AddressableAssets;
using PixelCrushers.DialogueSystem;
using Language.Lua;
using BovineLabs.Event.Systems;

public partial class LuaCommands : MonoBehaviour
{
	/// <summary>
	/// Registration happens in Start, so a script that runs before this component has started will
	/// not find these names. Each lookup searches public and non-public instance methods by exact
	/// name, and GetMethod returns null when no method has that name. Renaming a method therefore
	/// means changing its string here as well.
	/// </summary>
	void Start()
	{
		Lua.RegisterFunction("Run", this, GetType().GetMethod("RunScript", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ExitToMainMenu", this, GetType().GetMethod("ExitToMainMenu", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("StartBuild", this, GetType().GetMethod("StartBuild", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("EndBuild", this, GetType().GetMethod("EndBuild", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("BuildRoom", this, GetType().GetMethod("BuildRoom", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ListRooms", this, GetType().GetMethod("ListRooms", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
	
		Lua.RegisterFunction("BuildContent", this, GetType().GetMethod("BuildContent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ListContent", this, GetType().GetMethod("ListContent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		
		Lua.RegisterFunction("SaveLayout", this, GetType().GetMethod("SaveLayout", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("GetRecipeName", this, GetType().GetMethod("GetRecipeName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetIngredientName", this, GetType().GetMethod("GetIngredientName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		
		Lua.RegisterFunction("GetFame", this, GetType().GetMethod("GetFame", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("AddTycoonPoints", this, GetType().GetMethod("AddTycoonPoints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		
		Lua.RegisterFunction("ResetCustomerGroups", this, GetType().GetMethod("ResetCustomerGroups", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		
		Lua.RegisterFunction("SetResearch", this, GetType().GetMethod("SetResearch", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("UnlockAllResearch", this, GetType().GetMethod("UnlockAllResearch", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("IsResearchUnlocked", this, GetType().GetMethod("IsResearchUnlocked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("AddWorkerXP", this, GetType().GetMethod("AddWorkerXP", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("SetWorkerMood", this, GetType().GetMethod("SetWorkerMood", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("AddTrait", this, GetType().GetMethod("AddTrait", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("RemoveTrait", this, GetType().GetMethod("RemoveTrait", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("SetStamina", this, GetType().GetMethod("SetStamina", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("GetCustomerGroupId", this, GetType().GetMethod("GetCustomerGroupId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("TakeLoanAndPayInstallments", this, GetType().GetMethod("TakeLoanAndPayInstallments", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		
		Lua.RegisterFunction("AddSupplyModifier", this, GetType().GetMethod("AddSupplyModifier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("RemoveSupplyModifier", this, GetType().GetMethod("RemoveSupplyModifier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("RemoveModifier", this, GetType().GetMethod("RemoveModifier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("AddArtifact", this, GetType().GetMethod("AddArtifact", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetArtifactAmount", this, GetType().GetMethod("GetArtifactAmount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetSeedAmount", this, GetType().GetMethod("GetSeedAmount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetSeedArtifact", this, GetType().GetMethod("GetSeedArtifact", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("AddVIPPoints", this, GetType().GetMethod("AddVIPPoints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetVIPPoints", this, GetType().GetMethod("GetVIPPoints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("SetLanguage", this, GetType().GetMethod("SetLanguage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("AddToStat", this, GetType().GetMethod("AddToStat", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		
		Lua.RegisterFunction("UnlockGoal", this, GetType().GetMethod("UnlockGoal", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("LockGoal", this, GetType().GetMethod("LockGoal", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("FinishGoal", this, GetType().GetMethod("FinishGoal", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetGoalStatus", this, GetType().GetMethod("GetGoalStatus", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ListGoals", this, GetType().GetMethod("ListGoals", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		
		Lua.RegisterFunction("TriggerTutorial", this, GetType().GetMethod("TriggerTutorial", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("TutorialKey", this, GetType().GetMethod("TutorialKey", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("SetShopBranding", this, GetType().GetMethod("SetShopBranding", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("PlayEndgameSequence", this, GetType().GetMethod("PlayEndgameSequence", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("LoadEndScene", this, GetType().GetMethod("LoadEndScene", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("MinimizeDialogue", this, GetType().GetMethod("MinimizeDialogue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		
		Lua.RegisterFunction("OpenAlchemy", this, GetType().GetMethod("OpenAlchemy", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		
		Lua.RegisterFunction("MakeIngredients", this, GetType().GetMethod("MakeIngredients", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("ShowDailyReport", this, GetType().GetMethod("ShowDailyReport", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ShowEndScreen", this, GetType().GetMethod("ShowEndScreen", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("IsDLCAvailable", this, GetType().GetMethod("IsDLCAvailable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("UnlockAchievement", this, GetType().GetMethod("UnlockAchievement", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ResetAchievements", this, GetType().GetMethod("ResetAchievements", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetAchievementStat", this, GetType().GetMethod("GetAchievementStat", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("SetAchievementStat", this, GetType().GetMethod("SetAchievementStat", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("IsAchievementUnlocked", this, GetType().GetMethod("IsAchievementUnlocked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ShowRewardBanner", this, GetType().GetMethod("ShowRewardBanner", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("GetDifficulty", this, GetType().GetMethod("GetDifficulty", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		
		Lua.RegisterFunction("SpawnMonster", this, GetType().GetMethod("SpawnMonster", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("BanishMonsters", this, GetType().GetMethod("BanishMonsters", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("StartEffects", this, GetType().GetMethod("StartEffects", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("StopEffects", this, GetType().GetMethod("StopEffects", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ResetEffects", this, GetType().GetMethod("ResetEffects", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		
		Lua.RegisterFunction("LoadScene", this, GetType().GetMethod("LoadScene", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("RenameHouse", this, GetType().GetMethod("RenameHouse", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("IncreaseCustomerSegmentSizes", this, GetType().GetMethod("IncreaseCustomerSegmentSizes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("AddCustomerTheme", this, GetType().GetMethod("AddCustomerTheme", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("RemoveCustomerTheme", this, GetType().GetMethod("RemoveCustomerTheme", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("ResetCustomerThemes", this, GetType().GetMethod("ResetCustomerThemes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("GetCredits", this, GetType().GetMethod("GetCredits", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("SplitText", this, GetType().GetMethod("SplitText", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("GetCurrentScene", this, GetType().GetMethod("GetCurrentScene", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		// Adds the commands defined in the potion, rival and quest parts of this partial class to
		// the same Lua environment.
		RegisterPotionCommands();
		RegisterRivalCommands();
		RegisterQuestCommands();

		// Publishes enums as Lua tables that map each member name to its integer value. A script
		// can then write GlobalStatType.Something when calling AddToStat, or compare a
		// GetGoalStatus result against GoalStatus.Done, without hard-coding numbers.
		Lua.Environment.SetNameValue("GlobalStatType", CreateEnumTable(typeof(GlobalStatType)));		
		Lua.Environment.SetNameValue("GoalStatus", CreateEnumTable(typeof(Database.Goal.Status)));
		// These commands use the LuaFunc form, which passes the raw argument array. Each one
		// checks args.Length itself because it takes optional trailing arguments, tables or values
		// of mixed types.
		Lua.Environment.Register("AddWorker", new LuaFunc(this.AddWorker));
		Lua.Environment.Register("Length", new LuaFunc(this.GetTableLength));
		Lua.Environment.Register("GetText", new LuaFunc(this.GetText));
		Lua.Environment.Register("ShowQuestDialogue", new LuaFunc(this.ShowQuestDialogue));
		Lua.Environment.Register("Pluralize", new LuaFunc(this.Pluralize));
		Lua.Environment.Register("PickRecipe", new LuaFunc(this.PickRecipe));	
		Lua.Environment.Register("GetTime", new LuaFunc(this.GetTime));	
		Lua.Environment.Register("FormatTime", new LuaFunc(this.FormatTime));		
		Lua.Environment.Register("AddToTime", new LuaFunc(this.AddToTime));
		Lua.Environment.Register("AddFame", new LuaFunc(this.AddFame));
		Lua.Environment.Register("AddCredits", new LuaFunc(this.AddCredits));	
		Lua.Environment.Register("AddModifier", new LuaFunc(this.AddModifier));	
		Lua.Environment.Register("ShowNestedBanner", new LuaFunc(this.ShowNestedBanner));
	}

	/// <summary>
	/// Builds a table that maps enum member names to integer values. Enum.GetNames and
	/// Enum.GetValues list members in the same order, so index i pairs each name with its own
	/// value. The cast to int[] only succeeds for enums whose underlying type is int.
	/// </summary>
	public static LuaTable CreateEnumTable(Type type)
	{
		LuaTable table = new LuaTable();
		var names = Enum.GetNames(type);
		var values = (int[])Enum.GetValues(type);
		for (int i = 0; i < names.Length; i++) {
			table.SetNameValue(names[i], new LuaNumber(values[i]));
		}
		return table;
	}

	/// <summary>
	/// Script files live under StreamingAssets. ChangeExtension replaces whatever extension the
	/// name has with "lua.txt", so "intro", "intro.lua" and "intro.txt" all resolve to
	/// intro.lua.txt, and a folder in the name is kept by Path.Combine.
	/// </summary>
	private string LoadTextFile(string filename)
	{
		String filePath = Path.ChangeExtension(Path.Combine(Application.streamingAssetsPath, filename), "lua.txt");
		
		string contents = File.ReadAllText(filePath);
		return contents;
	}

	/// <summary>
	/// Uses the same path rule as LoadTextFile, so a file saved as "layout" can be replayed with
	/// Run("layout"). File.WriteAllText replaces any existing file of that name.
	/// </summary>
	private void SaveTextFile(string filename, string text)
	{
		String filePath = Path.ChangeExtension(Path.Combine(Application.streamingAssetsPath, filename), "lua.txt");
		File.WriteAllText(filePath, text);
	}

	/// <summary>
	/// Bound to the Lua name Run. It loads a script file and executes it in the shared Lua
	/// environment, then returns the script's result value, so one script can run another and use
	/// what it returns.
	/// </summary>
	private LuaValue RunScript(String scriptName)
	{
		var fileContents = LoadTextFile(scriptName);
		if (fileContents == null)
		{
			Debug.LogError("File not found: " + scriptName);
			return LuaNil.Nil;
		}
		return Lua.Run(fileContents).luaValue;
	}

	/// <summary>
	/// Game time is paused before the menu panel is shown, so the simulation does not keep
	/// advancing behind the menu.
	/// </summary>
	private void ExitToMainMenu()
	{
		World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);
		GameManager.UIManager.menuPanel.mainMenuPanel.Show();
	}

	private LuaValue StartBuild()
	{
		// set flag, initialize cursor
		GameManager.ConstructionManager.StartModify();
		return LuaNil.Nil;
	}

	private LuaValue EndBuild()
	{
		// accept any modifications
		GameManager.ConstructionManager.AcceptBuild();
		return LuaNil.Nil;
	}

	/// <summary>
	/// Creates a room entity straight from a room style, without the interactive build flow, and
	/// returns the new entity's Index as a Lua number. The style may be named with or without the
	/// "RoomStyle_" prefix: "Shop" and "RoomStyle_Shop" both look up "RoomStyle_Shop". An unknown
	/// style logs an error and returns nil before anything is created.
	/// </summary>
	private LuaValue BuildRoom(string styleName, double x, double y, double width, double height)
	{
		string idName = styleName;
		if (!idName.StartsWith("RoomStyle_"))
		{
			idName = "RoomStyle_" + idName;
		}
		var roomStyle = GameManager.RoomManager.GetRoomStyle(idName);
		if (roomStyle == null)
		{
			Debug.LogError("Room style " + idName + " not found");
			return LuaNil.Nil;
		}
		var builder = GameManager.ConstructionManager.roomBuilder;
		// The room's type, staircase flag, name key, tilesets, background and customer permission
		// are copied from the style. The tileset fields store the names that the room builder
		// reports for the style's tile sets.
		Room room = new Room()
		{
			Type = roomStyle.fixedRoomType,
			IsStaircase = roomStyle.isStaircase,
			BaseStyleId = roomStyle.name,
			NameKey = roomStyle.nameKey,
			FloorStyleId = builder.GetTilesetName(roomStyle.floorTileSet),
			CeilingStyleId = builder.GetTilesetName(roomStyle.ceilingTileSet),
			WallStyleId = builder.GetTilesetName(roomStyle.wallTileSet),
			BackgroundId = roomStyle.background,
			AllowCustomers = roomStyle.allowCustomers,
		};
		// The bounds are two-dimensional with a depth of one. The int casts truncate toward zero,
		// so x = 2.9 becomes 2 and x = -0.5 becomes 0.
		room.Bounds = new BoundsInt((int)x, (int)y, 0, (int)width, (int)height, 1);
		room.MaxSize = roomStyle.maxSize;
		room.MinSize = roomStyle.GetMinSize();
		
		// CreateRoom reports failure with Entity.Null. In that case nothing else is added and nil
		// is returned.
		Entity newRoom = Room.CreateRoom(room);
		if (newRoom == Entity.Null)
		{
			Debug.LogError(String.Format("Error creating room: {0} {1},{2} {3}x{4}", styleName, x, y, width, height));
			return LuaNil.Nil;
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		// A scripted room gets empty base and current processing-block buffers before its id is
		// returned.
		entityManager.AddBuffer<Equipment.BaseProcessingBlock>(newRoom);
		entityManager.AddBuffer<Equipment.ProcessingBlock>(newRoom);
		// Adds the RoomsUpdated tag to the House singleton, so code that reacts to that tag sees
		// the new room.
		entityManager.AddComponent<House.RoomsUpdated>(GameManager.Singletons.GetEntity<House>());
		return new LuaNumber(newRoom.Index);
	}

	/// <summary>
	/// Logs each room and returns a table keyed by entity Index. Each value is a string holding the
	/// quoted NameKey, xMin, yMin, width and height. The rooms come from the query owned by the
	/// RoomGraph system, so that system's filter decides which rooms appear. Because that query
	/// belongs to the system, it is not disposed here.
	/// </summary>
	private LuaValue ListRooms()
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var roomGraph = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>();
		var roomQuery = roomGraph.roomQuery;
		// The entity array and the component array come from the same query, so index i in one
		// matches index i in the other.
		var nativeEntities = roomQuery.ToEntityArray(Allocator.TempJob);
		var nativeRooms = roomQuery.ToComponentDataArray<Room>(Allocator.TempJob);

		LuaTable table = new LuaTable();
		for (int i = 0; i < nativeRooms.Length; i++)
		{
			var room = nativeRooms[i];
			string value = String.Format("\"{0}\", {1}, {2}, {3}, {4}", room.NameKey, room.Bounds.xMin, room.Bounds.yMin, room.Bounds.size.x, room.Bounds.size.y);
			Debug.Log(value);
			table.SetKeyValue(new LuaNumber(nativeEntities[i].Index), new LuaString(value));
		}
		// TempJob arrays must be disposed explicitly, and that happens before the table is
		// returned.
		nativeEntities.Dispose();
		nativeRooms.Dispose();
		return table;
	}

	/// <summary>
	/// Places a prefab at a tile position inside whichever room contains that position, and returns
	/// the new entity's Index. An unknown prefab, or a position outside every room, logs an error
	/// and returns nil.
	/// </summary>
	private LuaValue BuildContent(string prefabId, double x, double y)
	{
		var entityPrefab = EntityPrefabManager.GetPrefab(prefabId);
		if (entityPrefab == Entity.Null)
		{
			Debug.LogError("Entity prefab not found: " + prefabId);
			return LuaNil.Nil;
		}
		var position = new Vector3Int((int)x, (int)y, 0);
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var roomQuery = entityManager.CreateEntityQuery(
			typeof(Room));
		var nativeEntities = roomQuery.ToEntityArray(Allocator.TempJob);
		var nativeRooms = roomQuery.ToComponentDataArray<Room>(Allocator.TempJob);
		var entity = Entity.Null;

		// The first room whose bounds contain the point wins. BoundsInt.Contains includes the min
		// edge and excludes the max edge, so a room at x = 0 with width 6 accepts x = 0 to 5. The
		// point's z of 0 falls inside the room's depth of 0 to 1.
		for (int i = 0; i < nativeRooms.Length; i++)
		{
			var room = nativeRooms[i];
			if (room.Bounds.Contains(position))
			{
				entity = nativeEntities[i];
				break;
			}
		}
		nativeEntities.Dispose();
		nativeRooms.Dispose();
		// This query was created here, unlike the one in ListRooms, so it is disposed along with
		// its arrays.
		roomQuery.Dispose();
		if (entity == Entity.Null)
		{
			Debug.LogError(String.Format("Room not found at ({0}, {1}) for content {2}", x, y, prefabId));
			return LuaNil.Nil;
		}

		// The room found above is passed to Instantiate together with the position. Only the first
		// element of the returned tuple is kept.
		var (instantiatedEntity, _) = EntityPrefab.Instantiate(entityPrefab, position, entity);
		// Each placed instance gets the next instance id for its prefab, looked up through the
		// prefab's EntityPrefab.Id.
		int instanceId = EntityPrefabManager.GetNextInstanceId(entityManager.GetComponentData<EntityPrefab>(entityPrefab).Id);
		entityManager.AddComponentData(instantiatedEntity, new PrefabInstanceId() { Id = instanceId });
		// RoomContentBuilt is added to the new entity and RoomContentsChanged to the room that
		// holds it, so systems that watch those tags pick up the change.
		entityManager.AddComponent<RoomContentBuilt>(instantiatedEntity);
		entityManager.AddComponent<RoomContentsChanged>(entity);
		return new LuaNumber(instantiatedEntity.Index);
	}

	/// <summary>
	/// Lists placed content that has RoomContent, ConstructionData and EntityPrefab. The result is
	/// keyed by entity Index, and each value is the quoted prefab name and world min x and y, the
	/// same arguments BuildContent takes.
	/// </summary>
	private LuaValue ListContent()
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var query = entityManager.CreateEntityQuery(
			typeof(RoomContent),
			typeof(ConstructionData),
			typeof(EntityPrefab));
		var nativeEntities = query.ToEntityArray(Allocator.TempJob);
		var nativeContent = query.ToComponentDataArray<RoomContent>(Allocator.TempJob);
		var nativePrefab = query.ToComponentDataArray<EntityPrefab>(Allocator.TempJob);

		LuaTable table = new LuaTable();
		for (int i = 0; i < nativeContent.Length; i++)
		{
			var content = nativeContent[i];
			string value = String.Format("\"{0}\", {1}, {2}", nativePrefab[i].PrefabName, content.WorldBounds.min.x, content.WorldBounds.min.y);
			Debug.Log(value);
			table.SetKeyValue(new LuaNumber(nativeEntities[i].Index), new LuaString(value));
		}
		nativeEntities.Dispose();
		nativeContent.Dispose();
		nativePrefab.Dispose();
		query.Dispose();
		return table;
	}

	/// <summary>
	/// Writes the current house as a script that can be replayed. It holds one BuildRoom line per
	/// room, a blank line, then one BuildContent line per content item. Rooms come first because,
	/// when the script runs, BuildContent needs a room that contains each position. The file goes
	/// through SaveTextFile, so Run with the same name replays it.
	/// </summary>
	private LuaValue SaveLayout(string filename)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var roomQuery = entityManager.CreateEntityQuery(
			typeof(Room));
		var nativeEntities = roomQuery.ToEntityArray(Allocator.TempJob);
		var nativeRooms = roomQuery.ToComponentDataArray<Room>(Allocator.TempJob);
		var contentQuery = entityManager.CreateEntityQuery(
			typeof(RoomContent),
			typeof(ConstructionData),
			typeof(EntityPrefab));
		var nativeContent = contentQuery.ToComponentDataArray<RoomContent>(Allocator.TempJob);
		var nativePrefab = contentQuery.ToComponentDataArray<EntityPrefab>(Allocator.TempJob);

		var sb = new StringBuilder();
		
		for (int i = 0; i < nativeRooms.Length; i++)
		{
			var room = nativeRooms[i];
			// Strips "RoomStyle/" from the name key, and BuildRoom later adds "RoomStyle_". A
			// NameKey of "RoomStyle/Shop" is therefore saved as "Shop" and reloads the style
			// "RoomStyle_Shop".
			string roomName = room.NameKey.ToString().Replace("RoomStyle/", "");
			string value = String.Format("BuildRoom(\"{0}\", {1}, {2}, {3}, {4})\n", roomName, room.Bounds.xMin, room.Bounds.yMin, room.Bounds.size.x, room.Bounds.size.y);
			sb.Append(value);
		}
		sb.Append("\n");
		
		// The content query uses the same three components as ListContent, so the saved items
		// match what ListContent shows.
		for (int i = 0; i < nativeContent.Length; i++)
		{
			var content = nativeContent[i];
			string value = String.Format("BuildContent(\"{0}\", {1}, {2})\n", nativePrefab[i].PrefabName, content.WorldBounds.min.x, content.WorldBounds.min.y);
			sb.Append(value);
		}
		
		nativeEntities.Dispose();
		nativeRooms.Dispose();
		nativeContent.Dispose();
		nativePrefab.Dispose();
		roomQuery.Dispose();
		contentQuery.Dispose();
		
		SaveTextFile(filename, sb.ToString());
		return LuaNil.Nil;
	}

	/// <summary>
	/// Bound to the Lua name Length. Any argument that is not a table gives 0 rather than an error,
	/// so Length(nil) and Length("abc") both return 0. Calling it with no argument at all logs an
	/// error and returns nil.
	/// </summary>
	private LuaValue GetTableLength(LuaValue[] args)
	{
		if (args.Length < 1)
		{
			Debug.LogError("Lua: No arguments for Length");
			return LuaNil.Nil;
		}
		int length = 0;
		var table = args[0] as LuaTable;
		if (table != null)
		{
			length = table.Length;
		}
		return new LuaNumber(length);
	}

	/// <summary>
	/// Looks up a localized string by key. With a second argument, Utils.ExpandVariables fills
	/// placeholders in that text from the given table. The key is cast straight to LuaString, so it
	/// must be a string.
	/// </summary>
	private LuaValue GetText(LuaValue[] args)
	{
		if (args.Length == 0)
		{
			Debug.LogError("GetText: no arguments");
			return LuaNil.Nil;
		}
		string langString = Localize.GetText(((LuaString)args[0]).Text);
		if (args.Length == 1)
		{
			return new LuaString(langString);
		}
		var table = args[1] as LuaTable;
		return new LuaString(Utils.ExpandVariables(langString, table));
	}

	/// <summary>
	/// Needs both a text key and a count. With fewer than two arguments it returns an empty string
	/// without logging. The count is truncated to an int before the plural form is chosen, so 2.9
	/// picks the form for 2.
	/// </summary>
	private LuaValue Pluralize(LuaValue[] args)
	{
		string text = "";
		if (args.Length > 1)
		{
			var textKey = args[0].ToString();
			int amount = (int)((LuaNumber)args[1]).Number;
			text = Localize.Pluralize(amount, textKey, false);
		}
		return new LuaString(text);
		
	}

	/// <summary>
	/// Returns the Id string of a randomly chosen recipe. With no arguments any recipe can be
	/// picked. Otherwise each string argument adds the first recipe whose Name matches it, so a
	/// name given twice is twice as likely: PickRecipe("A", "A", "B") picks A two times in three.
	/// Non-string arguments are logged and skipped, and if nothing matches the call logs an error
	/// and returns nil.
	/// </summary>
	private LuaValue PickRecipe(LuaValue[] args)
	{
		var recipes = Database.GetItems<Database.PotionRecipe>();
		List<Database.PotionRecipe> matches = new List<Database.PotionRecipe>();
		if (args.Length == 0)
		{
			matches.AddRange(recipes);
		}
		else
		{
			foreach (var arg in args)
			{
				var name = arg as LuaString;
				if (name == null)
				{
					Debug.LogError("Invalid argument for PickRecipe: " + arg);
				}
				else
				{
					foreach (var recipe in recipes)
					{
						if (recipe.Name == name.ToString())
						{
							matches.Add(recipe);
							break;
						}
					}
				}
			}
		}
		if (matches.Count > 0)
		{
			// The integer overload of Random.Range excludes its upper bound, so the index runs
			// from 0 to Count - 1.
			var result = matches[UnityEngine.Random.Range(0, matches.Count)];
			return new LuaString(result.Id.ToString());
		}
		else
		{
			Debug.LogError("No matches found for PickRecipe");
			return LuaNil.Nil;
		}
		
	}

	/// <summary>
	/// The id must be a Guid string, because new Guid throws a FormatException for any other text.
	/// </summary>
	private LuaValue GetRecipeName(string id)
	{
		return new LuaString(Database.GetItem<Database.PotionRecipe>(new Guid(id)).LocalizedName);
	}

	private LuaValue GetIngredientName(string id)
	{
		return new LuaString(Database.GetItem<Database.Ingredient>(new Guid(id)).LocalizedName);
	}

	/// <summary>
	/// Appends a timed fame entry to the FameEntry buffer on the game-state entity. The arguments
	/// are: group name (empty means every group, stored as Guid.Empty), value, length in days (-1
	/// means no expiry), reason text key, then an optional FameType name (case-insensitive, default
	/// Other) and an optional item Guid string. The first four arguments are read without a length
	/// check, so all four must be given.
	/// </summary>
	private LuaValue AddFame(LuaValue[] args)
	{
		string customerGroupName = ((LuaString)args[0]).Text;
		float value = (float)((LuaNumber)args[1]).Number;
		float numDays = (float)((LuaNumber)args[2]).Number;
		string explanationKey = ((LuaString)args[3]).Text;
		FameType type = FameType.Other;
		if (args.Length > 4)
		{
			string typeString = ((LuaString)args[4]).Text;
			if (!Enum.TryParse(typeString, true, out type))
			{
				Debug.LogError("AddFame: Invalid FameType " + typeString);
				return LuaNil.Nil;
			}
		}
		Guid itemId = Guid.Empty;
		if (args.Length > 5)
		{
			itemId = new Guid(((LuaString)args[5]).Text);
		}

		Guid customerGroupId = Guid.Empty;
		if (!String.IsNullOrEmpty(customerGroupName))
		{
			var group = Database.GetItem<Database.CustomerGroup>(customerGroupName);
			// The Database lookup signals an unknown group with Guid.Empty, which is also the id
			// used for "every group". An empty name never reaches this lookup.
			if (group.Id == Guid.Empty)
			{
				Debug.LogError("AddFame: Invalid customer group " + customerGroupName);
				return LuaNil.Nil;
			}
			customerGroupId = group.Id;
		}
		
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var gameStateEntity = GameManager.Instance.GetGameStateEntity();
		var fameEntries = entityManager.GetBuffer<FameEntry>(gameStateEntity);
		// Only exactly -1 maps to an infinite time remaining. Any other value is converted from
		// days to seconds through a WorldTime whose Day field is set.
		float timeRemaining = numDays == -1f ? float.PositiveInfinity : GameTime.WorldTimeToSeconds(new WorldTime() { Day = numDays });
		fameEntries.Add(new FameEntry()
		{
			Type = type,
			CustomerGroupId = customerGroupId,
			Value = value,
			TimeRemaining = timeRemaining,
			ReasonTextKey = explanationKey,
			ItemId = itemId,
		});

		// Raises ClientGroupsUpdated so code that listens for it can recompute groups with the new
		// entry.
		GameEvent.Create<ClientGroupsUpdated>(new ClientGroupsUpdated());
		
		return LuaNil.Nil;
	}

	/// <summary>
	/// Sums the fame entries that apply either to the named group or to every group (Guid.Empty).
	/// It then adds the VIP fame that the UpdateFame system reports for the group and clamps the
	/// total to 0–100. For example, with entries of +30 for all groups, +50 for A and +40 for A and
	/// no VIP fame, GetFame("A") gives 120, clamped to 100. With an empty name, customerGroupId is
	/// Guid.Empty, so only the all-group entries count and GetFame("") gives 30.
	/// </summary>
	private LuaValue GetFame(string groupName)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var gameStateEntity = GameManager.Instance.GetGameStateEntity();
		var customerGroupId = Guid.Empty;
		if (!String.IsNullOrEmpty(groupName))
		{
			var group = Database.GetItem<Database.CustomerGroup>(groupName);
			if (group.Id == Guid.Empty)
			{
				Debug.LogError("GetFame: Invalid customer group " + groupName);
				return LuaNil.Nil;
			}
			customerGroupId = group.Id;
		}
		var fameEntries = entityManager.GetBuffer<FameEntry>(gameStateEntity);
		float fame = 0;
		foreach (var entry in fameEntries)
		{
			if (entry.CustomerGroupId == Guid.Empty || entry.CustomerGroupId == customerGroupId)
			{
				fame += entry.Value;
			}
		}
		var updateSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateFame>();
		int vipPoints;
		// GetVIPFame's out parameter for VIP points is required by the call but not used here.
		fame += updateSystem.GetVIPFame(customerGroupId, out vipPoints);
		fame = Mathf.Clamp(fame, 0, 100f);
		return new LuaNumber(fame);
	}

	/// <summary>
	/// Reads the game state, changes tycoon points by the amount truncated to an int, and stores
	/// the result back through SetGameState.
	/// </summary>
	private LuaValue AddTycoonPoints(double amount)
	{
		GameState state = GameManager.Instance.GetGameState();
		state.ChangeTycoonPoints((int)amount);
		GameManager.Instance.SetGameState(state);
		return LuaNil.Nil;
	}

	/// <summary>
	/// Records a ledger transaction whose Credits field holds the amount, truncated to an int and
	/// passed through unchanged if negative. Amount is set to 1. The optional second argument names
	/// a TransactionType (case-insensitive, default Other); an invalid name logs an error and
	/// records nothing.
	/// </summary>
	private LuaValue AddCredits(LuaValue[] args)
	{
		int amount = (int)((LuaNumber)args[0]).Number;
		Ledger.TransactionType transactionType = Ledger.TransactionType.Other;
		if (args.Length > 1)
		{
			string typeString = ((LuaString)args[1]).Text;
			if (!Enum.TryParse(typeString, true, out transactionType))
			{
				Debug.LogError("AddCredits: Invalid transaction type " + typeString);
				return LuaNil.Nil;
			}
		}
		Ledger.TransactionEvent evt = new Ledger.TransactionEvent()
		{
			Type = transactionType,
			Amount = 1,
			Credits = amount
		};
		Ledger.CreateTransaction(evt);
		return LuaNil.Nil;
	}

	private LuaValue ResetCustomerGroups()
	{
		var gameStateEntity = GameManager.Instance.GetGameStateEntity();
		GameState.ResetCustomerGroups(gameStateEntity);
		return LuaNil.Nil;
	}
	
	/// <summary>
	/// Unknown names are logged and ignored. A known item is unlocked or locked by its Id,
	/// depending on the flag.
	/// </summary>
	private LuaValue SetResearch(string name, bool unlocked)
	{
		if (!Database.Contains<Database.ResearchItem>(name))
		{
			Debug.LogError("Research item not found: " + name);
			return LuaNil.Nil;
		}
		var item = Database.GetItem<Database.ResearchItem>(name);
		if (unlocked)
		{
			GameManager.Research.UnlockItem(item.Id);
		} else
		{
			GameManager.Research.LockItem(item.Id);
		}
		
		
		return LuaNil.Nil;
	}
	
	/// <summary>
	/// Unlocks every ResearchItem in the database. Each call passes true as UnlockItem's second
	/// argument, which SetResearch does not pass.
	/// </summary>
	private LuaValue UnlockAllResearch()
	{
		var items = Database.GetItems<Database.ResearchItem>();
		foreach (var item in items)
		{
			GameManager.Research.UnlockItem(item.Id, true);
		}
		return LuaNil.Nil;
	}
	
	/// <summary>
	/// Accepts a research item name and otherwise falls back to treating the text as a Guid string.
	/// An empty string returns false. Any other text that is neither a known name nor valid Guid
	/// text makes new Guid throw.
	/// </summary>
	private LuaValue IsResearchUnlocked(string researchItem)
	{
		if (Database.Contains<Database.ResearchItem>(researchItem))
		{
			var itemId = Database.GetItem<Database.ResearchItem>(researchItem).Id;
			return LuaBoolean.From(GameManager.Research.IsItemUnlocked(itemId));
		}
		else
		{
			if (String.IsNullOrEmpty(researchItem))
				return LuaBoolean.False;
			return LuaBoolean.From(GameManager.Research.IsItemUnlocked(new Guid(researchItem)));
		}
	}

	/// <summary>
	/// Hires a worker from a script. The arguments are: name (empty asks the workers panel for a
	/// generated name), an optional skin name, and an optional table of six skill levels in the
	/// order Alchemy, Machinery, Sales, Greasing, Administration, Gardening. The steps are: build
	/// LedgerWorkerStats, spawn the entity in a random room, copy the skills, set wage and full
	/// stamina, make the main skill the profession, add traits from the matching generation
	/// template, raise ProfessionChanged, and finally write Worker.State back.
	/// </summary>
	private LuaValue AddWorker(LuaValue[] args)
	{
		string name = ((LuaString)args[0]).Text;
		if (String.IsNullOrEmpty(name))
			name = GameManager.UIManager.ledgerPanel.workersPanel.GetName();
		string skin = null;
		LuaTable skillsTable = null;
		if (args.Length > 1)
		{
			skin = ((LuaString)args[1]).Text;
		}
		if (args.Length > 2)
		{
			skillsTable = (LuaTable)args[2];
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		LedgerWorkerStats workerStats = new LedgerWorkerStats(name);
		List<LedgerWorkerStatsSkills> skills = new List<LedgerWorkerStatsSkills>();
		// Without a skill table, the worker starts with level 1 in Greasing and Administration and
		// 0 in the other four skills.
		if (skillsTable == null)
		{
			skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Alchemy, 0, false));
			skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Machinery, 0, false));
			skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Sales, 0, false));
			skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Greasing, 1, false));
			skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Administration, 1, false));
			skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Gardening, 0, false));
		}
		else
		{
			// The table is read with Lua's 1-based indices, and each of the six entries must be a
			// number. Values are truncated to ints.
			skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Alchemy, (int)((LuaNumber)skillsTable.GetValue(1)).Number, false));
			skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Machinery, (int)((LuaNumber)skillsTable.GetValue(2)).Number, false));
			skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Sales, (int)((LuaNumber)skillsTable.GetValue(3)).Number, false));
			skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Greasing, (int)((LuaNumber)skillsTable.GetValue(4)).Number, false));
			skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Administration, (int)((LuaNumber)skillsTable.GetValue(5)).Number, false));
			skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Gardening, (int)((LuaNumber)skillsTable.GetValue(6)).Number, false));
		}
		workerStats.skills = skills;
		// SkillMain runs once the skills list is assigned. After it, the code reads skinName,
		// profession and values.staminaFull from workerStats.
		workerStats.SkillMain();
		entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		// Picks the spawn spot from all Room entities: a random room, then a random x from xMin +
		// 1 up to xMax - 3 (the integer Random.Range excludes its maximum), on row yMin + 1. For a
		// room with xMin 0 and width 6, x is 1, 2 or 3.
		EntityQuery workStationQuery = entityManager.CreateEntityQuery(ComponentType.ReadOnly<Room>());
		NativeArray<Room> nativeWorkStations = workStationQuery.ToComponentDataArray<Room>(Allocator.Temp);
		Vector3Int randomPosition;
		if (nativeWorkStations.Length > 0)
		{
			int randomIndex = UnityEngine.Random.Range(0, nativeWorkStations.Length);
			int randomX = UnityEngine.Random.Range(nativeWorkStations[randomIndex].Bounds.xMin + 1, nativeWorkStations[randomIndex].Bounds.xMax - 2);
			randomPosition = new Vector3Int(randomX, nativeWorkStations[randomIndex].Bounds.yMin + 1, 0);
		}
		else
		{
			// With no rooms at all, the worker spawns on row 0 at an x from -5 to 4.
			randomPosition = new Vector3Int(UnityEngine.Random.Range(-5, 5), 0, 0);
		}
		nativeWorkStations.Dispose();
		workStationQuery.Dispose();
		// The prefab name is fixed. A skin passed from Lua takes precedence over the one that
		// LedgerWorkerStats generated, and the floor tile is converted to world space with a z
		// offset of -0.5.
		Entity worker = Worker.InstantiateWorker("Worker_Greaser", House.TileFloorToWorld(randomPosition) + new Vector3(0, 0, -0.5f), name, skin != null ? skin : workerStats.skinName, workerStats.profession);
		// Skill values are applied to the entity once it exists, with one SetSkill call per skill.
		foreach (var skill in skills)
		{
			Worker.SetSkill(worker, skill.type, skill.value);
		}

		entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		// workerState is a local copy. Wage, Profession and PromotionSeed set on it only take
		// effect when SetComponentData runs at the end of the method.
		var workerState = entityManager.GetComponentData<Worker.State>(worker);
		workerState.Wage = (int)WorkerWagesManager.GetWage(skills);
		// Stamina starts full: current, max and unmodified max all equal staminaFull.
		NPC.Stamina npcStamina = entityManager.GetComponentData<NPC.Stamina>(worker);
		npcStamina.CurrentStamina = workerStats.values.staminaFull;
		npcStamina.MaxStamina = workerStats.values.staminaFull;
		npcStamina.UnmodifiedMaxStamina = workerStats.values.staminaFull;
		entityManager.SetComponentData<NPC.Stamina>(worker, npcStamina);
		// The workers panel picks the main skill from the final skill list. That skill becomes the
		// profession, and it decides which generation template supplies the traits.
		LedgerWorkerStatsSkills mainSkill = GameManager.UIManager.ledgerPanel.workersPanel.GetMainSkill(skills);
		workerState.Profession = mainSkill.type;
		WorkerGenerationTemplate workerGen = new WorkerGenerationTemplate();
		List<WorkerTrait> traitList = new List<WorkerTrait>();
		string PreferedWorkerTrait;
		// Maps the profession to the PrefabName of a generation template. Greasing, and any
		// profession not listed, use "Greaser".
		switch (workerState.Profession)
		{
			case Worker.SkillType.Alchemy:
				PreferedWorkerTrait = "Novice Alchemist";
				break;
			case Worker.SkillType.Machinery:
				PreferedWorkerTrait = "Novice Operator";
				break;
			case Worker.SkillType.Sales:
				PreferedWorkerTrait = "Novice Clerk";
				break;
			case Worker.SkillType.Administration:
				PreferedWorkerTrait = "Adept Manager";
				break;
			case Worker.SkillType.Gardening:
				PreferedWorkerTrait = "Novice Gardener";
				break;
			default:
				PreferedWorkerTrait = "Greaser";
				break;
		}

		// Linear search over the configured generation entries. The loop does not break, so when
		// two entries share a PrefabName the later one is used.
		for (int i = 0; i < GameManager.Config.workers.workerGeneration.entries.Count; i++)
		{
			if (PreferedWorkerTrait == GameManager.Config.workers.workerGeneration.entries[i].PrefabName)
			{
				workerGen = GameManager.Config.workers.workerGeneration.entries[i];
			}
		}


		if (workerGen != null)
		{
			// Adds every forced trait from the template unless it appears in the configured
			// ignoredTraits.
			for (int i = 0; i < workerGen.AllForcedTraits.Count; i++)
			{
				if (!GameManager.Config.workers.ignoredTraits.Contains(workerGen.AllForcedTraits[i]))
				{
					traitList.Add(workerGen.AllForcedTraits[i]);
					Worker.AddTrait(worker, workerGen.AllForcedTraits[i]);
				}
			}
			// Adds exactly one trait from OneForcedTrait. The search starts at a random index and
			// walks forward, wrapping at the end, until it reaches a trait that is not ignored.
			// safetyCount stops the walk after Count steps, so if every candidate is ignored no
			// trait is added. For example, with Count 3 and a start at 2, if [2] is ignored the
			// walk wraps to [0] and adds it.
			if (workerGen.OneForcedTrait.Count > 0)
			{
				int random = UnityEngine.Random.Range(0, workerGen.OneForcedTrait.Count);
				int safetyCount = 0;
				bool looping = true;
				while (looping)
				{
					if (!GameManager.Config.workers.ignoredTraits.Contains(workerGen.OneForcedTrait[random]))
					{
						Worker.AddTrait(worker, workerGen.OneForcedTrait[random]);
						looping = false;
					}
					else
					{
						random++;
						if (random >= workerGen.OneForcedTrait.Count)
						{
							random = 0;
						}

					}

					safetyCount++;
					if (safetyCount >= workerGen.OneForcedTrait.Count)
					{
						looping = false;
					}

				}
			}
		}

		// Announces the new worker's profession through a ProfessionChanged event, with true as
		// the second argument.
		GameEvent.Create<Worker.ProfessionChanged>(new Worker.ProfessionChanged() { Worker = worker }, true);

		// UInt32.MaxValue is not an int, so this call resolves to the float overload of
		// Random.Range. The float result is then truncated to uint.
		workerState.PromotionSeed = (uint)UnityEngine.Random.Range(1, UInt32.MaxValue);
		entityManager.SetComponentData<Worker.State>(worker, workerState);

		return LuaNil.Nil;
	}

	/// <summary>
	/// Finds workers by the display name the workers panel reports. The first match gets xp,
	/// truncated to an int, added to its Experience. If no worker matches, nothing happens and
	/// nothing is logged.
	/// </summary>
	private LuaValue AddWorkerXP(String workerName, double xp)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		EntityQuery query = entityManager.CreateEntityQuery(typeof(Worker.State), typeof(NPC.State));
		NativeArray<Entity> entities = query.ToEntityArray(Allocator.TempJob);
		foreach (Entity entity in entities)
		{

			if (GameManager.UIManager.ledgerPanel.workersPanel.GetWorkerName(entity) == workerName)
			
			{
				Worker.State workerState = entityManager.GetComponentData<Worker.State>(entity);
				workerState.Experience += (int)xp;
				entityManager.SetComponentData(entity, workerState);
				break;
			}
		}
		query.Dispose();
		return LuaNil.Nil;
	}
	/// <summary>
	/// Adds the value to the current Mood of the first worker with that display name; the value is
	/// not assigned. If no worker matches, nothing happens and nothing is logged.
	/// </summary>
	private void SetWorkerMood(String workerName, double mood)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		EntityQuery query = entityManager.CreateEntityQuery(typeof(Worker.State), typeof(NPC.State));
		NativeArray<Entity> entities = query.ToEntityArray(Allocator.TempJob);
		foreach (Entity entity in entities)
		{

			if (GameManager.UIManager.ledgerPanel.workersPanel.GetWorkerName(entity) == workerName)
			{
				Worker.State workerState = entityManager.GetComponentData<Worker.State>(entity);
				workerState.Mood += (float)mood;
				entityManager.SetComponentData(entity, workerState);
				break;
			}
		}
		query.Dispose();
	}

	/// <summary>
	/// Parses the trait name case-insensitively and appends the trait at level 1 to the first
	/// matching worker's trait buffer, without checking whether it is already present. It then
	/// recomputes that worker's skill values and raises WorkerHired with Entity.Null as the worker.
	/// </summary>
	private LuaValue AddTrait(String workerName, String traitName)
	{
		WorkerTrait trait;
		if (!Enum.TryParse(traitName, true, out trait))
		{
			Debug.LogError("AddTrait: Invalid trait: " + traitName);
			return LuaNil.Nil;
		}

		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		EntityQuery query = entityManager.CreateEntityQuery(typeof(Worker.State), typeof(NPC.State));
		NativeArray<Entity> entities = query.ToEntityArray(Allocator.TempJob);
		foreach (Entity entity in entities)
		{

			if (GameManager.UIManager.ledgerPanel.workersPanel.GetWorkerName(entity) == workerName)
			{
				var traits = entityManager.GetBuffer<WorkerTraitEntry>(entity);
				traits.Add(new WorkerTraitEntry { Type = trait, Level = 1 });
				var skills = entityManager.GetBuffer<Worker.Skill>(entity);
				Worker.UpdateSkillValues(entity, skills);
				GameEvent.Create<WorkerHired>(new WorkerHired() { Worker = Entity.Null }, false);
				break;
			}
		}
		query.Dispose();
		return LuaNil.Nil;
	}

	/// <summary>
	/// Removes every entry of the named trait from the first matching worker. The loop walks
	/// backwards, so RemoveAt never skips the element that slides into the freed slot. The skill
	/// refresh and the WorkerHired event run even when nothing was removed.
	/// </summary>
	private LuaValue RemoveTrait(String workerName, String traitName)
	{
		WorkerTrait trait;
		if (!Enum.TryParse(traitName, true, out trait))
		{
			Debug.LogError("AddTrait: Invalid trait: " + traitName);
			return LuaNil.Nil;
		}

		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		EntityQuery query = entityManager.CreateEntityQuery(typeof(Worker.State), typeof(NPC.State));
		NativeArray<Entity> entities = query.ToEntityArray(Allocator.TempJob);
		foreach (Entity entity in entities)
		{

			if (GameManager.UIManager.ledgerPanel.workersPanel.GetWorkerName(entity) == workerName)
			{
				var traits = entityManager.GetBuffer<WorkerTraitEntry>(entity);
				if (traits.Length > 0)
				{
					for (int i = traits.Length - 1; i >= 0; i--)
					{
						if (traits[i].Type == trait)
						{
							traits.RemoveAt(i);
						}
					}
				}
				var skills = entityManager.GetBuffer<Worker.Skill>(entity);
				Worker.UpdateSkillValues(entity, skills);
				GameEvent.Create<WorkerHired>(new WorkerHired() { Worker = Entity.Null }, false);
				break;
			}
		}
		query.Dispose();
		return LuaNil.Nil;
	}

	/// <summary>
	/// Returns the group's Id as a string. Unlike AddFame, this does not check the lookup result,
	/// so an unknown name returns the text of whatever Id the lookup gives.
	/// </summary>
	private LuaValue GetCustomerGroupId(string groupName)
	{
		var group = Database.GetItem<Database.CustomerGroup>(groupName);
		return new LuaString(group.Id.ToString());
	}

	private void TakeLoanAndPayInstallments()
	{
		GameManager.UIManager.bankModule.TakeLoanToCoverInstallments();
	}

	/// <summary>
	/// Adds an ingredient supply modifier to the ProductModifiers singleton and returns its id for
	/// RemoveSupplyModifier. The type and effect filter parse case-insensitively straight into the
	/// struct's fields. An empty group or effect filter leaves that filter at its default.
	/// EventName records the quest manager's current event, or an empty string when none is
	/// running.
	/// </summary>
	private LuaValue AddSupplyModifier(
		string modifierType,
		string ingredientGroupFilter,
		string effectFilter,
		double modifierValue)
	{
		IngredientSupplyModifier modifier = new IngredientSupplyModifier();
		if (!Enum.TryParse(modifierType, true, out modifier.Type))
		{
			Debug.LogError("AddSupplyModifier: Invalid modifier type: " + modifierType);
			return LuaNil.Nil;
		}
		if (!String.IsNullOrEmpty(ingredientGroupFilter))
		{
			var ingredientGroup = Database.GetItem<Database.IngredientGroup>(ingredientGroupFilter);
			modifier.GroupFilter = ingredientGroup.Id;
		}
		if (!String.IsNullOrEmpty(effectFilter))
		{
			if (!Enum.TryParse(effectFilter, true, out modifier.EffectFilter))
			{
				Debug.LogError("AddSupplyModifier: Invalid PotionEffect name: " + effectFilter);
				return LuaNil.Nil;
			}
		}
		modifier.Value = (float)modifierValue;
		modifier.EventName = GameManager.QuestManager.CurrentEvent != null ? GameManager.QuestManager.CurrentEvent : "";

		// The id comes from the shared GameState.SerialNumber counter, which is incremented and
		// saved back before the buffer is touched. Supply, global, trend, event and customer
		// modifiers all draw from that one counter.
		var gameState = GameManager.Instance.GetGameState();
		modifier.Id = gameState.SerialNumber++;
		GameManager.Instance.SetGameState(gameState);

		var productModifierEntity = GameManager.Singletons.GetEntity<ProductModifiers>();
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var modifiers = entityManager.GetBuffer<IngredientSupplyModifier>(productModifierEntity);
		modifiers.Add(modifier);
		return new LuaNumber(modifier.Id);
	}
	
	/// <summary>
	/// Removes the first entry whose Id equals the argument truncated to an int. At most one entry
	/// is removed, and an unknown id does nothing.
	/// </summary>
	private LuaValue RemoveSupplyModifier(double modifierId)
	{
		var productModifierEntity = GameManager.Singletons.GetEntity<ProductModifiers>();
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var modifiers = entityManager.GetBuffer<IngredientSupplyModifier>(productModifierEntity);
		for (int i = 0; i < modifiers.Length; i++)
		{
			if (modifiers[i].Id == (int)modifierId)
			{
				modifiers.RemoveAt(i);
				break;
			}
		}
		return LuaNil.Nil;
	}

	/// <summary>
	/// Adds a Stats.GlobalModifier to the game-state buffer and returns its id for RemoveModifier.
	/// The arguments are: type name, value, an optional target Guid string (empty means no target),
	/// and an optional source name. The first two arguments are read without a length check.
	/// </summary>
	private LuaValue AddModifier(LuaValue[] args)
	{
		string modifierType = ((LuaString)args[0]).Text;
		float modifierValue = (float)((LuaNumber)args[1]).Number;
		Guid targetId = Guid.Empty;
		string sourceName = "";
		if (args.Length > 2)
		{
			string target = ((LuaString)args[2]).Text;
			if (!String.IsNullOrEmpty(target))
			{
				targetId = new Guid(target);
			}
		}
		if (args.Length > 3)
		{
			sourceName = ((LuaString)args[3]).Text;
		}

		var modifier = new Stats.GlobalModifier()
		{
			Value = modifierValue
		};
		// The type is parsed before a serial number is taken, so an invalid type logs an error and
		// consumes no id.
		if (!Enum.TryParse(modifierType, true, out modifier.Type))
		{
			Debug.LogError("AddModifier: Invalid modifier type: " + modifierType);
			return LuaNil.Nil;
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var gameStateEntity = GameManager.Instance.GetGameStateEntity();
		var statModifiers = entityManager.GetBuffer<Stats.GlobalModifier>(gameStateEntity);

		// This read-modify-write goes through the GameState component on the game-state entity
		// directly, rather than through GetGameState and SetGameState.
		var gameState = entityManager.GetComponentData<GameState>(gameStateEntity);
		modifier.Id = gameState.SerialNumber++;
		modifier.EventName = GameManager.QuestManager.CurrentEvent != null ? GameManager.QuestManager.CurrentEvent : "";
		modifier.SourceName = sourceName;
		modifier.TargetId = targetId;
		entityManager.SetComponentData(gameStateEntity, gameState);
		
		statModifiers.Add(modifier);

		// Some modifier types need dependent data refreshed. ArcanePower marks the House singleton
		// with RoomsUpdated. RoomRating tags every finished room with RoomContentsChanged, meaning
		// rooms not planned, not under construction and not removed.
		if (modifier.Type == GlobalModifierType.ArcanePower)
		{
			entityManager.AddComponent<House.RoomsUpdated>(GameManager.Singletons.GetEntity<House>());
		}

		if (modifier.Type == GlobalModifierType.RoomRating)
		{
			var roomContentQuery = entityManager.CreateEntityQuery(
				new EntityQueryDesc
				{
					All = new ComponentType[] { ComponentType.ReadOnly<Room>() },
					None = new ComponentType[] { ComponentType.ReadOnly<PlannedForConstruction>(), ComponentType.ReadOnly<UnderConstruction>(), ComponentType.ReadOnly<Room.Removed>() }
				});
			// AddComponent on a query adds the tag to all matching entities in one call. The query
			// is disposed right after.
			entityManager.AddComponent<RoomContentsChanged>(roomContentQuery);
			roomContentQuery.Dispose();
		}

		return new LuaNumber(modifier.Id);
	}

	/// <summary>
	/// Same lookup as RemoveSupplyModifier, but on the GlobalModifier buffer of the game-state
	/// entity. AddPotionModifier writes to this buffer too, so its ids can be removed here.
	/// </summary>
	private LuaValue RemoveModifier(double modifierId)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var statModifiers = entityManager.GetBuffer<Stats.GlobalModifier>(GameManager.Instance.GetGameStateEntity());
		for (int i = 0; i < statModifiers.Length; i++)
		{
			if (statModifiers[i].Id == (int)modifierId)
			{
				statModifiers.RemoveAt(i);
				break;
			}
		}
		return LuaNil.Nil;
	}
	
	/// <summary>
	/// Resolves the prefab name to its EntityPrefab.Id, then calls Artifacts.AddToInventory with
	/// the amount and limit truncated to ints, and returns that call's integer result to Lua.
	/// </summary>
	private LuaValue AddArtifact(string prefabId, double amount, double limit)
	{
		Entity prefabEntity = EntityPrefabManager.GetPrefab(prefabId);
		if (prefabEntity == Entity.Null)
		{
			Debug.LogError("AddArtifact: Entity prefab not found: " + prefabId);
			return LuaNil.Nil;
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var prefabRef = entityManager.GetComponentData<EntityPrefab>(prefabEntity);
		int result = Artifacts.AddToInventory(prefabRef.Id, (int)amount, (int)limit);
		return new LuaNumber(result);
	}

	/// <summary>
	/// An unknown prefab name logs an error and returns nil. A known prefab returns the count that
	/// Artifacts.GetNumAvailable reports for its Id.
	/// </summary>
	private LuaValue GetArtifactAmount(string prefabId)
	{
		Entity prefabEntity = EntityPrefabManager.GetPrefab(prefabId);
		if (prefabEntity == Entity.Null)
		{
			Debug.LogError("GetArtifactAmount: Entity prefab not found: " + prefabId);
			return LuaNil.Nil;
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var prefabRef = entityManager.GetComponentData<EntityPrefab>(prefabEntity);
		int result = Artifacts.GetNumAvailable(prefabRef.Id);
		return new LuaNumber(result);
	}

	/// <summary>
	/// Seed counts come from the owned-seed dictionary keyed by prefab Id. A known prefab that is
	/// not owned returns 0, while an unknown prefab name logs an error and returns nil.
	/// </summary>
	private LuaValue GetSeedAmount(string prefabId)
	{
		Entity prefabEntity = EntityPrefabManager.GetPrefab(prefabId);
		if (prefabEntity == Entity.Null)
		{
			Debug.LogError("GetSeedAmount: Entity prefab not found: " + prefabId);
			return LuaNil.Nil;
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var prefabRef = entityManager.GetComponentData<EntityPrefab>(prefabEntity);
		var seeds = Artifacts.GetOwnedSeedArtifacts();
		int result = seeds.ContainsKey(prefabRef.Id) ? seeds[prefabRef.Id] : 0;
		return new LuaNumber(result);
	}

	/// <summary>
	/// The ingredient id must be a Guid string. When Artifacts has no seed artifact for that
	/// ingredient, the result is nil.
	/// </summary>
	private LuaValue GetSeedArtifact(string ingredientId)
	{
		var result = Artifacts.GetSeedArtifactForIngredient(new Guid(ingredientId));
		if (result != null)
		{
			return new LuaString(result);
		}
		else
		{
			return LuaNil.Nil;
		}
	}

	/// <summary>
	/// Converts a WorldTime into the table shape the time commands share: Time holds total world
	/// seconds, and Day, Hour and Minute hold the parts. FormatTime and AddToTime read back only
	/// Time, so a script that edits Day in a table does not change what they compute.
	/// </summary>
	private LuaValue WorldTimeToTable(WorldTime time)
	{
		LuaTable t = new LuaTable();
		t.SetNameValue("Time", new LuaNumber(time.ToWorldSeconds()));
		t.SetNameValue("Day", new LuaNumber(time.Day));
		t.SetNameValue("Hour", new LuaNumber(time.Hour));
		t.SetNameValue("Minute", new LuaNumber(time.Minute));
		return t;
	}

	/// <summary>
	/// With no argument it returns the current game time. With a number, GameTime.GetWorldTime
	/// converts that value, so GetTime(t) describes t rather than now.
	/// </summary>
	private LuaValue GetTime(LuaValue[] args)
	{
		var gameTime = GameManager.Singletons.Get<GameTime>();
		if (args.Length == 0)
			return WorldTimeToTable(gameTime.GetWorldTime());
		// The argument is read through "as LuaNumber", so it must be a number.
		float workTime = (float)(args[0] as LuaNumber).Number;
		return WorldTimeToTable(GameTime.GetWorldTime(workTime));
	}

	/// <summary>
	/// Formats a time as a day label and, optionally, hh:mm. The time can be a number or a table
	/// with a Time field; any other type leaves the time at 0. Days display 1-based: Day 2, Hour 9,
	/// Minute 5 with showTime set prints the label, then "3, 09:05". The label is the localized
	/// "Plural/day/0" text, title-cased with the current culture.
	/// </summary>
	private LuaValue FormatTime(LuaValue[] args)
	{
		float time = 0;
		if (args[0] is LuaNumber)
		{
			time = (float)(args[0] as LuaNumber).Number;
		} else if (args[0] is LuaTable)
		{
			// convert from table
			time = (float)((args[0] as LuaTable).GetValue("Time") as LuaNumber).Number;
		}
		bool showTime = false;
		if (args.Length > 1)
		{
			showTime = args[1].GetBooleanValue();
		}
		WorldTime worldTime = new WorldTime(time);
		string dayText = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Localize.GetText("Plural/day/0"));
		string formattedText;
		if (showTime)
			formattedText = String.Format("{0} {1}, {2:D2}:{3:D2}", dayText, (int)(worldTime.Day+1), (int)worldTime.Hour, (int)worldTime.Minute);
		else
			formattedText = String.Format("{0} {1}", dayText, (int)worldTime.Day+1);
		return new LuaString(formattedText);
	}

	/// <summary>
	/// Takes a time table plus day, hour and minute offsets; negative offsets subtract. The offsets
	/// are converted to world seconds through WorldTime, added to the table's Time, and returned as
	/// a new table; the input table is not changed. With fewer than four arguments it logs and
	/// returns nil.
	/// </summary>
	private LuaValue AddToTime(LuaValue[] args)
	{
		if (args.Length < 4)
		{
			Debug.Log("AddToTime: Not enough arguments");
			return LuaNil.Nil;
		}
		var table = args[0] as LuaTable;
		float amountDays = (float)((LuaNumber)args[1]).Number;
		float amountHours = (float)((LuaNumber)args[2]).Number;
		float amountMinutes = (float)((LuaNumber)args[3]).Number;
		
		float workTime = (float)(table.GetValue("Time") as LuaNumber).Number;
		workTime += new WorldTime() { Day = amountDays, Hour = amountHours, Minute = amountMinutes }.ToWorldSeconds();
		WorldTime worldTime = new WorldTime(workTime);
		return WorldTimeToTable(worldTime);
	}

	/// <summary>
	/// Adds the points truncated to an int and returns the integer that VIPEndorsements.AddPoints
	/// gives back.
	/// </summary>
	private LuaValue AddVIPPoints(string vipName, double num)
	{
		int vipPoints = VIPEndorsements.AddPoints(vipName, (int)num);
		return new LuaNumber(vipPoints);
	}
	
	private LuaValue GetVIPPoints(string vipName)
	{
		int vipPoints = VIPEndorsements.GetPoints(vipName);
		return new LuaNumber(vipPoints);
	}

	/// <summary>
	/// Selects the first available locale whose identifier code equals the argument. The code
	/// "pseudo" also matches any locale whose name contains "pseudo". A code that matches nothing
	/// leaves the current language unchanged.
	/// </summary>
	private void SetLanguage(string code)
	{
		foreach (var language in UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.Locales)
		{
			if (language.Identifier.Code == code || (code == "pseudo" && language.LocaleName.Contains("pseudo")))
			{
				UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = language;
				return;
			}
		}
	}

	/// <summary>
	/// UnlockGoal, LockGoal and FinishGoal share one pattern: look the goal up by name, treat
	/// Guid.Empty as not found and log it, and otherwise set the status.
	/// </summary>
	private void UnlockGoal(string goalName)
	{
		var goal = Database.GetItem<Database.Goal>(goalName);
		if (goal.Id != Guid.Empty)
		{
			GameManager.Goals.SetGoalStatus(goal.Id, Database.Goal.Status.Unlocked);
		}
		else
		{
			Debug.LogError("UnlockGoal: Goal " + goalName + " not found");
		}
	}

	private void LockGoal(string goalName)
	{
		var goal = Database.GetItem<Database.Goal>(goalName);
		if (goal.Id != Guid.Empty)
		{
			GameManager.Goals.SetGoalStatus(goal.Id, Database.Goal.Status.Locked);
		}
		else
		{
			Debug.LogError("LockGoal: Goal " + goalName + " not found");
		}
	}

	private void FinishGoal(string goalName)
	{
		var goal = Database.GetItem<Database.Goal>(goalName);
		if (goal.Id != Guid.Empty)
		{
			GameManager.Goals.SetGoalStatus(goal.Id, Database.Goal.Status.Done);
		}
		else
		{
			Debug.LogError("FinishGoal: Goal " + goalName + " not found");
		}
	}
	
	/// <summary>
	/// Returns the status as its integer enum value, which scripts compare with the GoalStatus
	/// table from Start. An unknown goal name logs an error and returns 0.
	/// </summary>
	private LuaValue GetGoalStatus(string goalName)
	{
		var goal = Database.GetItem<Database.Goal>(goalName);
		if (goal.Id != Guid.Empty)
		{
			return new LuaNumber((double)GameManager.Goals.GetGoalStatus(goal.Id));
		}
		else
		{
			Debug.LogError("GetGoalStatus: Goal " + goalName + " not found");
			return new LuaNumber(0);
		}
	}
	
	/// <summary>
	/// Debug dump of the configured fame, service and knowledge goals, in that order, with each
	/// goal's subgoals.
	/// </summary>
	private void ListGoals()
	{
		Debug.Log("FAME:");
		foreach (var asset in GameManager.Config.goals.fameGoals)
		{
			DumpGoalStatus(asset);
		}
		Debug.Log("SERVICE:");
		foreach (var asset in GameManager.Config.goals.serviceGoals)
		{
			DumpGoalStatus(asset);
		}
		Debug.Log("KNOWLEDGE:");
		foreach (var asset in GameManager.Config.goals.knowledgeGoals)
		{
			DumpGoalStatus(asset);
		}
	}

	/// <summary>
	/// Finds the Database goal for a config asset by its Guid. It logs the goal's status, then one
	/// indented line per subgoal index. srcValue exists only to satisfy GetSubgoalStatus's out
	/// parameter.
	/// </summary>
	private void DumpGoalStatus(StaticDataAsset goal)
	{
		var dbGoal = Database.GetItem<Database.Goal>(goal.Id.Guid);
		Debug.Log($"  {dbGoal.Name} {GameManager.Goals.GetGoalStatus(dbGoal.Id)}");
		for (int i = 0; i < dbGoal.Subgoals.Count; i++)
		{
			float srcValue;
			Debug.Log($"    {i}: {GameManager.Goals.GetSubgoalStatus(dbGoal.Id, i, out srcValue)}");
		}
	}

	private LuaValue TriggerTutorial(string tutorialKey, bool forceActivation)
	{
		GameManager.Tutorial.ActivateTutorial(tutorialKey);
		return LuaNil.Nil;
	}

	private LuaValue TutorialKey(string tutorialKey)
	{
		GameManager.Tutorial.TutorialKey(tutorialKey);
		return LuaNil.Nil;
	}

	/// <summary>
	/// statType is the integer from the GlobalStatType table published in Start. It is truncated
	/// and cast to the enum, and the cast does not check the range.
	/// </summary>
	private void AddToStat(double statType, double value)
	{
		GlobalStats.AddValue((GlobalStatType)((int)statType), (float)value);
	}

	/// <summary>
	/// Sets or clears the shop's branding in GameState. A titleKey of "none" resets it to a default
	/// ShopBranding. Otherwise price range and category parse case-insensitively, and at least one
	/// of them must end up not None. The new branding is stamped with the current game time.
	/// </summary>
	private LuaValue SetShopBranding(
		string titleKey, 
		string bonusKey, 
		string priceRange, 
		string category, 
		double appealBonus)
	{
		GameState gameState = GameManager.Instance.GetGameState();

		//clear
		if (titleKey == "none")
		{
			gameState.Branding = new ShopBranding();
			GameManager.Instance.SetGameState(gameState);
			return LuaNil.Nil;
		}

		PriceSegment priceSegment = PriceSegment.None;
		if (!String.IsNullOrEmpty(priceRange))
		{
			if (!Enum.TryParse(priceRange, true, out priceSegment))
			{
				Debug.LogError("SetShopBranding: Invalid price range");
				return LuaNil.Nil;
			}
		}

		PotionCategory potionCategory = PotionCategory.None;
		if (!String.IsNullOrEmpty(category))
		{
			if (!Enum.TryParse(category, true, out potionCategory))
			{
				Debug.LogError("SetShopBranding: Invalid category");
				return LuaNil.Nil;
			}
		}

		// ("T", "B", "", "", 5) fails here because neither filter is set, while ("T", "B",
		// "Premium", "", 5) passes.
		if (priceSegment == PriceSegment.None && potionCategory == PotionCategory.None)
		{
			Debug.LogError("SetShopBranding: No price range or category set");
			return LuaNil.Nil;
		}

		float timestamp = GameManager.Singletons.Get<GameTime>().Time;
		ShopBranding branding =
			new ShopBranding()
			{
				TitleKey = titleKey,
				AppealBonusKey = bonusKey,
				Timestamp = timestamp,
				PriceRange = priceSegment,
				Category = potionCategory,
				AppealBonus = (float)appealBonus
			};

		gameState.Branding = branding;
		GameManager.Instance.SetGameState(gameState);

		return LuaNil.Nil;
	}

	/// <summary>
	/// Unlocks the end-of-game achievements before the sequence starts. The scene group is chosen
	/// by StartsWith on the current scene id, and Veteran difficulty unlocks both the Normal and
	/// the Veteran achievement. EndGameSequence is added to the UI manager's object, but its
	/// coroutine runs on this component, so it stops if this object is deactivated or destroyed.
	/// </summary>
	private LuaValue PlayEndgameSequence(string artifactName, string luaScript)
	{
		if (GameManager.HouseSceneManager.CurrentSceneId.StartsWith("Default") || GameManager.HouseSceneManager.CurrentSceneId.StartsWith("One Bridge"))
		{
			GameManager.Instance.Achievements.UnlockAchievement("ACH_FINISH_GAME_MOUNTAINS");
		} else if (GameManager.HouseSceneManager.CurrentSceneId.StartsWith("Misty Moor") || GameManager.HouseSceneManager.CurrentSceneId.StartsWith("Wide Lands"))
		{
			GameManager.Instance.Achievements.UnlockAchievement("ACH_FINISH_GAME_FLOODLANDS");
		}

		if (GameManager.Difficulty == GameDifficulty.Normal)
		{
			GameManager.Instance.Achievements.UnlockAchievement("ACH_FINISH_GAME_NORMAL");
		} else if (GameManager.Difficulty == GameDifficulty.Veteran)
		{
			GameManager.Instance.Achievements.UnlockAchievement("ACH_FINISH_GAME_NORMAL");
			GameManager.Instance.Achievements.UnlockAchievement("ACH_FINISH_GAME_VETERAN");
		}

		var sequence = GameManager.UIManager.gameObject.AddComponent<EndGameSequence>();
		StartCoroutine(sequence.PlayArtifact(artifactName, luaScript));
		return LuaNil.Nil;
	}

	// Show ending screen
	private void LoadEndScene(string regentSkin)
	{
		// The end-scene coroutine is started on this component rather than on the UI manager.
		StartCoroutine(GameManager.UIManager.StartEndScene(regentSkin));
	}
	
    // Hide the dialogue and show the minimized reminder of it
    // Show the house so the player can wander around while the dialogue is minimized
    private LuaValue MinimizeDialogue()
	{
		// Expects the active dialogue UI to be an EventDialogueUI; any other UI type fails this
		// cast.
		var eventDialogueUI = ((EventDialogueUI)DialogueManager.DialogueUI);
		eventDialogueUI.WasMinimized = true;

		// Create minimized dialogue and give it the necessary details for the reminder
		var minimizedDialogue = Addressables.InstantiateAsync("UI/MinimizedDialogueCanvas").WaitForCompletion().GetComponentInChildren<MinimizedDialogue>();
		// A current quest takes priority. Otherwise the reminder is set up for the quest manager's
		// delayed event.
		if (GameManager.QuestManager.CurrentQuest != null)
			minimizedDialogue.InitializeQuest(GameManager.QuestManager.CurrentQuest);
		else
			minimizedDialogue.InitializeEvent(GameManager.QuestManager.DelayedEvent);

		// Compensation because the dialogue UI root gameobject gets deactivated, but not the child created above
		eventDialogueUI.MinimizedDialogueReminder = minimizedDialogue.transform.root.gameObject;
		// Disable SaveLoad while minimized
		GameManager.SaveManager.EnableSaveLoad = false;
		return LuaNil.Nil;
	}
	
	/// <summary>
	/// Shows the alchemy view if it is hidden, then turns on one ingredient-list filter toggle: 0
	/// for available, 1 for in stock, 2 for all. Any other value leaves the toggles as they are.
	/// </summary>
	private void OpenAlchemy(double filter)
	{
		var alchemyView = GameManager.UIManager.alchemyView;
		if (!alchemyView.IsVisible)
		{
			alchemyView.Show();
		}

		switch ((int)filter)
		{
			case 0:
				alchemyView.ingredientList.showAvailableToggle.isOn = true;
				break;
			case 1:
				alchemyView.ingredientList.showInStockToggle.isOn = true;
				break;
			case 2:
				alchemyView.ingredientList.showAllToggle.isOn = true;
				break;
		}
	}

	/// <summary>
	/// Adds single ingredient units, with the named processes applied, to warehouse inventories.
	/// For each unit the warehouses are tried in query order, and the first one with space takes
	/// it. When none has space, that unit is dropped without a message. Each stored unit gets its
	/// own serial number, and the counter is written back once after the loop.
	/// </summary>
	private LuaValue MakeIngredients(string ingredientName, string processNames, double amount)
	{
		var ingredient = Database.GetIngredient(ingredientName);
		if (ingredient.Id == Guid.Empty)
		{
			Debug.LogError("Invalid ingredient name: " + ingredientName);
			return LuaNil.Nil;
		}
		// The process names are turned into a bit set for this ingredient, and the unit is built
		// with those bits as its processing state.
		uint processBits = Ingredient.ParseProcesses(ingredient, processNames);
		var unit = InventoryUnit.MakeIngredient(ingredient.Id, new BitField32(processBits));
		
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var getInventoriesQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().warehouseInventoriesQuery;
		var nativeEntities = getInventoriesQuery.ToEntityArray(Allocator.TempJob);
		var nativeInventories = getInventoriesQuery.ToComponentDataArray<Inventory.InventoryHolder>(Allocator.TempJob);
		var gameState = GameManager.Instance.GetGameState();
		for (int a = 0; a < (int)amount; a++)
		{
			bool needsToBeDeposited = false;
			for (int i = 0; i < nativeEntities.Length && !needsToBeDeposited; i++)
			{
				var inventory = entityManager.GetBuffer<InventoryUnit>(nativeEntities[i]);
				if (Inventory.HasEnoughSpace(nativeInventories[i], inventory, unit))
				{
					unit.SerialNumber = gameState.SerialNumber++;
					Inventory.AddItems(entityManager, nativeEntities[i], unit, 1);
					needsToBeDeposited = true;
				}
			}
		}
		GameManager.Instance.SetGameState(gameState);
		return LuaNil.Nil;
	}

	/// <summary>
	/// Loads the panel through Addressables and waits for it with WaitForCompletion. It is parented
	/// under the modal canvas with worldPositionStays set to false, which keeps its local layout,
	/// and shown behind a modal dimmer.
	/// </summary>
	private void ShowDailyReport()
	{
		var ui = Addressables.InstantiateAsync("UI/DailyReportPanel").WaitForCompletion().GetComponent<DailyReportPanel>();
		GameManager.UIManager.ShowModalDimmer(true, true);
		ui.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
		ui.Show();
	}

	/// <summary>
	/// Loaded synchronously like the daily report, but left where Addressables created it and shown
	/// without a dimmer.
	/// </summary>
	private void ShowEndScreen()
	{
		var ui = Addressables.InstantiateAsync("EndGameScreen").WaitForCompletion().GetComponent<EndGameScreen>();
		ui.Show();
	}

	/// <summary>
	/// The Lua number is truncated to an int before the DLC check.
	/// </summary>
	private bool IsDLCAvailable(double dlc)
	{
		return GameManager.DLCManager.IsDLCEnabled((int)dlc);
	}

	private void UnlockAchievement(string id)
    {
		GameManager.Instance.Achievements.UnlockAchievement(id);
	}

	private void ResetAchievements()
	{
		GameManager.Instance.Achievements.ResetStats();
	}

	/// <summary>
	/// Stats are returned to Lua as doubles, while SetAchievementStat truncates its value to an
	/// int.
	/// </summary>
	private double GetAchievementStat(string id)
	{
		return GameManager.Instance.Achievements.GetStat(id);
	}

	private void SetAchievementStat(string id, double value)
	{
		GameManager.Instance.Achievements.SetStat(id, (int)value);
	}

	private bool IsAchievementUnlocked(string id)
	{
		return GameManager.Instance.Achievements.IsAchievementUnlocked(id);
	}

	private void ShowRewardBanner(string title, string subtitle)
	{
		NoticeBannerSystem.ShowBanner(new PendingNoticeBanner() {TitleKey = title, SubtitleKey = subtitle});
	}

	/// <summary>
	/// A title is required. Subtitle and up to three nested keys are filled in by position, and
	/// each argument that is given must be a string.
	/// </summary>
	private LuaValue ShowNestedBanner(LuaValue[] args)
	{
		var banner = new PendingNoticeBanner();
		if (args.Length < 1)
		{
			Debug.LogError("ShowNestedBanner: No title");
			return LuaNil.Nil;
		}
		banner.TitleKey = (args[0] as LuaString).Text;
		if (args.Length >= 2)
		{
			banner.SubtitleKey = (args[1] as LuaString).Text;
		}
		if (args.Length >= 3)
		{
			banner.NestedKey1 = (args[2] as LuaString).Text;
		}
		if (args.Length >= 4)
		{
			banner.NestedKey2 = (args[3] as LuaString).Text;
		}
		if (args.Length >= 5)
		{
			banner.NestedKey3 = (args[4] as LuaString).Text;
		}
		NoticeBannerSystem.ShowBanner(banner);
		return LuaNil.Nil;
	}

	/// <summary>
	/// Returns the difficulty enum's integer value; PlayEndgameSequence compares the same enum
	/// against Normal and Veteran.
	/// </summary>
	private double GetDifficulty()
	{
		return (int)GameManager.Difficulty;
	}
	
	/// <summary>
	/// Monster type names parse case-insensitively. An unknown name logs an error and spawns
	/// nothing.
	/// </summary>
	private void SpawnMonster(string monsterType)
    {
		MonsterType mt;
		if (!Enum.TryParse<MonsterType>(monsterType, true, out mt))
		{
			Debug.LogError("SpawnMonster: Invalid monster type: " + monsterType);
			return;
		}
		Monster.SpawnMonster(mt);
    }

	/// <summary>
	/// Adds HitByBanish, in one query-wide call, to every monster that is neither already hit by
	/// banish nor banished. Repeated calls therefore do not touch monsters that are already in
	/// either state.
	/// </summary>
	private void BanishMonsters()
    {
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var activeMonstersNotBanished = entityManager.CreateEntityQuery(
			new EntityQueryDesc
			{
				All = new ComponentType[] { ComponentType.ReadOnly<Monster>() },
				None = new ComponentType[] { ComponentType.ReadOnly<Monster.HitByBanish>(), ComponentType.ReadOnly<Monster.Banished>() }
			});
		entityManager.AddComponent<Monster.HitByBanish>(activeMonstersNotBanished);
    }

	/// <summary>
	/// The container key and fade time are passed to LoadEffects. StopEffects loads a null
	/// container with no fade.
	/// </summary>
	private void StartEffects(string containerKey, double fade)
	{
		EffectsManager.Instance.LoadEffects(containerKey, (float)fade);
	}

	private void StopEffects()
    {
		EffectsManager.Instance.LoadEffects(null, 0f);
	}
	
	private void ResetEffects()
    {
		EffectsManager.Instance.ResetEffects();
	}
	
	/// <summary>
	/// An empty or null scene id unloads the current house scene instead of loading one.
	/// </summary>
	private void LoadScene(string sceneId)
	{
		if (String.IsNullOrEmpty(sceneId))
			GameManager.HouseSceneManager.UnloadScene();
		else
			GameManager.HouseSceneManager.LoadScene(sceneId);
	}

	private void RenameHouse(string newHouseName)
	{
		GameManager.Instance.PlayerHouseName = newHouseName;
	}

	/// <summary>
	/// Sets CurrentStamina of the first worker with that display name to the value truncated to an
	/// int. Max stamina is not changed, and this method does not limit the value to it.
	/// </summary>
	private void SetStamina(string workerName, double stamina)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		EntityQuery query = entityManager.CreateEntityQuery(typeof(Worker.State), typeof(NPC.Stamina), typeof(NPC.State));
		NativeArray<Entity> entities = query.ToEntityArray(Allocator.TempJob);
		foreach (Entity entity in entities)
		{
			if (GameManager.UIManager.ledgerPanel.workersPanel.GetWorkerName(entity) == workerName)
			{
				NPC.Stamina workerStamina = entityManager.GetComponentData<NPC.Stamina>(entity);
				workerStamina.CurrentStamina = (int)stamina;
				entityManager.SetComponentData(entity, workerStamina);
				break;
			}
		}
		query.Dispose();
	}

	/// <summary>
	/// Shifts the spawn chances of each customer group listed in the scenario's customerProfiles
	/// toward one price segment. Premium is implicit: it is 1 minus bulk minus regular. The
	/// increase is capped by the segment's maximum chance and by how much the other two can give
	/// while staying at 0.05 each. Any segment name other than Regular or Premium shifts toward
	/// bulk, and an unparsable name logs and returns.
	/// </summary>
	private void IncreaseCustomerSegmentSizes(string segmentName, double value)
	{
		PriceSegment priceSegment;
		if (!Enum.TryParse<PriceSegment>(segmentName, true, out priceSegment))
		{
			Debug.Log("Invalid segment: " + segmentName);
			return;
		}

		_ = GameManager.HouseSceneManager.Scene;

		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		// ClientGroup elements are read by value from the buffer, so each changed copy is written
		// back with groups[i] = group.
		DynamicBuffer<ClientGroup> groups = entityManager.GetBuffer<ClientGroup>(GameManager.Instance.GetGameStateEntity());

		foreach (var profile in GameManager.Config.scenario.customerProfiles)
		{
			for (int i = 0; i < groups.Length; i++)
			{
				var group = groups[i];
				if (group.CustomerGroupId != profile.Key)
					continue;

				float bulk = group.SpawnData.BulkCustomerChance;
				float regular = group.SpawnData.RegularCustomerChance;
				float premium = 1 - bulk - regular;

				float change = (float)value;
				// Bulk branch: the increase is taken about one third from regular and the rest
				// from premium. For example, bulk 0.2, regular 0.5, premium 0.3, max bulk 0.6 and
				// value 0.3 give a change of 0.3, bulk 0.5, and regular 0.4 after losing 0.1. The
				// other 0.2 comes from premium, leaving it at 0.1. When premium cannot give its
				// share above 0.05, regular gives the remainder as well.
				if (priceSegment != PriceSegment.Regular && priceSegment != PriceSegment.Premium)
				{
					change = Mathf.Min(change, group.SpawnData.MaxBulkCustomerChance - bulk);
					change = Mathf.Min(change, (regular - 0.05f) + (premium - 0.05f));

					group.SpawnData.BulkCustomerChance = bulk + change;

					float bulkChange = Mathf.Min(change * 0.33333334f, regular - 0.05f);
					group.SpawnData.RegularCustomerChance -= bulkChange;
					float premiumChange = change - bulkChange;
					if (premiumChange > (premium - 0.05f))
					{
						group.SpawnData.RegularCustomerChance -= premiumChange - (premium - 0.05f);
					}
				}
				else if (priceSegment == PriceSegment.Regular)
				{
					// Regular branch: half of the increase comes from bulk, down to bulk's 0.05
					// floor, and the rest from premium. Any part that premium cannot give above
					// its own floor is taken from bulk as well.
					change = Mathf.Min(change, group.SpawnData.MaxRegularCustomerChance - regular);
					change = Mathf.Min(change, (bulk - 0.05f) + (premium - 0.05f));

					group.SpawnData.RegularCustomerChance = regular + change;
					
					float bulkChange = Mathf.Min(change * 0.5f, bulk - 0.05f);
					group.SpawnData.BulkCustomerChance -= bulkChange;
					float premiumChange = change - bulkChange;
					if (premiumChange > (premium - 0.05f))
					{
						group.SpawnData.BulkCustomerChance -= premiumChange - (premium - 0.05f);
					}
				}
				else
				{
					change = Mathf.Min(change, group.SpawnData.MaxPremiumCustomerChance - premium);
					change = Mathf.Min(change, (regular - 0.05f) + (bulk - 0.05f));

					// Premium branch: the local premium value is raised, bulk and regular are
					// reduced, and regular is then set to whatever remains. The three chances
					// therefore add up to 1 before the clamps below.
					premium = premium + change;

					float bulkChange = Mathf.Min(change * 0.33333334f, regular - 0.05f);
					group.SpawnData.RegularCustomerChance -= bulkChange;
					float premiumChange = change - bulkChange;
					if (premiumChange > (bulk - 0.05f))
					{
						group.SpawnData.RegularCustomerChance -= premiumChange - (bulk - 0.05f);
					}

					group.SpawnData.BulkCustomerChance = Mathf.Max(group.SpawnData.BulkCustomerChance - premiumChange, 0.05f);
					group.SpawnData.RegularCustomerChance = 1 - group.SpawnData.BulkCustomerChance - premium;
				}

				// Final limits: bulk and regular each stay between 0.05 and their configured
				// maximum.
				group.SpawnData.BulkCustomerChance = Mathf.Clamp(group.SpawnData.BulkCustomerChance, 0.05f, group.SpawnData.MaxBulkCustomerChance);
				group.SpawnData.RegularCustomerChance = Mathf.Clamp(group.SpawnData.RegularCustomerChance, 0.05f, group.SpawnData.MaxRegularCustomerChance);

				groups[i] = group;
			}
		}

	}

	private void AddCustomerTheme(string theme)
	{
		GameManager.Config.AddCustomerTheme(theme);
	}
	
	private void RemoveCustomerTheme(string theme)
	{
		GameManager.Config.RemoveCustomerTheme(theme);
	}
	
	private void ResetCustomerThemes()
	{
		GameManager.Config.ResetCustomerThemes();
	}

	/// <summary>
	/// Credits are returned as a double so Lua receives a number.
	/// </summary>
	private double GetCredits()
	{
		return GameManager.Instance.GetGameState().Credits;
	}

	/// <summary>
	/// Splits only on '\n'. Text with Windows line endings keeps a '\r' at the end of each line,
	/// and a trailing newline gives a final empty string. Lines are appended in order, so Lua sees
	/// them at indices 1 to n.
	/// </summary>
	private LuaValue SplitText(string text)
	{
		var result = new LuaTable();
		var lines = text.Split('\n');
		foreach (var l in lines)
		{
			result.AddValue(new LuaString(l));
		}
		return result;
	}

	private string GetCurrentScene()
    {
		return GameManager.HouseSceneManager.CurrentSceneId;
	}

}
