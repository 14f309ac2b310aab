/*
 * Runs the AI rival players. Rivals keeps one RivalState per player and creates single buffer
 * entities for rival events, market-segment leaders and the leaderboard. The UpdateRivals system
 * drives each rival's Lua scripts. For each player after index 0 whose NextUpdateTime has passed,
 * it first runs any queued pending action, then the player's update function, alternating between
 * passive and active loops. AdvancePhase fills each segment's recipe list up to the phase cap and
 * logs an event. AddEvent trims expired events. States are cloned into SaveData on save and
 * replaced on load.
 */
using System.Collections.Generic;
using System.Linq;
using BovineLabs.Event.Systems;
using Zallelia.Dbtool.Client;
using static Database;
using static Inventory;
using Language.Lua;
using OdinSerializer;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using PixelCrushers;
using static Database.Goal;

/// <summary>
/// AdvancePhase reads MaxPotionTypesPerSegment from this as the cap on recipes a rival holds per
/// market segment.
/// </summary>
[System.Serializable]
public class RivalPhase
{
    public int MaxPotionTypesPerSegment;
    public float MinPotionAppeal;
    public float MaxPotionAppeal;
    public StaticDataAsset KeyResearchUnlock;
    public int NumPassiveStatesToFinish;
}

/// <summary>
/// AdvancePhase creates these with IsLaunched left false.
/// </summary>
[System.Serializable]
public class RivalRecipe
{
    public System.Guid RecipeId;
    public bool IsLaunched;
}

[System.Serializable]
public class RivalState : System.ICloneable
{
    /// <summary>
    /// UpdateRivals skips the rival while this is later than the current game time. A failed update
    /// pushes it 43,200 ahead.
    /// </summary>
    public float NextUpdateTime = 0;
    public float PreviousPassiveLoopTime = 0;
    public float PreviousActiveLoopTime = 0;
    /// <summary>
    /// Flips after each completed loop, so passive and active loops alternate.
    /// </summary>
    public bool IsActiveState = false;
    public string PendingActionName = null;
    /// <summary>
    /// When not null, the next update invokes the Lua global of this name with PendingActionData as
    /// a table, then clears it.
    /// </summary>
    public string PendingActionFunc = null;
    public Dictionary<LuaValue, LuaValue> PendingActionData = null;
    /// <summary>
    /// Incremented once per completed passive loop.
    /// </summary>
    public int NumPassiveStatesDone = 0;

    public Dictionary<MarketSegment, List<RivalRecipe>> AvailablePotions = new();
    public List<System.Guid> UnlockedResearch = new();

    /// <summary>
    /// Containers are rebuilt, but the new recipe lists hold the same RivalRecipe objects. Changing
    /// IsLaunched on a clone's recipe therefore also changes the original.
    /// </summary>
    public object Clone()
    {
        var obj = new RivalState();
        obj.NextUpdateTime = NextUpdateTime;
        obj.PreviousPassiveLoopTime = PreviousPassiveLoopTime;
        obj.PreviousActiveLoopTime = PreviousActiveLoopTime;
        obj.IsActiveState = IsActiveState;
        obj.PendingActionName = PendingActionName;
        obj.PendingActionFunc = PendingActionFunc;
        obj.PendingActionData = PendingActionData != null ? new(PendingActionData) : null;
        obj.NumPassiveStatesDone = NumPassiveStatesDone;

        obj.AvailablePotions = new();
        foreach (var segment in AvailablePotions)
            obj.AvailablePotions.Add(segment.Key, new(segment.Value));

        obj.UnlockedResearch = new(UnlockedResearch);

        return obj;
    }
}

[System.Serializable]
public class RivalSaveState
{
    public List<RivalState> AIStates;
}

public class Rivals : ISaveDataOwner
{
    /// <summary>
    /// Static and shared by all users of the event buffer. Any access through it needs Initialize
    /// to have run first.
    /// </summary>
    public static EntityQuery _eventQuery;
    /// <summary>
    /// 14 × 24 × 60 × 60 = 1,209,600 game-time units.
    /// </summary>
    public const float _eventExpirationTime = 14f * 24 * 60 * 60;

