/*
 * Decides, for each tracked potion category, which player leads the market. It records a
 * per-player ranking in the singleton MarketSegmentLeader buffer that UpdateLeaderboard later
 * scores. It runs at most once every 31 updates and not while loading. Each run first gathers
 * every player's best-appeal potion per category and base recipe. It then counts superior potions
 * per player per segment and ranks players with a comparer that breaks ties by those potions'
 * appeal. Notifications for the local player (index 0) are queued and played back after the loop,
 * and that player's superior potion count feeds a goal.
 */
using System;
using System.Linq;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using System.Collections.Generic;
using Unity.Mathematics;

[UpdateInGroup(typeof(PostSimulationGroup))]
[UpdateAfter(typeof(UpdatePotionSuperiority))]
public partial class UpdateMarketSegmentLeaders : SystemBase
{
    /// <summary>
    /// Update countdown shared by OnUpdate and OnAfterLoad; a save load sets it to 30 so the next
    /// non-loading update runs.
    /// </summary>
    private int _frameCount;

    /// <summary>
    /// Returns the live buffer on the singleton; an element changed after reading must be written
    /// back through it.
    /// </summary>
    public DynamicBuffer<MarketSegmentLeader> GetLeaderBuffer()
    {
        return GetBuffer<MarketSegmentLeader>(
            GetSingletonEntity<MarketSegmentLeader>()
        );
    }

    protected override void OnCreate()
    {
        RequireSingletonForUpdate<GameInitialized>();

        GameManager.Instance.OnInitialized += AddLoadHook;
    }

    private void AddLoadHook()
    {
        GameManager.Instance.OnInitialized -= AddLoadHook;
        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
    }

    private void OnAfterLoad(EntityManager manager)
    {
        // Skip updates for the first ~0.5 seconds when loading a save
        _frameCount = 30;
    }

