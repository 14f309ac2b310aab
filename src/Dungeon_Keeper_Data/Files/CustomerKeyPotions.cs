/*
 * Chooses recipe ids for customers to ask for, and keeps a per-game list of when each recipe
 * becomes available for that. UpdatePotionUnlocks fills the CustomerKeyPotionUnlock buffer on the
 * game state entity through EnsureUnlock, using the player's potions and the effects of stocked
 * and seed-grown ingredients. PickKeyPotion reads only the entries whose unlock time has passed.
 * PickHotPotion does not use the buffer and draws from hot-trend product modifiers instead. Both
 * pickers return Guid.Empty when nothing qualifies.
 */
using System;
using static Database;
using Unity.Entities;
using UnityEngine;
using Unity.Collections;
using System.Collections.Generic;
using System.Linq;

public class CustomerKeyPotions
{
	public static Guid PickHotPotion()
	{
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		Entity singletonEntity = GameManager.Singletons.GetEntity<ProductModifiers>();
		DynamicBuffer<ProductAttributeModifier> buffer = entityManager.GetBuffer<ProductAttributeModifier>(singletonEntity);

		using (var hotIDs = new NativeList<Guid>(32, Allocator.Temp))
		{
			foreach (ProductAttributeModifier modifier in buffer)
			{
				// Only modifiers tagged Trend_Hot that carry an event name count; a recipe matched
				// by several modifiers is added several times, which raises its odds.
				if (modifier.Attribute.Tag != PotionTag.Trend_Hot || modifier.EventName.IsEmpty)
					continue;
				hotIDs.Add(modifier.BaseRecipeId);
			}

			// Random.Range with ints excludes the upper bound, so the index stays inside the list.
			return hotIDs.IsEmpty ? Guid.Empty : hotIDs[UnityEngine.Random.Range(0, hotIDs.Length)];
		}
	}

	public static Guid PickKeyPotion(PotionCategory category)
	{
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var categoryPotions = Database.GetItems<PotionRecipe>().Where(r => r.Category == category);
		DynamicBuffer<CustomerKeyPotionUnlock> buffer = entityManager.GetBuffer<CustomerKeyPotionUnlock>(GameManager.Instance.GetGameStateEntity());
		float time = GameManager.Singletons.Get<GameTime>().Time;

		// Groups eligible recipe ids by demand value; the TempJob memory is disposed on both
		// return paths below.
		var c = new NativeMultiHashMap<int, Guid>(buffer.Length, Allocator.TempJob);

		foreach (CustomerKeyPotionUnlock ckpu in buffer)
		{
			// An entry is eligible only once game time has passed its unlock time and its recipe
			// is in the requested category.
			if (time > ckpu.UnlockTime && Database.GetItem<PotionRecipe>(ckpu.BaseRecipeId).Category == category)
			{ 
				c.Add((int)PotionDemand.GetRecipeDemand(ckpu.BaseRecipeId), ckpu.BaseRecipeId);
			}
		}

		if (c.IsEmpty)
		{
			c.Dispose();
			return Guid.Empty;
		}

		var keyArray = c.GetKeyArray(Allocator.Temp);
		keyArray.Sort(new TierComparer());

		//Pick entry from tier list, with 50% chance of picking slightly lower tier
		int num = keyArray[0];
		// Each step moves one entry down with probability 0.5 and stops at the last entry; with
		// three entries the picks fall 0.5, 0.25, 0.25.
		for (int i = 0; UnityEngine.Random.value < 0.5f && i < keyArray.Length-1; num = keyArray[++i]);

		using var recipeIds = new NativeList<Guid>(16, Allocator.Temp);

		foreach (Guid recipeId in c.GetValuesForKey(num))
		{
			recipeIds.Add(recipeId);
		}


		// num came from the map, so its value list holds at least one id.
		Guid val = recipeIds[UnityEngine.Random.Range(0, recipeIds.Length)];
	
		c.Dispose();
		return val;
	}