    public List<RivalState> _states = new List<RivalState>();

    public void Initialize()
    {
        // Each buffer entity is created only when its query finds none, so an existing world keeps
        // a single entity of each kind.
        EntityManager man = World.DefaultGameObjectInjectionWorld.EntityManager;
        _eventQuery = man.CreateEntityQuery(typeof(AIEvent));
        if (_eventQuery.IsEmpty)
        {
            var eventBuffer = man.CreateEntity();
            man.AddComponentData<DebugName>(eventBuffer, new DebugName { Value = "Rival Events" });
            man.AddBuffer<AIEvent>(eventBuffer);
        }

        var segmentQuery = man.CreateEntityQuery(typeof(MarketSegmentLeader));
        if (segmentQuery.IsEmpty)
        {
            var segmentBuffer = man.CreateEntity();
            man.AddComponentData<DebugName>(segmentBuffer, new DebugName { Value = "Market Segments" });
            man.AddBuffer<MarketSegmentLeader>(segmentBuffer);
        }
        segmentQuery.Dispose();

        var leaderboardQuery = man.CreateEntityQuery(typeof(LeaderboardRanking));
        if (leaderboardQuery.IsEmpty)
        {
            var leaderboardBuffer = man.CreateEntity();
            man.AddComponentData<DebugName>(leaderboardBuffer, new DebugName { Value = "Leaderboard" });
            man.AddBuffer<LeaderboardRanking>(leaderboardBuffer);
            man.AddBuffer<LeaderboardSegmentRanking>(leaderboardBuffer);
        }

        // From this point save and load include the rival states.
        GameManager.SaveManager.AddSaveDataOwner(this);
    }

    ~Rivals()
    {
        _eventQuery.Dispose();
    }

    public List<RivalState> RivalStates
    {
        get
        {
            return _states;
        }
    }

    /// <summary>
    /// For each configured rival, calls the Lua global named by RivalStartFunc with a LuaRival for
    /// indices 1, 2 and so on. The index advances even when no function is found, so numbering
    /// follows config order. A script exception is logged and the loop goes on.
    /// </summary>
    public static void RunStartScripts()
    {
        var config = GameManager.Config;
        if (config.ai.Rivals != null)
        {
            var index = 1;
            foreach (var asset in config.ai.Rivals)
            {
                if (!string.IsNullOrEmpty(config.ai.RivalStartFunc))
                {
                    var func = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(config.ai.RivalStartFunc) as LuaFunction;
                    if (func != null)
                    {
                        try
                        {
                            func.Invoke(new LuaValue[] { LuaRival.Create(index) });
                        }
                        catch (System.Exception ex)
                        {
                            Debug.LogError("Error in rival start script: " + ex.Message);
                        }
                    }
                }

                index++;
            }
        }
    }

    public static DynamicBuffer<AIEvent> GetEventBuffer()
    {
        // GetSingletonEntity requires exactly one entity with an AIEvent buffer, which Initialize
        // ensures.
        return World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<AIEvent>(_eventQuery.GetSingletonEntity());
    }