    protected override void OnUpdate()
    {
        if (_frameCount++ < 30 || GameManager.SaveManager.IsLoading) return;
        _frameCount = 0;
        var segmentLeaders = GetBuffer<MarketSegmentLeader>(
            GetSingletonEntity<MarketSegmentLeader>()
        );
        
        var ecb = new EntityCommandBuffer(Allocator.Temp);

        // Player 0 is treated as the local player for notifications, shop stock checks and goal
        // progress.
        var localPlayer = GameState.GetPlayerEntity(0);
        var numPlayers = GameState.GetNumPlayers();
        var segmentData = new NativeList<MarketSegmentLeader.LeaderboardData>(numPlayers, Allocator.Temp);

        var potions = new NativeList<Entity>(256, Allocator.Temp);

        PotionCategory[] trackedCategories = GameConfiguration.TrackedPotionCategories;

        // Summed over all tracked categories.
        int numPotionsForLocalPlayer = 0;

        // Must run before the loop, because PlayerComparer reads the _potionData filled here.
        GetPotions();

        foreach (var category in trackedCategories)
        {
            var segment = new MarketSegment(category);
            // Creates the segment entry on first use, so every tracked category has one after a
            // run.
            var index = FindSegmentIndex(segment, segmentLeaders);

            // Buffer elements are structs read by value; this copy is written back at the end of
            // the iteration.
            var leader = segmentLeaders[index];

            segmentData.Clear();
            for (int i = 0; i < numPlayers; ++i)
                segmentData.Add(new MarketSegmentLeader.LeaderboardData { PlayerIndex = i });

            potions.Clear();
            segment.GetSuperiorPotions(potions, Entity.Null);

            foreach (var p in potions)
            {
                var potion = GetComponent<Potion>(p);
                var owner = GetComponent<Owner>(p);

                // Owner.PlayerIndex indexes segmentData directly, so it must be below numPlayers.
                var data = segmentData[owner.PlayerIndex];
                data.NumSuperiorPotions++;
                segmentData[owner.PlayerIndex] = data;

                if(owner.PlayerIndex == 0)
                    numPotionsForLocalPlayer++;
            }

            // The comparer shares _potionData and two scratch lists that are reused on every
            // comparison.
            segmentData.Sort(new PlayerComparer{potionData = _potionData, category = category, potionsA = new List<Potion>(), potionsB = new List<Potion>() });

            Entity newLeaderEntity = Entity.Null;
            int newLeaderIndex = -1;

            // A player leads only with at least one superior potion. Otherwise the segment stays
            // leaderless, with index -1 and Entity.Null.
            if (segmentData.Length > 0 && segmentData[0].NumSuperiorPotions > 0)
            {
                newLeaderEntity = GameState.GetPlayerEntity(segmentData[0].PlayerIndex);
                newLeaderIndex = segmentData[0].PlayerIndex;
            }
            // Only the local player is notified, either when gaining the lead or when losing it to
            // another player or to no leader. Losing it also activates a tutorial module.
            if( leader.Player != newLeaderEntity )
            {
                if( newLeaderEntity == localPlayer )
                {
                    GameEvent.Create(ecb, new NotificationEvent
                    {
                        TextKey = "Rivals/NewMarketLeader",
                        LocalizedKey0 = segment.GetLocalizedNameKey()
                    });
                }
                else if (leader.Player == localPlayer)
                {
                    GameEvent.Create(ecb, new NotificationEvent
                    {
                        TextKey = "Rivals/LostMarketLeader",
                        LocalizedKey0 = segment.GetLocalizedNameKey()
                    });
                    GameManager.Tutorial.ActivateModule("TM_14A");

                }
            }

            leader.PlayerIndex = newLeaderIndex;
            leader.Player = newLeaderEntity;
            // The new leader's count, or 0 when nobody leads.
            leader.NumSuperiorPotions = newLeaderIndex == -1 ? 0 : segmentData[0].NumSuperiorPotions;
            // The full sorted ranking, including players with no superior potions, replaces the
            // stored one.
            leader.Leaderboard.Clear();
            foreach (var leaderboardData in segmentData)
                leader.Leaderboard.Add(leaderboardData);

            segmentLeaders[index] = leader;
        }

        potions.Dispose();
        // Events created through the command buffer during the loop are applied here in one pass.
        ecb.Playback(EntityManager);

        var superiorityGoal = Database.GetItem<Database.Goal>("Superiority");
        // Progress is written only while subgoal 0 of the Superiority goal is unlocked.
        if (GameManager.Goals.GetSubgoalStatus(superiorityGoal.Id, 0, out var progress) == Database.Goal.Status.Unlocked)
        {
            GameManager.Goals.SetSubgoalProgress(superiorityGoal.Id, 0, numPotionsForLocalPlayer);
        }
    }

    /// <summary>
    /// Searches linearly with MarketSegment.Equals, which compares category and recipe. If no entry
    /// matches, it appends a leaderless entry and returns that entry's index.
    /// </summary>
    public int FindSegmentIndex(MarketSegment segment, DynamicBuffer<MarketSegmentLeader> buffer)
    {
        for (int i = 0; i < buffer.Length; ++i)
        {
            var segmentLeader = buffer[i];
            if (segmentLeader.Segment.Equals(segment))
            {
                return i;
            }
        }

        var segmentLeader2 = new MarketSegmentLeader();
        segmentLeader2.Segment = segment;
        segmentLeader2.PlayerIndex = -1;
        segmentLeader2.Player = Entity.Null;
        buffer.Add(segmentLeader2);
        return buffer.Length - 1;
    }

    /// <summary>
    /// Creates and disposes a query on each call. It returns the PlayerInfo index of the last entry
    /// for the category that has a leader, or -1 if there is none.
    /// </summary>
    public static int GetMarketLeader(PotionCategory category)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = entityManager.CreateEntityQuery(typeof(MarketSegmentLeader));
        var leaderBuffer = entityManager.GetBuffer<MarketSegmentLeader>(query.GetSingletonEntity());

        int result = -1;
        foreach (var l in leaderBuffer)
        {
            if (l.Segment.Category == category && l.Player != Entity.Null)
                result = entityManager.GetComponentData<PlayerInfo>(l.Player).PlayerIndex;
        }