	/// <summary>
	/// Orders int keys, read as PotionTag values, by descending GetDemandRank, so the highest rank
	/// sorts first.
	/// </summary>
	struct TierComparer : IComparer<int>
	{
		public int Compare(int a, int b)
		{
			return ((PotionTag)b).GetDemandRank().CompareTo(((PotionTag)a).GetDemandRank());
		}
	}

	/// <summary>
	/// Adds an unlock for recipeId when none exists; an existing entry keeps its time unless
	/// setExisting is true, so this method never adds a second entry for a recipe.
	/// </summary>
	private static void EnsureUnlock(DynamicBuffer<CustomerKeyPotionUnlock> unlocks, Guid recipeId, float time, bool setExisting)
	{
		bool flag = false;
		for (int i = 0; i < unlocks.Length; ++i)
		{
			CustomerKeyPotionUnlock unlock = unlocks[i];
			if (unlock.BaseRecipeId == recipeId)
			{
                flag = true;
                if (!setExisting)
                    break;
                unlock.UnlockTime = time;
                // The element is a struct copy and must be written back to the buffer.
                unlocks[i] = unlock;
                break;
            }
		}
        if (!flag)
            unlocks.Add(new CustomerKeyPotionUnlock()
			{
				BaseRecipeId = recipeId,
				UnlockTime = time
			});
    }

	public static void UpdatePotionUnlocks(bool noDelay = false)
	{
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		float time = GameManager.Singletons.Get<GameTime>().Time;
        DynamicBuffer<CustomerKeyPotionUnlock> buffer = entityManager.GetBuffer<CustomerKeyPotionUnlock>(GameManager.Instance.GetGameStateEntity());

		EntityQuery potionQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdatePotionSuperiority>().playerPotionQuery;
		NativeArray<Potion> potions = potionQuery.ToComponentDataArray<Potion>(Allocator.Temp);
        foreach (Potion potion in potions)
        {
            // Potions the player already has are unlocked now, overriding any pending delay.
            EnsureUnlock(buffer, potion.BaseRecipeId, time, true);
        }

        HashSet<Guid> ingredients = new HashSet<Guid>();
        HashSet<PotionEffect> effects = new HashSet<PotionEffect>();

        ingredients = Inventory.GetIngredientsInStock();

        //Check owned seed artifacts
        foreach (var effect in Artifacts.GetOwnedSeedArtifacts())
        {
            Entity seedEntity = EntityPrefabManager.GetPrefab(effect.Key);
            var comp = entityManager.GetComponentData<SeedArtifact>(seedEntity);
            // Seed artifacts count as their result ingredient even when that ingredient is not in
            // stock.
            ingredients.Add(comp.ResultIngredient);
        }

        foreach (Guid ingredientID in ingredients)
        {
            foreach (var item in Database.GetItem<Database.Ingredient>(ingredientID).Effects)
            {
                effects.Add(item);
            }
        }


        // Days become seconds: 2 days at 60 seconds per game hour gives 2*24*60 = 2880.
        float minKeyDelay = GameManager.Config.customers.minNewKeyPotionUnlockDays *24 * GameManager.Config.time.secondsPerGameHour;
        float maxKeyDelay = GameManager.Config.customers.maxNewKeyPotionUnlockDays * 24 * GameManager.Config.time.secondsPerGameHour;

        foreach (PotionRecipe recipe in Database.GetItems<PotionRecipe>())
        {
            // A recipe qualifies only when both its Effect and its Element are among the gathered
            // effects.
            if (effects.Contains(recipe.Effect) && effects.Contains(recipe.Element))
            {
                if (noDelay)
                {
                    EnsureUnlock(buffer, recipe.Id, time, true);
                }
                else if (!noDelay)
                {
                    // Picks a random delay between min and max; setExisting false keeps any
                    // earlier scheduled time.
                    EnsureUnlock(buffer, recipe.Id, time + UnityEngine.Random.Range(minKeyDelay, maxKeyDelay), false);
                }
            }
        }
    }
}
