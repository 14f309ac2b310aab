/*
 * Editor-side recipe definition. DatabaseConverter turns it into a runtime PotionRecipe by calling
 * Convert through reflection, keyed by the asset's persistent GUID.
 */
using System;
using UnityEngine;
using static Database;

[CreateAssetMenu(fileName = "New Recipe", menuName = "PT/Database/Recipe")]
public class RecipeAsset : StaticDataAsset, IDatabaseAsset<PotionRecipe>
{
	public string recipeName;

	public PotionCategory category;

	public PotionEffect effect;

	public PotionEffect element;

	public int slot;

	[Tooltip("-1 = non-toxic, 0 = neutral, 1 = toxic")]
	public float preferredToxicity;

	[HelpBox("Demand Modifier is obsolete after EAU5 customer changes and only exists for backwards compatibility.",
		HelpBoxMessageType.None)]
	public float demandModifier;

	public Vector2 preferredTaste;

	public PotionRecipe.TagPreference[] tagPreferences;

	public PotionRecipe Convert()
	{
		var result = new PotionRecipe();
		// Reading Id creates and keeps a GUID if the asset has none yet.
		result.Id = Id.Guid;
		result.RecipeName = recipeName;
		result.Category = category;
		result.Effect = effect;
		result.Element = element;
		result.CauldronSlot = slot;
		result.PreferredToxicity = preferredToxicity;
		result.DemandModifier = demandModifier;
		if (tagPreferences != null)
		{
			// A new array is made, so the recipe does not share the asset's array object.
			result.TagPreferences = new PotionRecipe.TagPreference[tagPreferences.Length];
			Array.Copy(tagPreferences, result.TagPreferences, tagPreferences.Length);
		}
		else
		{
			// A missing array becomes an empty one, so TagPreferences on the result is never null.
			result.TagPreferences = new PotionRecipe.TagPreference[0];
		}

		return result;
	}
}
