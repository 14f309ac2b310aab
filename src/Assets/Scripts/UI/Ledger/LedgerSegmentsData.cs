/*
 * Holds the data for one potion category's ledger row: every potion in it, the houses that own
 * superior potions in it, and a fallback entry for the player. GetSortedSuperiorList keeps only
 * the superior owners that appear on the category's market leaderboard and orders them with
 * SuperiorCompare. SuperiorCompare ranks owners by superior potion count first, then by the appeal
 * of their potions in the category. The constructor leaves superior null, so it must be assigned
 * before sorting.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public class LedgerSegmentsData
{
    #region fields
    public PotionCategory category;
    public Sprite icon;
    /// <summary>
    /// Badge sprite picked by the player's department size for this category.
    /// </summary>
    public Sprite prestige;
    /// <summary>
    /// Potions of this category from every owner, not only superior ones.
    /// </summary>
    public List<LedgerProductsData> potions;
    /// <summary>
    /// One entry per owning house, each listing the ids of its superior potions in this category.
    /// </summary>
    public List<SegmentSuperior> superior;
    /// <summary>
    /// Filled only when the player (index 0) owns no superior potion here; it then holds the
    /// player's best potion per recipe.
    /// </summary>
    public SegmentSuperior player;
    #endregion

    public LedgerSegmentsData(PotionCategory category_)
    {
        category = category_;
        potions = new List<LedgerProductsData>();
    }

    /// <summary>
    /// Walks the singleton MarketSegmentLeader buffer and, for each entry of this category, adds
    /// the superior entries whose player is on its leaderboard, in leaderboard order, before
    /// sorting. Owners missing from the leaderboard are left out, and an owner is added once for
    /// each leaderboard row naming it.
    /// </summary>
    public void GetSortedSuperiorList(List<SegmentSuperior> result)
    {
        // The caller owns the list, so it is emptied first and reused instead of being allocated
        // again.
        result.Clear();
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery leaderQuery = entityManager.CreateEntityQuery(typeof(MarketSegmentLeader));
        DynamicBuffer<MarketSegmentLeader> leaderEntries = entityManager.GetBuffer<MarketSegmentLeader>(leaderQuery.GetSingletonEntity());
        foreach(MarketSegmentLeader entry in leaderEntries)
        {
            if(category != entry.Segment.Category)
                continue;

            for(int i = 0; i < entry.Leaderboard.Length; i++)
            {
                for(int j = 0; j < superior.Count; j++)
                {
                    if(entry.Leaderboard[i].PlayerIndex == superior[j].playerIndex)
                        result.Add(superior[j]);
                }
            }
        }
        // The query is created on every call, so it is disposed here.
        leaderQuery.Dispose();
        result.Sort(SuperiorCompare);
    }

    /// <summary>
    /// Returns a negative value when a should come first. For example, if both have 2 superior ids
    /// and a's potion appeals are 70 and 50 while b's are 70 and 60, the second pair differs,
    /// 60.CompareTo(50) returns 1, and b goes first.
    /// </summary>
    public int SuperiorCompare(SegmentSuperior a, SegmentSuperior b)
    {
        if(a.potionIds.Count == b.potionIds.Count)
        {
            List<LedgerProductsData> aPotions = new List<LedgerProductsData>();
            List<LedgerProductsData> bPotions = new List<LedgerProductsData>();
            // Collects each house's potions in this category; the superior counts are equal here,
            // so these potions decide the order.
            for(int i = 0; i < potions.Count; i++)
            {
                if(potions[i].ownerIndex == a.playerIndex)
                {
                    aPotions.Add(potions[i]);
                }
                if(potions[i].ownerIndex == b.playerIndex)
                {
                    bPotions.Add(potions[i]);
                }
            }
            if(aPotions.Count > 0 && bPotions.Count > 0)
            {
                // With equal potion counts, appeal values are sorted from high to low and compared
                // pair by pair, so the higher appeal at the first difference wins.
                if(aPotions.Count == bPotions.Count)
                {
                    EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                    List<float> aAverage = new List<float>();
                    List<float> bAverage = new List<float>();
                    for(int i = 0; i < aPotions.Count; i++)
                    {
                        float value = Potion.CalculateTotalAppeal(Inventory.Database.GetUnit(aPotions[i].id).entity, Entity.Null);
                        aAverage.Add(value);
                    }
                    for(int i = 0; i < bPotions.Count; i++)
                    {
                        float value = Potion.CalculateTotalAppeal(Inventory.Database.GetUnit(bPotions[i].id).entity, Entity.Null);
                        bAverage.Add(value);
                    }
                    if(aAverage.Count == 0)
                        return -1;
                    if(bAverage.Count == 0)
                        return 1;

                    aAverage.Sort();
                    aAverage.Reverse();
                    bAverage.Sort();
                    bAverage.Reverse();
                    int max = aAverage.Count >= bAverage.Count ? aAverage.Count : bAverage.Count;
                    float aScore = 0;
                    float bScore = 0;
                    for(int i = 0; i < max; i++)
                    {
                        // If one list is shorter, its last and lowest value is reused for the
                        // remaining positions.
                        aScore = aAverage.Count > i ? aAverage[i] : aAverage[aAverage.Count - 1];
                        bScore = bAverage.Count > i ? bAverage[i] : bAverage[bAverage.Count - 1];
                        if(aScore != bScore)
                        {
                            return bScore.CompareTo(aScore);
                        }
                    }
                }
                // When all appeals match, or when the counts differ, the house with more potions
                // in the category goes first.
                return bPotions.Count.CompareTo(aPotions.Count);
            }
            if(aPotions.Count == bPotions.Count)
                return 0;
            // A house with no potions in the category sorts before one that has some.
            if(aPotions.Count == 0)
                return -1;
            if(bPotions.Count == 0)
                return 1;
        }
        // Main key: more superior potions comes first.
        return b.potionIds.Count.CompareTo(a.potionIds.Count);
    }
}