        query.Dispose();
        return result;
    }

    /// <summary>
    /// Per player, the highest-appeal potion for each category and base recipe pair, ordered by
    /// appeal, highest first, after GetPotions.
    /// </summary>
    private Dictionary<int, List<Potion>> _potionData = new Dictionary<int, List<Potion>>();
    /// <summary>
    /// Total appeal keyed by potion Id, filled alongside _potionData and used by SortAppeal and
    /// CheckCategory.
    /// </summary>
    private Dictionary<Guid, float> _potionAppeal = new Dictionary<Guid, float>();

    /// <summary>
    /// Rebuilds both dictionaries from potions that have an inventory SKU and are not marked
    /// removed. A player 0 potion counts only when some shop inventory holds at least one of that
    /// item. Potions of other owners are always taken.
    /// </summary>
    private void GetPotions()
    {
        _potionData.Clear();
        _potionAppeal.Clear();
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var query = entityManager.CreateEntityQuery(
            new EntityQueryDesc[]
            {
                new EntityQueryDesc{All = new[]{ComponentType.ReadOnly<Potion>(), ComponentType.ReadOnly<InventorySKU>()}, None = new[]{ComponentType.ReadOnly<Potion.Removed>()}}
            }
        );

        var queryResult = query.ToEntityArray(Allocator.Persistent);

        var npcDeliverySystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>();
        var shopEntities = npcDeliverySystem.shopInventoriesQuery.ToEntityArray(Allocator.Temp);

        foreach (var entity in queryResult)
        {
            var potion = entityManager.GetComponentData<Potion>(entity);
            var playerIndex = entityManager.GetComponentData<Owner>(entity).PlayerIndex;

            //verifies the player owns the potion
            var itemUnit = InventoryUnit.MakeItem(potion.Id, 1);
            if (playerIndex == 0)
            {
                foreach (var shop in shopEntities)
                {
                    var stock = Inventory.GetStock(entityManager.GetBuffer<InventoryUnit>(shop), itemUnit);
                    if (stock > 0)
                    {
                        AddPotion(playerIndex, potion, entity);
                        // One shop with stock is enough, and the break keeps the potion from being
                        // added once per shop.
                        break;
                    }
                }                
            }
            else 
            {
                AddPotion(playerIndex, potion, entity);
            }
        }

        shopEntities.Dispose();
        queryResult.Dispose();
        query.Dispose();

        foreach (var i in _potionData)
        {
            i.Value.Sort(SortAppeal);
        }
    }

    private int SortAppeal(Potion a, Potion b)
    {
        return _potionAppeal[b.Id].CompareTo(_potionAppeal[a.Id]);
    }

    private void AddPotion(int index, Potion potion, Entity potionEntity)
    {
        // Dictionary.Add throws when the same potion Id was added before, so each Id must come
        // from a single entity.
        _potionAppeal.Add(potion.Id, Potion.CalculateTotalAppeal(potionEntity, Entity.Null));
        if (_potionData.ContainsKey(index))
        {
            CheckCategory(_potionData[index], potion);
        }
        else
        {
            var newList = new List<Potion>();
            newList.Add(potion);
            _potionData.Add(index, newList);
        }
    }

    /// <summary>
    /// Keeps one potion per category and base recipe pair. A newcomer replaces the stored one only
    /// with strictly higher appeal, so on a tie the first one seen stays. A pair not yet stored is
    /// appended.
    /// </summary>
    private void CheckCategory(List<Potion> list, Potion newPotion)
    {
        for (int i = 0; i < list.Count; ++i)
        {
            if (list[i].Category == newPotion.Category && list[i].BaseRecipeId == newPotion.BaseRecipeId)//Category already exists
            {
                //existing potion data on that index has a lower appeal value than the new potion data
                if (_potionAppeal[list[i].Id] < _potionAppeal[newPotion.Id])
                {
                    list[i] = newPotion;
                }
                return;
            }
        }
        list.Add(newPotion);
    }

    /// <summary>
    /// Orders players for one segment, with more superior potions first. On a tie, a player with
    /// potion data beats one without. When both have data, more potions in this category wins. With
    /// equal counts, their appeals, sorted high to low, are compared position by position.
    /// </summary>
    private struct PlayerComparer : IComparer<MarketSegmentLeader.LeaderboardData>
    {
        public PotionCategory category;
        public List<Potion> potionsA;
        public List<Potion> potionsB;
        public Dictionary<int, List<Potion>> potionData;

        int IComparer<MarketSegmentLeader.LeaderboardData>.Compare(MarketSegmentLeader.LeaderboardData a, MarketSegmentLeader.LeaderboardData b)
        {
            if (a.NumSuperiorPotions == b.NumSuperiorPotions)
            {
                //potions in category
                if (potionData.ContainsKey(a.PlayerIndex) && potionData.ContainsKey(b.PlayerIndex))
                {
                    // potionsA and potionsB are reference fields, so every copy of this struct
                    // fills the same two lists.
                    GetPotionsInCategory(a.PlayerIndex, potionsA);
                    GetPotionsInCategory(b.PlayerIndex, potionsB);
                    if (potionsA.Count == potionsB.Count)
                    {
                        //comparing total appeal of each potion in the segment
                        var tAppealA = new List<float>();
                        var tAppealB = new List<float>();
                        for (int i = 0; i < potionsA.Count; ++i)
                        {
                            // Appeal is recomputed from the inventory database entity for the
                            // potion's id rather than read from _potionAppeal.
                            float appealScore = Potion.CalculateTotalAppeal(Inventory.Database.GetUnit(potionsA[i].id).entity, Entity.Null);
                            tAppealA.Add(appealScore);
                        }
                        for (int i = 0; i < potionsB.Count; ++i)
                        {
                            float appealScore = Potion.CalculateTotalAppeal(Inventory.Database.GetUnit(potionsB[i].id).entity, Entity.Null);
                            tAppealB.Add(appealScore);
                        }
                        
                        // Reached only with equal counts, so an empty A means both are empty, and
                        // A is then placed first.
                        if (tAppealA.Count == 0)
                            return -1;
                        else if (tAppealB.Count == 0)
                            return 1;

                        tAppealA.Sort();
                        tAppealA.Reverse();
                        tAppealB.Sort();
                        tAppealB.Reverse();
                        float highest = tAppealA.Count >= tAppealB.Count ? tAppealA.Count : tAppealB.Count;
                        var aValue = 0f;
                        var bValue = 0f;
                        // Example: A with appeals 5 and 3 against B with 5 and 4 ties at position
                        // 0. Then 4.CompareTo(3) returns 1, so B sorts ahead.
                        for (int i = 0; i < highest; ++i)
                        {
                            aValue = tAppealA.Count > i ? tAppealA[i] : tAppealA[tAppealA.Count - 1];
                            bValue = tAppealB.Count > i ? tAppealB[i] : tAppealB[tAppealB.Count - 1];
                            if (aValue != bValue)
                            {
                                return bValue.CompareTo(aValue);
                            }                            
                        }
                    }
                    // The player with more potions in the category sorts first; equal counts with
                    // identical appeals return 0.
                    return potionsB.Count.CompareTo(potionsA.Count);
                }
                else
                {
                    if (potionData.ContainsKey(a.PlayerIndex))
                        return -1;
                    else if (potionData.ContainsKey(b.PlayerIndex))
                        return 1;
                }
            }

            // Sorts descending by superior potions. This is also reached when neither player has
            // potion data, giving 0 on a tie.
            return b.NumSuperiorPotions.CompareTo(a.NumSuperiorPotions);
        }

        /// <summary>
        /// Fills result with the player's stored potions of this comparer's category, leaving it
        /// empty when the player has none.
        /// </summary>
        private void GetPotionsInCategory(int playerIndex, List<Potion> result)
        {            
            result.Clear();
            if (!potionData.ContainsKey(playerIndex))
                return;

            foreach (var a in potionData[playerIndex])
            {
                if (a.Category == category)
                {
                    result.Add(a);
                }
            }            
        }
    }

    private struct SuperiorPotions
    {
        public int PlayerIndex;
        public int NumPotions;
    }
}
