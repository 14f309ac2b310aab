/*
 * Assigns and maintains a demand tier for every recipe in the tracked potion categories, kept as
 * ProductDemand entries in a buffer on the ProductModifiers singleton entity. Initialize deals
 * tiers over a shuffled recipe list. InitializeOldSave rebuilds the tiers for saves, adding the
 * buffer if the entity lacks it. UpdateDemandTiers re-ranks the recipes around a boosted recipe.
 * Recipes targeted by a hot or trivial trend modifier keep that trend tag in place of a tier, and
 * UpdatePotionTags copies each recipe's tag onto the attribute buffers of the player's potions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

public class PotionDemand
{
    /// <summary>
    /// Recipes are walked in ascending DemandModifier order, so the lowest values get the highest
    /// tiers. A recipe targeted by a hot or trivial modifier takes that trend tag instead and does
    /// not use up a tier slot.
    /// </summary>
    public static void InitializeOldSave()
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity productMods = GameManager.Singletons.GetEntity<ProductModifiers>();
        var demandModifiers = entityManager.GetBuffer<ProductAttributeModifier>(productMods);

        DynamicBuffer<ProductDemand> productBuffer;
        if (entityManager.HasComponent<ProductDemand>(productMods))
        {
            productBuffer = entityManager.GetBuffer<ProductDemand>(productMods);
            // Clearing before refilling keeps each recipe to a single entry when the buffer
            // already holds entries.
            productBuffer.Clear();
        }
        else
        {
            productBuffer = entityManager.AddBuffer<ProductDemand>(productMods);
        }

        PotionCategory[] trackedCategories = GameConfiguration.TrackedPotionCategories;
        for (int c = 0; c < trackedCategories.Length; ++c)
        {
            PotionCategory category = trackedCategories[c];
            
            List<Database.PotionRecipe> recipesInCategory = Database.GetItems<Database.PotionRecipe>().Where(r => r.Category == category).OrderBy(r => r.DemandModifier).ToList();
            PotionTag demand = PotionTag.Demand_High;
            int demandCounter = 0;
            foreach (var recipe in recipesInCategory)
            {
                var recipeModifierTag = FindRecipeModifier(demandModifiers, recipe.Id);
                if (recipeModifierTag != PotionTag.None)
                {
                    productBuffer.Add(new ProductDemand { BaseRecipeId = recipe.Id, DemandTag = recipeModifierTag });
                    continue;
                }
                
                // Change up the demand tags to effectively lower the number of potions with high or in demand from old saves
                if (demandCounter >= 2)
                {
                    // Tiers are dealt two at a time. With five untagged recipes the tags come out
                    // High, High, InDemand, InDemand, Low, and every recipe after the fourth stays
                    // Low because the ternary maps both InDemand and Low to Low.
                    demand = demand == PotionTag.Demand_High ? PotionTag.Demand_InDemand : PotionTag.Demand_Low;
                    demandCounter = 0;
                }
                
                productBuffer.Add(new ProductDemand { BaseRecipeId = recipe.Id, DemandTag = demand });
                ++demandCounter;
            }
        }
    }
    /// <summary>
    /// Deals fresh tiers and ignores any trend modifiers. Unlike InitializeOldSave, GetBuffer here
    /// requires the ProductDemand buffer to exist on the singleton already.
    /// </summary>
    public static void Initialize()
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity productMods = GameManager.Singletons.GetEntity<ProductModifiers>();

        var productBuffer = entityManager.GetBuffer<ProductDemand>(productMods);
        productBuffer.Clear();

        PotionCategory[] trackedCategories = GameConfiguration.TrackedPotionCategories;
        for (int c = 0; c < trackedCategories.Length; ++c)
        {
            PotionCategory category = trackedCategories[c];

            List<Database.PotionRecipe> recipesInCategory = Database.GetItems<Database.PotionRecipe>().Where(r => r.Category == category)
                                                                    .ToList();
            // Shuffling makes it random which recipes in a category land in High, InDemand or Low,
            // using the same two-per-tier pattern.
            recipesInCategory.Shuffle();
            PotionTag demand = PotionTag.Demand_High;
            int demandCounter = 0;
            foreach (var recipe in recipesInCategory)
            {
                // Change up the demand tags to effectively lower the number of potions with high or in demand
                if (demandCounter >= 2)
                {
                    demand = demand == PotionTag.Demand_High ? PotionTag.Demand_InDemand : PotionTag.Demand_Low;
                    demandCounter = 0;
                }
                
                productBuffer.Add(new ProductDemand { BaseRecipeId = recipe.Id, DemandTag = demand });
                ++demandCounter;
            }
        }
    }

    /// <summary>
    /// Scans linearly and returns the tag of the first entry for the recipe. It returns None for a
    /// recipe with no entry, such as one outside the tracked categories, or when the buffer is
    /// empty.
    /// </summary>
    public static PotionTag GetRecipeDemand(Guid recipeId)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity productMods = GameManager.Singletons.GetEntity<ProductModifiers>();

        var productBuffer = entityManager.GetBuffer<ProductDemand>(productMods);
        foreach (var demand in productBuffer)
        {
            if (demand.BaseRecipeId == recipeId)
            {
                return demand.DemandTag;
            }
        }

        return PotionTag.None;
    }

    /// <summary>
    /// Returns the tag of the first modifier for this recipe whose tag is Trend_Hot or
    /// Trend_Trivial. Modifiers for the recipe with any other tag, such as Trend_Trendy, are
    /// skipped, and None means no such modifier exists.
    /// </summary>
    private static PotionTag FindRecipeModifier(DynamicBuffer<ProductAttributeModifier> modifiers, Guid recipeId)
    {
        foreach (var modifier in modifiers)
        {
            if (modifier.BaseRecipeId == recipeId)
            {
                if (modifier.Attribute.Tag == PotionTag.Trend_Hot || modifier.Attribute.Tag == PotionTag.Trend_Trivial)
                {
                    return modifier.Attribute.Tag;
                }
            }
        }
        return PotionTag.None;
    }

    /// <summary>
    /// Copies the current tags into a hash map and reapplies trend modifiers. It then sorts each
    /// category by present demand rank, with the boosted recipe nudged up, deals the tiers again in
    /// that order and pushes the result to the player's potions.
    /// </summary>
    public static void UpdateDemandTiers(Guid boostedRecipeId)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity productMods = GameManager.Singletons.GetEntity<ProductModifiers>();

        var productBuffer = entityManager.GetBuffer<ProductDemand>(productMods);
        // An empty buffer is treated as an old save, so nothing is recomputed and the potion tags
        // are left untouched.
        if (productBuffer.Length == 0)
        {
            // Old save
            return;
        }

        // The map is read by key for every recipe of each tracked category below, so each such
        // recipe must already have an entry in the buffer.
        NativeHashMap<Guid, PotionTag> demand = new NativeHashMap<Guid, PotionTag>(productBuffer.Length, Allocator.TempJob);

        foreach (var prod in productBuffer)
        {
            demand.Add(prod.BaseRecipeId, prod.DemandTag);
        }

        var demandModifiers = entityManager.GetBuffer<ProductAttributeModifier>(productMods);

        PotionCategory[] trackedCategories = GameConfiguration.TrackedPotionCategories;
        for (int c = 0; c < trackedCategories.Length; ++c)
        {
            PotionCategory category = trackedCategories[c];

            List<Guid> recipeIdsInCategory = Database.GetItems<Database.PotionRecipe>().Where(r => r.Category == category)
                                                     .Select(r => r.Id).ToList();

            foreach (var recipeId in recipeIdsInCategory)
            {
                var recipeModifierTag = FindRecipeModifier(demandModifiers, recipeId);
                if (recipeModifierTag != PotionTag.None)
                {
                    demand[recipeId] = recipeModifierTag;
                }
                else
                {
                    // A recipe whose trend modifier has gone is reset to None, so the sort and the
                    // tier pass below treat it as an ordinary recipe again.
                    PotionTag tag = demand[recipeId];
                    if (tag == PotionTag.Trend_Hot || tag == PotionTag.Trend_Trivial)
                    {
                        demand[recipeId] = PotionTag.None; // Has to be changed before sorting or the demand needs need to be separated from their values in separate enumerator containers
                    }
                }
            }

            // Sorts with the highest demand rank first, and the boosted recipe's rank counts one
            // higher, so it moves ahead of recipes that share its rank. List.Sort is not stable,
            // so recipes of equal rank may come out in any order.
            recipeIdsInCategory.Sort(new RecipeComparer { demand = demand, boostedRecipe = boostedRecipeId });
            PotionTag demandTag = PotionTag.Demand_High;
            int demandCounter = 0;
            foreach (var recipeId in recipeIdsInCategory)
            {
                // Trend-tagged recipes keep their tag and do not advance the counter, so the other
                // recipes still get two High and two InDemand slots.
                if (demand[recipeId] != PotionTag.Trend_Hot && demand[recipeId] != PotionTag.Trend_Trivial)
                {
                    // Change up the demand tags to effectively lower the number of potions with high or in demand
                    if (demandCounter >= 2)
                    {
                        demandTag = demandTag == PotionTag.Demand_High ? PotionTag.Demand_InDemand : PotionTag.Demand_Low;
                        demandCounter = 0;
                    }

                    demand[recipeId] = demandTag;
                    ++demandCounter;
                }
            }
        }

        // The buffer is rewritten from the map, so its order follows the hash map's enumeration
        // rather than the category order.
        productBuffer.Clear();
        foreach (var dem in demand)
        {
            productBuffer.Add(new ProductDemand { BaseRecipeId = dem.Key, DemandTag = dem.Value });
        }

        demand.Dispose();
        UpdatePotionTags();
    }

    /// <summary>
    /// Writes each player potion's recipe demand tag into its PotionAttribute buffer. It replaces
    /// the first existing demand or Trend_Hyped attribute, or adds a new one of weight 1 if there
    /// is none. A potion whose modifiers include Trend_Hot or Trend_Trivial is left unchanged, and
    /// one with Trend_Hyped gets Trend_Hyped instead of its tier.
    /// </summary>
    public static void UpdatePotionTags()
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity productMods = GameManager.Singletons.GetEntity<ProductModifiers>();
        var productBuffer = entityManager.GetBuffer<ProductDemand>(productMods);

        NativeHashMap<Guid, PotionTag> demand = new NativeHashMap<Guid, PotionTag>(productBuffer.Length, Allocator.TempJob);
        foreach (var prod in productBuffer)
        {
            demand.Add(prod.BaseRecipeId, prod.DemandTag);
        }
        var potionQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdatePotionSuperiority>().playerPotionQuery;
        // The entity array and the Potion data array come from the same query, so index i refers
        // to the same potion in both.
        NativeArray<Entity> potionArray = potionQuery.ToEntityArray(Allocator.TempJob);
        NativeArray<Potion> potionDataArray = potionQuery.ToComponentDataArray<Potion>(Allocator.TempJob);
        for (int i = 0; i < potionDataArray.Length; ++i)
        {
            Bottle bottle = entityManager.GetComponentData<Bottle>(potionArray[i]);
            var modifierAttributes = ProductModifiers.GetPotionModifiers(
                potionDataArray[i],
                bottle,
                null);
            bool removeDemand = false;
            bool removeHyped = false;
            // A hot or trivial tag wins over Trend_Hyped wherever it appears in the list, because
            // either way removeDemand ends true and the potion is skipped.
            foreach (var modifierAttribute in modifierAttributes)
            {
                if (modifierAttribute.Tag == PotionTag.Trend_Hot || modifierAttribute.Tag == PotionTag.Trend_Trivial)
                {
                    removeDemand = true;
                    break;
                }
                if (modifierAttribute.Tag == PotionTag.Trend_Hyped)
                {
                    removeHyped = true;
                }
            }
            if (!removeDemand)
            {
                DynamicBuffer<PotionAttribute> potionAttributes = entityManager.GetBuffer<PotionAttribute>(potionArray[i]);
                bool found = false;
                for (int j = 0; j < potionAttributes.Length; ++j)
                {
                    PotionAttribute attr = potionAttributes[j];
                    if (attr.Tag == PotionTag.Demand_High || attr.Tag == PotionTag.Demand_InDemand || attr.Tag == PotionTag.Demand_Low || attr.Tag == PotionTag.Trend_Hyped)
                    {
                        attr.Tag = removeHyped ? PotionTag.Trend_Hyped : demand[potionDataArray[i].BaseRecipeId];
                        potionAttributes[j] = attr;
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    potionAttributes.Add(new PotionAttribute { Tag = removeHyped ? PotionTag.Trend_Hyped : demand[potionDataArray[i].BaseRecipeId], Weight = 1 });
                }
            }
        }
        potionDataArray.Dispose();
        potionArray.Dispose();
        demand.Dispose();
    }

    /// <summary>
    /// Orders recipe ids by the demand rank of their current tag, highest first, and adds one to
    /// the boosted recipe's rank. It reads the map it was given, so that map must stay allocated
    /// while sorting.
    /// </summary>
    struct RecipeComparer : IComparer<Guid>
    {
        public NativeHashMap<Guid, PotionTag> demand;
        public Guid boostedRecipe;
        
        public int Compare(Guid a, Guid b)
        {
            int aRank = demand[a].GetDemandRank();
            int bRank = demand[b].GetDemandRank();
            if (a == boostedRecipe)
            {
                ++aRank;
            }
            if (b == boostedRecipe)
            {
                ++bRank;
            }
            return bRank.CompareTo(aRank);
        }
    }

    struct DemandCategory
    {
        public PotionTag tag;
        public int count;
    }
}
