using System;
using System.IO;
using System.IO.Compression;
using Language.Lua;
using OdinSerializer;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Lua library for one rival. Every function reads args[0].Value as the player id, which holds when
/// a script calls them with colon syntax on the userdata built in Create, because that userdata's
/// Value is playerId.
/// </summary>
public static class LuaRival
{
    /// <summary>
    /// Standard library for manipulating Rival state within a Lua script
    /// </summary>
    public static LuaUserdata Create(int playerId)
    {
        var playerTable = LuaCommands.PlayerInfoToTable(GameState.GetPlayerInfo(playerId));
        playerTable.Register("LogAI", LogAI);
        playerTable.Register("IsActiveState", IsActiveState);
        playerTable.Register("StartLoop", StartLoop);
        playerTable.Register("GetMarketSegments", GetMarketSegments);
        playerTable.Register("GetRecipes", GetRecipes);
        playerTable.Register("GetRecipesInSegment", GetRecipesInSegment);
        playerTable.Register("IsRecipeAvailable", IsRecipeAvailable);
        playerTable.Register("HasDepartment", HasDepartment);
        playerTable.Register("IdleAndSwitchState", IdleAndSwitchState);
        playerTable.Register("IdleAndExecute", IdleAndExecute);
        playerTable.Register("IsResearchUnlocked", IsResearchUnlocked);
        playerTable.Register("UnlockResearch", UnlockResearch);
        playerTable.Register("UpgradeDevelopmentPhase", UpgradeDevelopmentPhase);     
        playerTable.Register("LaunchPotion", LaunchPotion);     
        
        // The table is its own __index and __newindex, so reads and writes on the userdata resolve
        // against playerTable and reach the registered functions and player fields.
        playerTable.SetNameValue("__index", playerTable);
        playerTable.SetNameValue("__newindex", playerTable);
        
        return new LuaUserdata(playerId, playerTable);
    }
    
    /// <summary>
    /// Log event debug data, associated with the current time, player id and active loop name into the rival state
    /// </summary>
    private static LuaValue LogAI(LuaValue[] args)
    {
        var playerId = (int)args[0].Value;
        var state = GameManager.Rivals.GetState(playerId);
        var time = GameManager.Singletons.Get<GameTime>().Time;
        var name = ((LuaString)args[1]).Text;
        
        GameManager.Rivals.AddEvent(new AIEvent()
        {
            Type = AIEventType.Debug,
            PlayerId = playerId,
            Time = time,
            Name = name,
            ActiveLoop = state.IsActiveState
        });
        
        return LuaNil.Nil;
    }

    /// <summary>
    /// True if the current AI state is currently executing activeState
    /// </summary>
    private static LuaValue IsActiveState(LuaValue[] args)
    {
        var playerId = (int)args[0].Value;
        return LuaBoolean.From(GameManager.Rivals.GetState(playerId).IsActiveState);
    }
    
    /// <summary>
    /// Begin a loop meant to track events within the logic of a single scenario, to log and trace for debugging purposes
    /// </summary>
    private static LuaValue StartLoop(LuaValue[] args)
    {
        var time = GameManager.Singletons.Get<GameTime>().Time;
        var playerId = (int)args[0].Value;
        var state = GameManager.Rivals.GetState(playerId);
        var name = ((LuaString)args[1]).Text;
        
        GameManager.Rivals.AddEvent(new AIEvent()
        {
            Time = time,
            PlayerId = playerId,
            Type = AIEventType.StartLoop,
            Name = name,
            ActiveLoop = state.IsActiveState
        });

        return LuaNil.Nil;
    }