    /// <summary>
    /// The list is indexed by player id, with index 0 the human player. AddRival appends, so rivals
    /// must be added in player order.
    /// </summary>
    public RivalState GetState(int playerId)
    {
        return _states[playerId];
    }
    public void AddRival()
    {
        RivalState state = new RivalState();
        _states.Add(state);
    }
    public void AdvancePhase(int playerId, int phase)
    {
        var playerInfo = GameState.GetPlayerInfo(playerId);
        playerInfo.DevelopmentPhase = phase;

        var entity = GameState.GetPlayerEntity(playerId);
        var state = GetState(playerId);

        var man = World.DefaultGameObjectInjectionWorld.EntityManager;
        var segmentBuffer = man.GetBuffer<PlayerSegment>(entity);

        // The phase number indexes rivalPhases directly.
        var maxTypes = GameManager.Config.scenario.rivalPhases[phase].MaxPotionTypesPerSegment;
        foreach (var segment in segmentBuffer)
        {
            if (!state.AvailablePotions.ContainsKey(segment.Segment))
                state.AvailablePotions.Add(segment.Segment, new());
            var recipes = state.AvailablePotions[segment.Segment];

            // Candidates are all recipes in the segment's category, minus those the rival already
            // holds.
            var allRecipes = Database.GetItems<PotionRecipe>()
                .Where(r => r.Category == segment.Segment.Category)
                .Select(r => r.Id)
                .ToList();
            foreach (var recipe in recipes)
                allRecipes.Remove(recipe.RecipeId);

            // With a cap of 4, one held recipe and 5 candidates, diff is 3. If the rival already
            // holds more than the cap, diff is negative, the loop does not run and nothing is
            // removed.
            var diff = math.min(maxTypes - recipes.Count, allRecipes.Count);
            for (int i = 0; i < diff; i++)
            {
                // Picks at random without replacement, so one segment never gains the same recipe
                // twice.
                var index = UnityEngine.Random.Range(0, allRecipes.Count);
                recipes.Add(new RivalRecipe { RecipeId = allRecipes[index] });
                var potion = Database.GetItem<PotionRecipe>(allRecipes[index]);
                allRecipes.RemoveAt(index);
            }
        }

        // The updated phase takes effect by writing the player info back to the entity listed in
        // PlayerInfoEntry at this id.
        var gameState = GameManager.Instance.GetGameStateEntity();
        var playerInfoBuffer = man.GetBuffer<PlayerInfoEntry>(gameState);
        man.SetComponentData(playerInfoBuffer[playerId].Player, playerInfo);

        var time = GameManager.Singletons.Get<GameTime>().Time;
        // The Time set here is overwritten by AddEvent.
        AddEvent(new AIEvent { Type = AIEventType.DevelopmentPhaseUpgraded, Time = time, PlayerId = playerId, Name = (FixedString128)string.Format("Development phase upgraded to {0}", phase), ActiveLoop = state.IsActiveState });
    }

    public void AddEvent(AIEvent e)
    {
        var man = World.DefaultGameObjectInjectionWorld.EntityManager;
        var eventBuffer = man.GetBuffer<AIEvent>(_eventQuery.GetSingletonEntity());
        var time = GameManager.Singletons.Get<GameTime>().Time;

        var removeUntilIndex = -1;
        // Events are taken to be in time order. The first event newer than the cutoff marks where
        // removal stops. With time at 2,000,000 the cutoff is 790,400, so events at 500,000,
        // 700,000 and 800,000 give removeUntilIndex 1, and the first two are removed. If the first
        // event is already newer, nothing is removed.
        for (var i = 0; i < eventBuffer.Length; i++)
        {
            if (eventBuffer[i].Time > time - _eventExpirationTime)
            {
                removeUntilIndex = i - 1;
                break;
            }
        }
        if (removeUntilIndex != -1)
            eventBuffer.RemoveRange(0, removeUntilIndex + 1);

        // Every event is stamped with the current game time, whatever the caller set.
        e.Time = time;
        eventBuffer.Add(e);
    }

    [UpdateInGroup(typeof(UIUpdateGroup))]
    public class UpdateRivals : SystemBase
    {
        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();
        }

