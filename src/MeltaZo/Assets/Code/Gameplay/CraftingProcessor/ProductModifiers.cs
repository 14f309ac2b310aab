/*
 * Holds the crafting modifier singleton entity and answers queries against its buffers. Initialize
 * attaches the ProductModifiers component plus empty supply, attribute and demand buffers to an
 * entity. Both query methods then find that entity through GameManager.Singletons, so Initialize
 * must have run first. GetSupplyModifierTotals sums the ingredient supply modifiers that match an
 * item. GetPotionModifiers picks the attribute bonuses a potion receives, one per tag, plus a shop
 * branding bonus.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using System.Collections.Generic;
using static Database;

public struct ProductModifiers : IComponentData
{
	public static void Initialize(Entity entity)
	{
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

		entityManager.AddComponent<ProductModifiers>(entity);
		entityManager.AddBuffer<IngredientSupplyModifier>(entity);
		entityManager.AddBuffer<ProductAttributeModifier>(entity);
		entityManager.AddBuffer<ProductDemand>(entity);

		var debugName = new DebugName { Value = "Product Modifiers" };
		entityManager.AddComponentData(entity, debugName);
	}

	/// <summary>
	/// A modifier matches when it has no filters at all, when its group filter equals the
	/// ingredient's group, or when its effect filter is one of the ingredient's effects. These
	/// tests are ORed, so one passing filter is enough, and only matches of the requested type are
	/// summed.
	/// </summary>
	public static float GetSupplyModifierTotals(Guid itemId, IngredientSupplyModifierType type)
	{
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		Entity entity = GameManager.Singletons.GetEntity<ProductModifiers>();

		float result = 0;
		Database.Ingredient ingredient = GetItem<Database.Ingredient>(itemId);

		var ingredientSupplyModifierBuffer = entityManager.GetBuffer<IngredientSupplyModifier>(entity);
		foreach (IngredientSupplyModifier modifier in ingredientSupplyModifierBuffer)
		{
			bool match = false;

			if (modifier.GroupFilter == Guid.Empty && modifier.EffectFilter == PotionEffect.None)
			{
				match = true;
			}

			if (modifier.GroupFilter != Guid.Empty && modifier.GroupFilter == ingredient.GroupId)
			{
				match = true;
			}

			if (modifier.EffectFilter != PotionEffect.None &&
				Array.IndexOf(ingredient.Effects, modifier.EffectFilter) != -1)
			{
				match = true;
			}

			if (match && modifier.Type == type)
			{
				result += modifier.Value;
			}
		}

		// Clamp the total at -100: modifiers of -60 and -70 sum to -130 and return -100, while
		// positive totals are not capped.
		if (result < -100)
		{
			result = -100;
		}

		return result;
	}

	/// <summary>
	/// Returns a Persistent NativeList that the caller must dispose; it is empty when the potion
	/// has no base recipe. Tags already in existing are skipped, and for each tag the first
	/// matching buffer entry wins, in buffer order.
	/// </summary>
	public static NativeList<PotionAttribute> GetPotionModifiers(Potion potion, Bottle bottle, IEnumerable<PotionAttribute> existing = null)
	{
		NativeList<PotionAttribute> modifierBonuses = new NativeList<PotionAttribute>(32, Allocator.Persistent);

		if (potion.BaseRecipeId == Guid.Empty)
		{
			return modifierBonuses;
		}

		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		Entity entity = GameManager.Singletons.GetEntity<ProductModifiers>();

		var tagsUsed = new NativeHashSet<int>(16, Allocator.Persistent);
		if (existing != null)
		{
			foreach (PotionAttribute attr in existing)
			{
				tagsUsed.Add((int)attr.Tag);
			}
		}

		var productModifierBonusBuffer = entityManager.GetBuffer<ProductAttributeModifier>(entity);
		foreach (ProductAttributeModifier bonus in productModifierBonusBuffer)
		{
			if (tagsUsed.Contains((int)bonus.Attribute.Tag))
			{
				continue;
			}

			// product filter
			if (bonus.ProductId != Guid.Empty && bonus.ProductId != potion.Id)
			{
				// category filter
				if (bonus.BaseRecipeId != potion.BaseRecipeId || bonus.Category != potion.Category)
				{
					// bottle filter
					if (bonus.BottleBodyName.IsEmpty)
					{
						continue;
					}

					// fuzzy bottle body name filter
					if (!bottle.BodySprite.ToString().Contains(bonus.BottleBodyName.ToString()))
					{
						continue;
					}
				}
			}

			modifierBonuses.Add(bonus.Attribute);
			tagsUsed.Add((int)bonus.Attribute.Tag);
		}

		tagsUsed.Dispose();

		// special branding modifier
		{
			bool foundBranding = false;
			if (existing != null)
			{
				foreach (PotionAttribute attr in existing)
				{
					if (attr.Tag == PotionTag.Branding)
					{
						foundBranding = true;
						break;
					}
				}
			}

			// Branding is added only when existing carries no Branding tag and the shop branding
			// matches the potion's price range and category.
			if (foundBranding == false)
			{
				ShopBranding branding = GameManager.Instance.GetGameState().Branding;
				if (branding.Matches(potion.PriceRange, potion.Category))
				{
					var brandingPotionAttribute = new PotionAttribute
					{
						Tag = PotionTag.Branding,
						Weight = 1
					};

					modifierBonuses.Add(brandingPotionAttribute);
				}
			}
		}

		return modifierBonuses;
	}

}