    /// <summary>
    /// Returns a list of all market segments, but can also filter for a particular category of potion segment
    /// </summary>
    private static LuaValue GetMarketSegments(LuaValue[] args)
    {
        var playerId = (int)args[0].Value;
        var category = PotionCategory.None;

        // The category is optional. If the text does not parse, TryParse still sets category to
        // the enum's default value and the result is ignored.
        if (args.Length > 1)
        {
            Enum.TryParse(((LuaString)args[1]).Text, true, out category);
        }
        
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var playerEntity = GameState.GetPlayerEntity(playerId);
        var segments = entityManager.GetBuffer<PlayerSegment>(playerEntity);
        
        var result = new LuaTable();

        foreach (var segment in segments)
        {
            if (category == PotionCategory.None || 
                segment.Segment.Category == category)
            {
                // Only the category name is copied, so two segments with the same category produce
                // identical entries.
                var segmentData = new LuaTable();
                segmentData.SetNameValue("Category", new LuaString(segment.Segment.Category.ToString()));
                result.AddValue(segmentData);
            }
        }

        return result;
    }

    /// <summary>
    /// Retrieve the string GUIDs of all available recipes, with the option to only include those not currently launched
    /// </summary>
    private static LuaValue GetRecipes(LuaValue[] args)
    {
        var playerId = (int)args[0].Value;
        // The second argument is required. With only the player id, indexing args[1] throws.
        var includeOnlyNonLaunched = args[1].GetBooleanValue();
        
        var state = GameManager.Rivals.GetState(playerId);
        var result = new LuaTable();

        // Recipes from every segment are flattened into one list, so an id filed under two
        // segments appears twice.
        foreach (var list in state.AvailablePotions.Values)
        {
            foreach (var recipe in list)
            {
                if (includeOnlyNonLaunched && recipe.IsLaunched)
                    continue;
                
                result.AddValue(new LuaString(recipe.RecipeId.ToString()));
            }
        }

        return result;
    }

    /// <summary>
    /// Retrieve the string GUIDs of all available recipes that are part of a given market segment, with the option to only include those not currently launched
    /// </summary>
    private static LuaValue GetRecipesInSegment(LuaValue[] args)
    {
        var playerId = (int)args[0].Value;
        // Keys are compared with Equals in a scan, so a segment that is not in AvailablePotions
        // gives an empty table instead of an error.
        var segment = LuaCommands.TableToMarketSegment(args[1] as LuaTable);
        var includeOnlyNonLaunched = args[2].GetBooleanValue();

        var state = GameManager.Rivals.GetState(playerId);
        var result = new LuaTable();
        
        foreach (var pair in state.AvailablePotions)
        {
            if (pair.Key.Equals(segment))
            {
                foreach (var recipe in pair.Value)
                {
                    if (includeOnlyNonLaunched && recipe.IsLaunched)
                        continue;
                    
                    result.AddValue(new LuaString(recipe.RecipeId.ToString()));
                }
            }
        }
        
        return result;
    }

    /// <summary>
    /// Test whether the player can launch a particular recipe
    /// </summary>
    private static LuaValue IsRecipeAvailable(LuaValue[] args)
    {
        var playerId = (int)args[0].Value;
        var state = GameManager.Rivals.GetState(playerId);
        // Text that is not a GUID makes the Guid constructor throw out of this function.
        var recipeGuid = new Guid(((LuaString)args[1]).Text);
        
        foreach (var list in state.AvailablePotions.Values)
        {
            foreach (var recipe in list)
            {
                // True as soon as any segment holds an unlaunched entry with this id, even if the
                // same id is launched under another segment.
                if (recipe.RecipeId == recipeGuid && !recipe.IsLaunched)
                {
                    return LuaBoolean.True;
                }
            }
        }

        return LuaBoolean.False;
    }

    /// <summary>
    /// True if the player has the department for a given potion category
    /// </summary>
    private static LuaValue HasDepartment(LuaValue[] args)
    {
        var playerId = (int)args[0].Value;
        // An unparsable name leaves category at the enum's default value, and that value is then
        // searched for.
        Enum.TryParse(((LuaString)args[1]).Text, true, out PotionCategory category);
        
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var playerEntity = GameState.GetPlayerEntity(playerId);
        var departments = entityManager.GetBuffer<Department>(playerEntity);
        
        foreach (var department in departments)
        {
            if (department.Category == category)
            {
                return LuaBoolean.True;
            }
        }

        return LuaBoolean.False;
    }