        protected override void OnUpdate()
        {
            var currentTime = GameManager.Singletons.Get<GameTime>().Time;
            // Index 0 is the human player, so only rivals are driven.
            for (int i = 1 /* skip player */; i < GameState.GetNumPlayers(); i++)
            {
                var state = GameManager.Rivals.GetState(i);
                if (state.NextUpdateTime > currentTime)
                    continue;

                // The same LuaRival wrapper is passed to both the pending action and the update
                // function.
                var track = LuaRival.Create(i);
                if (state.PendingActionFunc != null)
                {
                    var func = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(state.PendingActionFunc) as LuaFunction;
                    if (func != null)
                    {
                        // The ExecuteLoop event is logged before the action runs, so it appears
                        // even if the script then throws.
                        GameManager.Rivals.AddEvent(new AIEvent { Time = currentTime, PlayerId = i, Type = AIEventType.ExecuteLoop, Name = state.PendingActionName, ActiveLoop = state.IsActiveState });

                        // The pending data is copied into a fresh LuaTable, passed as the second
                        // argument.
                        var t = new LuaTable();
                        if (state.PendingActionData != null)
                        {
                            foreach (var entry in state.PendingActionData)
                                t.SetKeyValue(entry.Key, entry.Value);
                        }

                        try
                        {
                            func.Invoke(new LuaValue[] { track, t });
                        }
                        catch (System.Exception ex)
                        {
                            GameManager.Rivals.AddEvent(new AIEvent { Time = currentTime, PlayerId = i, Type = AIEventType.Debug, Name = "Script " + state.PendingActionFunc + " failed (see console log): " + state.PendingActionName, ActiveLoop = state.IsActiveState });
                            Debug.LogError(ex);
                        }
                    }
                    else
                    {
                        GameManager.Rivals.AddEvent(new AIEvent { Time = currentTime, PlayerId = i, Type = AIEventType.Debug, Name = "Function not found: " + state.PendingActionFunc, ActiveLoop = state.IsActiveState });
                    }

                    // The pending action is cleared whether it succeeded, threw or was not found,
                    // so each one runs at most once.
                    state.PendingActionFunc = null;

                    // The loop time is recorded against the state being left, and then the state
                    // flips.
                    if (!state.IsActiveState)
                    {
                        state.PreviousPassiveLoopTime = currentTime;
                        state.NumPassiveStatesDone += 1;
                    }
                    else
                    {
                        state.PreviousActiveLoopTime = currentTime;
                    }
                    state.IsActiveState = !state.IsActiveState;
                }

                var player = GameState.GetPlayerInfo(i);
                // The update function's name comes from the player info and is looked up as a Lua
                // global on every update.
                var func2 = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(player.UpdateFunc.ToString()) as LuaFunction;
                if (func2 != null)
                {
                    try
                    {
                        func2.Invoke(new LuaValue[] { track });

                        // The loop is recorded against the current state, which may already have
                        // been flipped by a pending action above.
                        if (!state.IsActiveState)
                        {
                            state.PreviousPassiveLoopTime = currentTime;
                            state.NumPassiveStatesDone += 1;
                        }
                        else
                        {
                            state.PreviousActiveLoopTime = currentTime;
                        }

                        // If the script queued a new pending action, the flip waits, because
                        // running that action flips the state itself.
                        if (state.PendingActionFunc == null)
                            state.IsActiveState = !state.IsActiveState;
                    }
                    catch (System.Exception ex)
                    {
                        GameManager.Rivals.AddEvent(new AIEvent { Time = currentTime, PlayerId = i, Type = AIEventType.Debug, Name = "Rival update failed (see console log)", ActiveLoop = state.IsActiveState });
                        Debug.LogError("Error in rival update function, idling: " + ex);
                        // A failing rival idles for 12 × 60 × 60 = 43,200 time units before it is
                        // tried again.
                        state.NextUpdateTime = currentTime + 12f * 60 * 60;
                        state.IsActiveState = !state.IsActiveState;
                    }
                }
            }
        }
    }

    public void WriteSaveData(SaveData data)
    {
        var states = new List<RivalState>();
        foreach (var state in RivalStates)
        {
            // Cloning keeps later changes to the live states from reaching the saved data.
            states.Add(state.Clone() as RivalState);
        }

        data.Rivals = new()
        {
            AIStates = states
        };
    }

    public void ReadSaveData(SaveData data)
    {
        // The loaded states are used as they are, not copied. With no rival data the list is
        // empty, and GetState throws for any id until rivals are added.
        _states = new();
        if (data.Rivals != null && data.Rivals.AIStates != null)
            _states.AddRange(data.Rivals.AIStates);
    }
}
