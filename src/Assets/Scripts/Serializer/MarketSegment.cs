/*
 * Identifies a market segment by potion category plus an optional base recipe id, and answers
 * questions about the potions in it. Equality and hashing use both fields, so two segments built
 * from the same category alone match each other. The potion lookups read entity queries held by
 * the UpdatePotionSuperiority system in the default world. They copy each query into temporary
 * arrays and filter them by this segment's category.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;

[Serializable]
public struct MarketSegment : IEquatable<MarketSegment>
{
    public PotionCategory Category;
    public Guid PotionRecipe;

    public MarketSegment(PotionCategory c)
    {
        Category = c;
        // Guid.Empty keys the segment by category alone, which is how UpdateMarketSegmentLeaders
        // builds and matches its segments.
        PotionRecipe = Guid.Empty;
    }

    public bool Equals(MarketSegment other)
    {
        return Category == other.Category && PotionRecipe == other.PotionRecipe;
    }

    public override int GetHashCode()
    {
        // Multiplication binds before XOR, so this is (category hash * 397) XOR recipe hash.
        return Category.GetHashCode() * 397 ^ PotionRecipe.GetHashCode();
    }

    public string GetLocalizedNameKey()
    {
        // Currently just using potion category name
        return $"PotionCategory/{Category}";
    }
    
    public string GetLocalizedName()
    {
        return Localize.GetText(GetLocalizedNameKey());
    }

    public override string ToString()
    {
        return $"(MarketSegment: {Category})";
    }

    /// <summary>
    /// Appends to result without clearing it, so the caller clears it first. Only entities from the
    /// superior-potion query in this category are added. Passing Entity.Null as player skips the
    /// owner check and returns every owner's potions. The three arrays come from one query, so
    /// index i refers to the same entity in each.
    /// </summary>
    public void GetSuperiorPotions(NativeList<Entity> result, Entity player)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var superiorPotionsQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdatePotionSuperiority>().superiorPotionsQuery;

        var queriedEntities = superiorPotionsQuery.ToEntityArray(Allocator.Temp);
        var queriedPotions = superiorPotionsQuery.ToComponentDataArray<Potion>(Allocator.Temp);
        var queriedOwnerInfos = superiorPotionsQuery.ToComponentDataArray<Owner>(Allocator.Temp);
        
        
        for (int i = 0; i < queriedPotions.Length; ++i)
        {
            
            if (queriedPotions[i].Category == Category)
            {
                if (player == Entity.Null || queriedOwnerInfos[i].Player == player)
                {
                    result.Add(queriedEntities[i]);
                }
            }
        }

        queriedOwnerInfos.Dispose();
        queriedPotions.Dispose();
        queriedEntities.Dispose();
    }

    /// <summary>
    /// Returns the first match in query order, together with its potion and its owner's player
    /// index. Guid.Empty matches any base recipe. When nothing matches it returns Entity.Null, a
    /// default Potion and -1.
    /// </summary>
    public Entity GetFirstSuperiorPotion(Guid baseRecipeId, out Potion potion, out int playerIndex)
    {
        potion = new Potion();
        playerIndex = -1;
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var superiorPotionsQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdatePotionSuperiority>().superiorPotionsQuery;

        var queriedEntities = superiorPotionsQuery.ToEntityArray(Allocator.Temp);
        var queriedPotions = superiorPotionsQuery.ToComponentDataArray<Potion>(Allocator.Temp);
        var queriedOwnerInfos = superiorPotionsQuery.ToComponentDataArray<Owner>(Allocator.Temp);
        
        for (int i = 0; i < queriedEntities.Length; ++i)
        {
            if (queriedPotions[i].Category == Category)
            {
                if(baseRecipeId == Guid.Empty || queriedPotions[i].BaseRecipeId == baseRecipeId)
                {
                    potion = queriedPotions[i];
                    playerIndex = queriedOwnerInfos[i].PlayerIndex;
                    return queriedEntities[i];
                }
            }
        }

        return Entity.Null;
    }

    /// <summary>
    /// Reads every potion, not only superior ones, and filters by base recipe alone, ignoring
    /// category. Each potion is scored by total appeal with no player given, and the list is sorted
    /// highest first. For example, scores 2, 7 and 4 come back as 7, 4, 2.
    /// </summary>
    public List<(Entity entity, float score)> GetSortedPotionsForRecipe(Guid baseRecipeId)
    {
        var result = new List<(Entity entity, float score)>();
        var potionQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdatePotionSuperiority>().potionQuery;

        var queriedEntities = potionQuery.ToEntityArray(Allocator.Temp);
        var queriedPotions = potionQuery.ToComponentDataArray<Potion>(Allocator.Temp);
        for(int i = 0; i < queriedPotions.Length;++i)
        {
            if(queriedPotions[i].BaseRecipeId == baseRecipeId)
            {
                result.Add((queriedEntities[i], Potion.CalculateTotalAppeal(queriedEntities[i], Entity.Null)));
            }
        }
        result.Sort((a, b) => b.score.CompareTo(a.score));
        return result;
    }
}
