/*
 * Builds and scores a potion recipe draft from the ingredients placed in a cauldron.
 * AddIngredient, RemoveIngredient and Reset change the draft's ingredient list and then rerun
 * UpdateRecipe. UpdateRecipe clears every derived field and validates the effects and elements,
 * then looks up the matching database recipe. It then sums potency contributions, applies
 * catalyst, worker-trait and global multipliers, and rebuilds the fixed attribute tags. When
 * validation fails, StatusText holds the reasons and the draft keeps zeroed values and an empty
 * RecipeId. CheckDragDrop is a separate pre-check that leaves the draft untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Entities;
using UnityEngine;

public class AlchemyCauldron
{
	RecipeDraft _recipe;
	public RecipeDraft Recipe
	{
		get { return _recipe; }
	}
	public string StatusText { get; private set; }

	/// <summary>
	/// When set, UpdateRecipe skips every worker trait bonus (category, ingredient group,
	/// Optimizer, Spellbinder) but still applies the global RecipePotency modifier.
	/// </summary>
	public bool IgnoreWorkerPerks { get; set; }

	public AlchemyCauldron()
	{
		_recipe = new RecipeDraft();
	}

	/// <summary>
	/// Rejects a drop once the draft holds as many ingredients as the game state's ArcanePower, or
	/// when an ingredient with the same id is already in it. For example, with ArcanePower 3 and
	/// three ingredients present, any drop fails. The reason gets a localized message.
	/// </summary>
	public bool CheckDragDrop(Ingredient ingredient, out string reason)
	{
		reason = null;
		GameState gameState = GameManager.Instance.GetGameState();

		if (_recipe.Ingredients.Count >= gameState.ArcanePower)
		{
			// A tutorial module is activated only for the capacity failure, not for duplicates.
			GameManager.Tutorial.ActivateModule("CM_03", false);
			reason = Localize.GetText("UI/Alchemy/NotEnoughAP");
			return false;
		}

		foreach (InventoryUnit existingIngredient in _recipe.Ingredients)
		{
			if (existingIngredient.ItemId == ingredient.Id)
			{
				reason = Localize.GetText("UI/Alchemy/IngredientExists");
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Performs no capacity or duplicate check of its own; the position defaults to (0,0).
	/// </summary>
	public void AddIngredient(Ingredient ingredient, Unity.Mathematics.float2 position = new())
	{
		InventoryUnit unit = InventoryUnit.MakeIngredient(ingredient.Id, ingredient.Processes);
		unit.CauldronPosition = position;
		_recipe.Ingredients.Add(unit);
		UpdateRecipe();
	}

	public void RemoveIngredient(Ingredient ingredient)
	{
		// Removes every unit with a matching id at once, then recalculates.
		_recipe.Ingredients.RemoveAll(i => i.ItemId == ingredient.Id);
		UpdateRecipe();
	}

	/// <summary>
	/// Also clears the base product fields, which UpdateRecipe never touches.
	/// </summary>
	public void Reset()
	{
		_recipe.Ingredients.Clear();
		_recipe.BaseProduct = Entity.Null;
		_recipe.BaseProductName = null;
		UpdateRecipe();
	}

	/// <summary>
	/// Clears MainEffect, Element and NumActiveElement, then checks the effect rule and the element
	/// rule independently. Both rules run even if the first fails, so StatusText can hold two
	/// newline-joined messages; it is empty when both pass.
	/// </summary>
	public bool CheckValidEffectAndElements(IEnumerable<PotionEffect> allEffects, Dictionary<PotionEffect, int> numElements)
	{
		bool success = true;
		_recipe.MainEffect = PotionEffect.None;
		_recipe.Element = PotionEffect.None;
		_recipe.NumActiveElement = 0;

		List<string> errorMessage = new();
		if (allEffects.Count(e => e.IsActiveEffect()) < 1)
		{
			// With no active effect at all, the hint shows the icon of every active effect in the
			// enum.
			IEnumerable<PotionEffect> effect = (new List<PotionEffect>((PotionEffect[])Enum.GetValues(typeof(PotionEffect))))
				.Where(e => e.IsActiveEffect());
			string icons = GetEffectIconText(effect);

			errorMessage.Add(Localize.GetText("Alchemy/AddEffect") + " " + icons);
			success = false;
		}
		else
		{
			// Groups active effects by occurrence and sorts by count, highest first; for example,
			// [A, A, B] gives [(A,2), (B,1)].
			List<(PotionEffect Effect, int Count)> orderedEffects = allEffects
				.Where(e => e.IsActiveEffect())
				.GroupBy(e => e)
				.OrderByDescending(e => e.Count())
				.Select(g => (g.Key, g.Count()))
				.ToList();

			// Counts the other groups that share the top count; [(A,2), (B,2)] gives 1, so no main
			// effect is chosen.
			int maxTies = 0;
			int maxCount = orderedEffects[0].Count;
			for (int i = 1; i < orderedEffects.Count; i++)
			{
				if (orderedEffects[i].Count == maxCount)
				{
					maxTies++;
				}
			}

			if (maxTies > 0)
			{
				string icons = GetEffectIconText(allEffects.Where(e => e.IsActiveEffect()).Distinct());
				errorMessage.Add(Localize.GetText("Alchemy/AddOrRemoveEffect") + " " + icons);
				success = false;
			}
			else
			{
				_recipe.MainEffect = orderedEffects[0].Effect;
			}
		}
		// numElements must hold keys for Fire, Water, Aether and Earth, or the indexer throws
		// KeyNotFoundException.
		int elementBalance = numElements[PotionEffect.Fire] - numElements[PotionEffect.Water];
		int coreBalance = numElements[PotionEffect.Aether] - numElements[PotionEffect.Earth];

		IEnumerable<PotionEffect> allElements = (new List<PotionEffect>((PotionEffect[])Enum.GetValues(typeof(PotionEffect))))
			.Where(e => e.IsElement());

		if (allEffects.Count(e => e.IsElement()) == 0)
		{
			string icons = GetEffectIconText(allElements);
			errorMessage.Add(Localize.GetText("Alchemy/AddElement") + " " + icons);
			success = false;
		}
		else if (Mathf.Abs(elementBalance) == Mathf.Abs(coreBalance))
		{
			// Equal magnitudes fail, including fully cancelled pairs. For example, one Fire and
			// one Water give 0 and 0, and two Fire with two Aether give 2 and 2.
			string icons = GetEffectIconText(allElements);
			errorMessage.Add(Localize.GetText("Alchemy/AddOrRemoveElement") + " " + icons);
			success = false;
		}
		else if (Mathf.Abs(elementBalance) > Mathf.Abs(coreBalance))
		{
			// The axis with the larger imbalance wins: its sign picks the element and its
			// magnitude becomes NumActiveElement. For example, Fire 3, Water 1 and Aether 1 give 2
			// against 1, so the element is Fire with NumActiveElement 2.
			_recipe.Element = elementBalance > 0 ? PotionEffect.Fire : PotionEffect.Water;
			_recipe.NumActiveElement = Math.Abs(elementBalance);
		}
		else
		{
			_recipe.Element = coreBalance > 0 ? PotionEffect.Aether : PotionEffect.Earth;
			_recipe.NumActiveElement = Math.Abs(coreBalance);
		}

		StatusText = String.Join("\n", errorMessage);
		return success;
	}

	/// <summary>
	/// Emits one rich-text sprite tag per effect, named by the enum name; an empty input gives an
	/// empty string.
	/// </summary>
	public string GetEffectIconText(IEnumerable<PotionEffect> effects)
	{
		StringBuilder sb = new();

		foreach (PotionEffect effect in effects)
		{
			sb.Append("<sprite name=\"" + effect.ToString() + "\">");
		}

		return sb.ToString();
	}

	/// <summary>
	/// Every derived field is reset first, so the early returns on failed validation or on a
	/// missing recipe leave a neutral draft instead of stale values.
	/// </summary>
	public void UpdateRecipe()
	{
		_recipe.PotencyBreakdownText.Clear();
		_recipe.RecipeId = Guid.Empty;
		_recipe.Category = PotionCategory.None;
		_recipe.Potency = 0;
		_recipe.Impurity = 0;
		_recipe.Toxicity = 0;
		_recipe.Void = false;
		_recipe.Taste = Vector2Int.zero;
		_recipe.NumStimulants = 0;
		_recipe.FixedAttributes.Clear();
		_recipe.MainEffect = PotionEffect.None;
		_recipe.Element = PotionEffect.None;
		_recipe.NumActiveElement = 0;

		// allEffects is a lazy LINQ query, so each enumeration below calls GetEffects on every
		// ingredient again.
		IEnumerable<PotionEffect> allEffects = _recipe.Ingredients.SelectMany(i => i.GetEffects());
		int effectCount = allEffects.Count(e => e.IsActiveEffect());
		Dictionary<PotionEffect, int> numElements = GetNumElements(allEffects);
		if (!CheckValidEffectAndElements(allEffects, numElements)) { return; }

		// get base recipe
		IList<Database.PotionRecipe> recipes = Database.GetItems<Database.PotionRecipe>();
		Database.PotionRecipe recipe = new();
		// If several database recipes match both effect and element, the last one wins; recipe
		// stays default-constructed when none match.
		foreach (Database.PotionRecipe r in recipes)
		{
			if (r.Effect == _recipe.MainEffect)
			{
				if (r.Element == _recipe.Element)
				{
					_recipe.RecipeId = r.Id;
					recipe = Database.GetItem<Database.PotionRecipe>(_recipe.RecipeId);
					
					_recipe.Category = r.Category;
				}
			}
		}
		if (_recipe.RecipeId == Guid.Empty)
		{
			return;
		}

		// calculate recipe bonuses
		bool containsVoid = false;
		int numCatalysts = 0;
		// Each effect occurrence goes to the first matching branch. Every occurrence of the
		// winning element earns the elemental bonus, even ones cancelled by the opposite element:
		// Fire 3 with Water 1 gives three bonuses.
		foreach (PotionEffect effect in allEffects)
		{
			if (effect == _recipe.MainEffect)
			{
				_recipe.Potency += GameManager.Config.alchemy.mainEffectPotency;
				AddPotencyText("PotionEffect/" + effect.ToString(), GameManager.Config.alchemy.mainEffectPotency, false, false);
			}
			else if (effect == _recipe.Element)
			{
				_recipe.Potency += GameManager.Config.alchemy.elementalPotencyBonus;
				AddPotencyText("PotionEffect/" + effect.ToString(), GameManager.Config.alchemy.elementalPotencyBonus, false, false);
			}
			else if (effect == PotionEffect.Stimulant)
			{
				_recipe.Potency += GameManager.Config.alchemy.stimulantStrength;
				_recipe.NumStimulants++;
				AddPotencyText("PotionEffect/Stimulant", GameManager.Config.alchemy.stimulantStrength, false, false);
			}
			else if (effect == PotionEffect.Catalyst)
			{
				_recipe.Potency += GameManager.Config.alchemy.catalystStrength;
				numCatalysts++;
				AddPotencyText("PotionEffect/Catalyst_Stimulant", GameManager.Config.alchemy.catalystStrength, false, false);
			}
			else if (effect == PotionEffect.Void)
			{
				containsVoid = true;
			}
			else if (effect == PotionEffect.Impurity)
			{
				_recipe.Potency -= GameManager.Config.alchemy.impurityStrength;
				_recipe.Impurity++;
				AddPotencyText("PotionEffect/Impurity", -GameManager.Config.alchemy.impurityStrength, false, false);
			}
			else if (effect == PotionEffect.Toxin)
			{
				// Toxin and Antitoxin cancel in the net Toxicity; Taste.y is Tasty minus Unsavory,
				// and Taste.x is Bitter minus Sweet.
				_recipe.Toxicity++;
			}
			else if (effect == PotionEffect.Antitoxin)
			{
				_recipe.Toxicity--;
			}
			else if (effect == PotionEffect.Tasty)
			{
				_recipe.Taste.y++;
			}
			else if (effect == PotionEffect.Unsavory)
			{
				_recipe.Taste.y--;
			}
			else if (effect == PotionEffect.Sweet)
			{
				_recipe.Taste.x--;
			}
			else if (effect == PotionEffect.Bitter)
			{
				_recipe.Taste.x++;
			}
		}
		// toxicity bonus
		if (recipe.PreferredToxicity > 0 && _recipe.Toxicity > 0)
		{
			// The bonus scales with net toxicity only when the recipe prefers toxicity; toxicity 2
			// adds twice toxicityPotencyBonus.
			_recipe.Potency += GameManager.Config.alchemy.toxicityPotencyBonus * _recipe.Toxicity;
		}

		// After clamping, TasteToTag only ever sees -1, 0 or 1 on each axis.
		_recipe.Taste.y = Mathf.Clamp(_recipe.Taste.y, -1, 1);
		_recipe.Taste.x = Mathf.Clamp(_recipe.Taste.x, -1, 1);

		// void
		if (containsVoid)
		{
			// Any Void zeroes potency and replaces the whole breakdown with one Void entry;
			// catalysts, traits, global modifiers and rounding are all skipped.
			_recipe.Potency = 0;
			_recipe.PotencyBreakdownText.Clear();
			AddPotencyText("PotionEffect/Void", 0);
		}
		else
		{
			// worker trait bonus
			float workerBonus = 0;
			if (_recipe.Toxicity > 0 && recipe.PreferredToxicity > 0)
			{
				// The toxicity breakdown line is added here rather than at 270, so a void potion
				// shows no toxin entry.
				AddPotencyText("PotionEffect/Toxin", _recipe.Toxicity * GameManager.Config.alchemy.toxicityPotencyBonus);
			}

			if (numCatalysts > 0)
			{
				// Catalysts compound: the breakdown shows multiplier^n as one entry, and the loop
				// applies the multiplier n times. A multiplier of 1.5 with two catalysts gives
				// ×2.25, applied before any flat trait bonus is added.
				AddPotencyText("PotionEffect/Catalyst", Mathf.Pow(GameManager.Config.alchemy.catalystMultiplier, numCatalysts), true);
			}
			for (int i = 0; i < numCatalysts; ++i)
			{
				_recipe.Potency *= GameManager.Config.alchemy.catalystMultiplier;
			}
			
			if (!IgnoreWorkerPerks)
			{
				// At most one category trait applies, while the ingredient group traits below
				// stack on top of it.
				if (_recipe.Category == PotionCategory.Sorcery)
				{
					WorkerTraits.GetTotalValues(WorkerTrait.Enchanter, out float a, out float _);
					workerBonus += a;

					if (a != 0) { AddPotencyText("Trait/Enchanter/Name", a, false, true); }
				}
				else if (_recipe.Category == PotionCategory.Health)
				{
					WorkerTraits.GetTotalValues(WorkerTrait.Healer, out float a, out float _);
					workerBonus += a;

					if (a != 0) { AddPotencyText("Trait/Healer/Name", a, false, true); }
				}
				else if (_recipe.Category == PotionCategory.Provisions)
				{
					WorkerTraits.GetTotalValues(WorkerTrait.Mercenary, out float a, out float _);
					workerBonus += a;

					if (a != 0) { AddPotencyText("Trait/Mercenary/Name", a, false, true); }
				}

				if (ContainsIngredientGroup(Database.GetItem<Database.IngredientGroup>("Mushrooms").Id))
				{
					WorkerTraits.GetTotalValues(WorkerTrait.Fungi_Connoisseur, out float a, out float _);
					workerBonus += a;

					if (a != 0) { AddPotencyText("Trait/Fungi_Connoisseur/Name", a, false, true); }
				}
				if (ContainsIngredientGroup(Database.GetItem<Database.IngredientGroup>("Herbs").Id))
				{
					WorkerTraits.GetTotalValues(WorkerTrait.Herbalist, out float a, out float _);
					workerBonus += a;

					if (a != 0) { AddPotencyText("Trait/Herbalist/Name", a, false, true); }
				}

				WorkerTraits.GetTotalValues(WorkerTrait.Optimizer, out float b, out float _);
				// Optimizer scales per stimulant; b = 0.5 with three stimulants adds 1.5. It is
				// logged only when positive, whereas the other traits are logged when nonzero.
				float bTotal = (b * _recipe.NumStimulants);
				workerBonus += bTotal;
				if (bTotal > 0) { AddPotencyText("Trait/Optimizer/Name", bTotal, false, true); }

				_recipe.Potency += workerBonus;


				WorkerTraits.GetTotalValues(WorkerTrait.Spellbinder, out float c, out float _);
				// c is a percentage; c = 20 multiplies the potency, flat trait bonuses included,
				// by 1.2.
				_recipe.Potency *= (1 + (c / 100));

				if (c > 0) { AddPotencyText("Trait/Spellbinder/Name", 1 + (c / 100), true, true); }
			}
			// The summed global modifier is also a percentage, while the breakdown lists each
			// contributing modifier as its own multiplier entry.
			_recipe.Potency *= (100 + Stats.GetGlobalModifier(GlobalModifierType.RecipePotency)) / 100;
			foreach (Stats.GlobalModifier mod in Stats.GetGlobalModifiers(GlobalModifierType.RecipePotency))
			{
				AddPotencyText(Localize.GetText("RandomEvent/" + mod.GetSourceKey() + "/Name"), 1 + (mod.Value / 100.0f), true, true);
			}

			// Rounds to one decimal with midpoints away from zero; 12.25 becomes 12.3.
			_recipe.Potency = (float)Math.Round(_recipe.Potency, 1, MidpointRounding.AwayFromZero);
		}

		UpdateFixedAttributes();
	}

	/// <summary>
	/// Accumulates by key: a repeated key adds its value to the existing entry and keeps that
	/// entry's original isMultiplier and externalFactor flags. For example, two stimulants produce
	/// one Stimulant entry of 2 × stimulantStrength.
	/// </summary>
	void AddPotencyText(string text, float value, bool isMultiplier = false, bool externalFactor = false)
	{
		_recipe.PotencyBreakdownText.TryGetValue(text, out StatBreakdownTextEntry entry);

		if (entry != null)
		{
			entry.value += value;
		}
		else
		{
			entry = new StatBreakdownTextEntry { value = value, isMultiplier = isMultiplier, externalFactor = externalFactor };
		}
		_recipe.PotencyBreakdownText[text] = entry;
	}

	/// <summary>
	/// Looks up each ingredient's database record and returns on the first one in the group.
	/// </summary>
	bool ContainsIngredientGroup(Guid groupId)
	{
		foreach (InventoryUnit i in _recipe.Ingredients)
		{
			if (Database.GetItem<Database.Ingredient>(i.ItemId).GroupId == groupId)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Leaves the list empty when no recipe matched. Otherwise the order is demand, taste, then the
	/// optional impurity and toxicity tags, and potency last.
	/// </summary>
	public void UpdateFixedAttributes()
	{
		_recipe.FixedAttributes.Clear();
		if (_recipe.RecipeId == Guid.Empty) { return; }

		Database.PotionRecipe recipe = Database.GetItem<Database.PotionRecipe>(_recipe.RecipeId);

		// demand
		PotionTag demand = PotionDemand.GetRecipeDemand(_recipe.RecipeId);
		// Trivial demand weighs -1; any other demand weighs +1.
		_recipe.FixedAttributes.Add(new PotionAttribute
		{
			Tag = demand,
			Weight = demand == PotionTag.Trend_Trivial ? -1 : 1
		});

		// pref
		int tastePref = 0;
		PotionTag tag = TasteToTag(_recipe.Taste);
		// Taste weight is the recipe's preference for the tag, 0 when the tag is not listed; if it
		// is listed twice, the last entry wins.
		foreach (Database.PotionRecipe.TagPreference tp in recipe.TagPreferences)
		{
			if (tp.Tag == tag)
			{
				tastePref = tp.Weight;
			}
		}
		_recipe.FixedAttributes.Add(new PotionAttribute
		{
			Tag = tag,
			Weight = tastePref
		});

		// Impurity penalty
		if (_recipe.Impurity > 0)
		{
			_recipe.FixedAttributes.Add(new PotionAttribute
			{
				Tag = PotionTag.Recipe_Impure,
				Weight = -1
			});
		}
		// toxicity
		if (_recipe.Toxicity == 1)
		{
			// Sign picks between toxic and antidote tags, and a magnitude above 1 picks the
			// stronger tag. Antidote weights negate PreferredToxicity, so a recipe that rewards
			// toxins penalizes antidotes; zero adds no tag.
			_recipe.FixedAttributes.Add(new PotionAttribute
			{
				Tag = PotionTag.Recipe_Toxic,
				Weight = (int)recipe.PreferredToxicity
			});
		}
		else if (_recipe.Toxicity > 1)
		{
			_recipe.FixedAttributes.Add(new PotionAttribute
			{
				Tag = PotionTag.Recipe_HighlyToxic,
				Weight = (int)recipe.PreferredToxicity
			});
		}
		else if (_recipe.Toxicity == -1)
		{
			_recipe.FixedAttributes.Add(new PotionAttribute
			{
				Tag = PotionTag.Recipe_Antidote,
				Weight = -(int)recipe.PreferredToxicity
			});
		}
		else if (_recipe.Toxicity < -1)
		{
			_recipe.FixedAttributes.Add(new PotionAttribute
			{
				Tag = PotionTag.Recipe_AntidotePlus,
				Weight = -(int)recipe.PreferredToxicity
			});
		}


		// potency
		_recipe.FixedAttributes.Add(new PotionAttribute
		{
			Tag = PotionTag.Recipe_Potency,
			Weight = 1,
		});
	}

	/// <summary>
	/// Unlike UpdateRecipe, this reads effects from each unit's ToIngredient() via GetEffects(true)
	/// rather than from the unit itself.
	/// </summary>
	public bool ContainsEffect()
	{
		foreach (InventoryUnit unit in _recipe.Ingredients)
		{
			if (unit.ToIngredient().GetEffects(true).Any(e => e.IsActiveEffect()))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Every element in the enum gets a key starting at 0, so later lookups by element never miss;
	/// non-element effects are ignored.
	/// </summary>
	public Dictionary<PotionEffect, int> GetNumElements(IEnumerable<PotionEffect> effects)
	{
		Dictionary<PotionEffect, int> result = new();
		foreach (PotionEffect e in Enum.GetValues(typeof(PotionEffect)))
		{
			if (e.IsElement()) { result.Add(e, 0); }
		}
		foreach (PotionEffect effect in effects)
		{
			if (effect.IsElement()) { result[effect]++; }
		}
		return result;
	}

	/// <summary>
	/// The y sign picks the row (Tasty above zero, Unsavory below) and the x sign picks the column
	/// (Bitter above zero, Sweet below). For example, (-1, 1) gives Taste_Delicious and (0, 0)
	/// gives Taste_Bland.
	/// </summary>
	public static PotionTag TasteToTag(Vector2Int taste)
	{
		PotionTag tag;
		if (taste.y > 0)
		{
			if (taste.x < 0)
			{
				tag = PotionTag.Taste_Delicious;
			}
			else if (taste.x > 0)
			{
				tag = PotionTag.Taste_Flavorful;
			}
			else
			{
				tag = PotionTag.Taste_Balanced;
			}
		}
		else if (taste.y < 0)
		{
			if (taste.x < 0)
			{
				tag = PotionTag.Taste_Icky;
			}
			else if (taste.x > 0)
			{
				tag = PotionTag.Taste_Foul;
			}
			else
			{
				tag = PotionTag.Taste_Garbage;
			}
		}
		else
		{
			if (taste.x < 0)
			{
				tag = PotionTag.Taste_Fair;
			}
			else if (taste.x > 0)
			{
				tag = PotionTag.Taste_Aromatic;
			}
			else
			{
				tag = PotionTag.Taste_Bland;
			}
		}
		return tag;
	}
}