    /// <summary>
    /// Delay execution for a number of in-game hours, and then switch to a particular state in the state machine looper
    /// </summary>
    private static LuaValue IdleAndSwitchState(LuaValue[] args)
    {
        var time = GameManager.Singletons.Get<GameTime>().Time;
        var playerId = (int)args[0].Value;
        var state = GameManager.Rivals.GetState(playerId);
        var hoursToDelay = (float)((LuaNumber)args[1]).Number;        
        var nextLoop = ((LuaString)args[2]).Text;
        
        GameManager.Rivals.AddEvent(new AIEvent()
        {
            Time = time,
            PlayerId = playerId,
            Type = AIEventType.ExecuteLoop,
            Name = nextLoop,
            ActiveLoop = state.IsActiveState
        });
        
        // Only the event and the next update time are set here. For example, 2 hours with
        // secondsPerGameHour 10 at time 100 gives 120.
        state.NextUpdateTime = time + hoursToDelay * GameManager.Config.time.secondsPerGameHour;

        return LuaNil.Nil;
    }

    /// <summary>
    /// Delay execution for a number of in-game hours, and then invoke a particular Lua Function within the script, along with packaging associated data in a table
    /// </summary>
    private static LuaValue IdleAndExecute(LuaValue[] args)
    {
        var time = GameManager.Singletons.Get<GameTime>().Time;
        var playerId = (int)args[0].Value;
        var state = GameManager.Rivals.GetState(playerId);
        var hoursToDelay = (float)((LuaNumber)args[1]).Number;    
        state.PendingActionName = ((LuaString)args[2]).Text;
        state.PendingActionFunc = ((LuaString)args[3]).Text;
        // Cleared first so that a call without a data table does not inherit the previous action's
        // data.
        state.PendingActionData = null;

        // A fifth argument is required. Anything other than a table leaves PendingActionData null.
        if (args[4] is LuaTable dataTable)
        {
            state.PendingActionData = new (dataTable.Dict);
        }
        
        state.NextUpdateTime = time + hoursToDelay * GameManager.Config.time.secondsPerGameHour;

        return LuaNil.Nil;
    }
    
    /// <summary>
    /// True if an arbitrary research id has been unlocked by this rival
    /// </summary>
    private static LuaValue IsResearchUnlocked(LuaValue[] args)
    {
        var playerId = (int)args[0].Value;
        var state = GameManager.Rivals.GetState(playerId);
        var id = ((LuaString)args[1]).Text;
        
        // An empty id answers false instead of letting the Guid constructor throw.
        if (string.IsNullOrEmpty(id))
            return LuaBoolean.False;
        
        return LuaBoolean.From(state.UnlockedResearch.Contains(new Guid(id)));
    }

    /// <summary>
    /// Unlock an arbitrary research Id for this rival
    /// </summary>
    private static LuaValue UnlockResearch(LuaValue[] args)
    {
        var playerId = (int)args[0].Value;
        var state = GameManager.Rivals.GetState(playerId);
        var id = ((LuaString)args[1]).Text;

        // An empty id is ignored silently, and nothing is unlocked.
        if (string.IsNullOrEmpty(id))
        {   
            return LuaNil.Nil;
        }
        
        state.UnlockedResearch.Add(new Guid(id));
        return LuaNil.Nil;
    }

    /// <summary>
    /// Advance the development phase of a rival, which unlocks additional potion recipes
    /// </summary>
    private static LuaValue UpgradeDevelopmentPhase(LuaValue[] args)
    {
        var playerId = (int)args[0].Value;        
        var phase = (int)((LuaNumber)args[1]).Number;

        // Only indices below the last phase advance. With 4 configured phases, 0 to 2 call
        // AdvancePhase and 3 or higher does nothing.
        if (phase < GameManager.Config.scenario.rivalPhases.Length - 1)
        {
            GameManager.Rivals.AdvancePhase(playerId, phase);
        }
        
        return LuaNil.Nil;
    }

