/*
 * Editor-created ingredient definition that Convert turns into the runtime Database.Ingredient
 * record, resolving the group asset to its Guid and copying the effect array so later changes to
 * either side stay separate.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "New Ingredient", menuName = "PT/Ingredient")]
public class IngredientAsset : StaticDataAsset, IDatabaseAsset<Database.Ingredient>
{
    public string ingredientName;
    public IngredientGroupAsset ingredientGroup;
    public PotionEffect[] effects;
    public int basePrice;
    public Database.IngredientRarity rarity;
    public int maxDailyWholesalesAmount;
    
    public Database.Ingredient Convert() {
        var ingredient = new Database.Ingredient();
        ingredient.Id = Id.Guid;
        // ingredientGroup is dereferenced directly, so it must be assigned.
        ingredient.GroupId = ingredientGroup.Id.Guid;
        ingredient.IngredientName = ingredientName;
        ingredient.Effects = new PotionEffect[effects.Length];
        Array.Copy(effects, ingredient.Effects, effects.Length);
        ingredient.BasePrice = basePrice;
        ingredient.Rarity = rarity;
        ingredient.MaxDailyWholesalesAmount = maxDailyWholesalesAmount;
        return ingredient;
    }
}
