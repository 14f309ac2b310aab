/*
 * Converts the editor asset into a Database.CustomerGroup record, giving it the asset's Id and
 * copying its fields into it.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "New Customer Group", menuName = "PT/Database/Customer Group")]
public class CustomerGroupAsset : StaticDataAsset, IDatabaseAsset<Database.CustomerGroup>
{
    public string groupName;
    public string entityPrefabName;
    public string skinPrefix;
    public PotionCategory[] potionCategories;
    public RecipeAsset petPotionRecipe;
    public AssetReferenceSprite dailyReportIcon;

    public Database.CustomerGroup Convert() {
        // A null category array converts to an empty one, so the record's PotionCategories is
        // never null.
        var categories = potionCategories ?? new PotionCategory[0];
        // A missing pet potion recipe is stored as Guid.Empty.
        var result = new Database.CustomerGroup {
            Id = Id.Guid,
            GroupName = groupName,
            EntityPrefabName = entityPrefabName,
            SkinPrefix = skinPrefix,
            PotionCategories = new PotionCategory[categories.Length],
            PetPotionRecipeId = petPotionRecipe != null ? petPotionRecipe.Id.Guid : Guid.Empty
        };
        // Copied into a new array, so later edits to the asset's array don't reach the record.
        Array.Copy(categories, result.PotionCategories, categories.Length);
        return result;
    }
}