    /// <summary>
    /// Create a new potion in the launch queue from a rival, to appear as a contribution to new sales in the factory
    /// </summary>
    private static LuaValue LaunchPotion(LuaValue[] args)
    {
        var playerId = (int)args[0].Value;
        var info = GameState.GetPlayerInfo(playerId);
        var state = GameManager.Rivals.GetState(playerId);
        var recipeGuid = new Guid(((LuaString)args[1]).Text);
        var appeal = (float)((LuaNumber)args[2]).Number;
        // The segment must already be a key of AvailablePotions, because the loop below indexes it
        // directly. The recipe is marked launched before the appeal check, so it stays marked even
        // when the launch is abandoned.
        var segment = LuaCommands.TableToMarketSegment(args[3] as LuaTable);

        //Assume that when a rival announces a recipe, they are launching it
        foreach (var recipe in state.AvailablePotions[segment])
        {
            if (recipe.RecipeId == recipeGuid)
            {
                recipe.IsLaunched = true;
                break;
            }
        }
        
        //Look at the existing list of potions, to determine whether we might just be refreshing an existing potion
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Potions tagged Potion.Removed are skipped, so a product taken off the market is never
        // treated as the one to refresh.
        var query = entityManager.CreateEntityQuery(new EntityQueryDesc
        {
            All = new[] { ComponentType.ReadOnly<Potion>(), ComponentType.ReadOnly<Owner>() },
            None = new[] { ComponentType.ReadOnly<Potion.Removed>() }
        });

        var entities = query.ToEntityArray(Allocator.Temp);
        var potions = query.ToComponentDataArray<Potion>(Allocator.Temp);
        var owners = query.ToComponentDataArray<Owner>(Allocator.Temp);

        // Only the first live potion of this player with the same base recipe is considered. If it
        // has higher appeal, the launch stops (0.8 against 0.6). With equal or lower appeal it is
        // removed and replaced (0.6 against 0.6).
        for (var i = 0; i < potions.Length; i++)
        {
            if (owners[i].PlayerIndex != playerId || 
                potions[i].BaseRecipeId != recipeGuid) continue;

            if (potions[i].FixedAppeal > appeal)
            {
                return LuaNil.Nil;
            }
            
            Potion.RemoveProduct(entities[i]);
            break;
        }

        var recipeData = Database.GetItem<Database.PotionRecipe>(recipeGuid);
        var optionalLocKey = $"Rivals/PotionNames/{recipeData.Name}/{info.PotionNameGroup}";
        var localizedName = Localize.GetTextRaw(optionalLocKey);
        // The localized entry is a comma-separated list of names with empty items dropped. For
        // example, "A,,B" yields A or B. With no entry, the recipe's own name is used.
        var possiblePotionNames = string.IsNullOrEmpty(localizedName) ? new [] { recipeData.Name } : localizedName.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        var potionName = possiblePotionNames[Random.Range(0, possiblePotionNames.Length)];
        var gameTime = GameManager.Singletons.Get<GameTime>().Time;        
        
        (var potion, var productData) = Potion.CreateProduct(potionName, default, 0, 0, PriceSegment.Regular, new RecipeDraft { RecipeId = recipeGuid});
        productData.FixedAppeal = appeal;
        productData.TimeFirstStocked = gameTime;
        
        entityManager.SetComponentData(potion, productData);
        // Without an Owner, the query above would never find this potion on the rival's next
        // launch of the same recipe.
        entityManager.AddComponentData(potion, new Owner {PlayerIndex = playerId, Player = GameState.GetPlayerEntity(playerId)});
        
        GameManager.Rivals.AddEvent(new AIEvent
        {
            Type = AIEventType.LaunchPotion,
            PlayerId = playerId,
            Time = gameTime,
            ActiveLoop = state.IsActiveState,
            Name = $"{potionName}: {recipeData.Name} ({segment.Category})"
        });

        var notificationMessage = $"{potionName} ({recipeData.LocalizedName}, {segment.GetLocalizedName()})";

        GameEvent.Create(new NotificationEvent
        {
            TextKey = "Rivals/PotionLaunchNotification",
            LocalizedKey0 = info.HouseNameKey,
            LocalizedKey1 = notificationMessage
        });
        
        return LuaNil.Nil;
    }
}
