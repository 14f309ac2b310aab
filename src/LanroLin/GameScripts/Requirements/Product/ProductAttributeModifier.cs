/*
 * Buffer element naming a potion attribute together with the product, base recipe or category it
 * targets, with a method that renders it as a localized event summary line.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Properties;

/// <summary>
/// A dynamic object which effects a singleton to change a potion attribute
/// </summary>
public struct ProductAttributeModifier : IBufferElementData
{
    public int Id;
    public Guid ProductId; // For specific potions
    public Guid BaseRecipeId; // For specific recipes, used for saves
    public PotionCategory Category;

    public PotionAttribute Attribute;

    [DontCreateProperty]
    public FixedString128 EventName;
    [DontCreateProperty]
    public FixedString128 BottleBodyName;

    /// <summary>
    /// Checks run in order, and the recipe-specific Trend_Hot, Trend_Trendy and Trend_Trivial texts
    /// need a non-empty BaseRecipeId. So the category Trendy text is used only when BaseRecipeId is
    /// empty and Category is not None, and every other combination returns null.
    /// </summary>
    public string GetDescription()
    {
        if (Attribute.Tag == PotionTag.Trend_Hot && BaseRecipeId != Guid.Empty)
        {
            Database.PotionRecipe recipe = Database.GetItem<Database.PotionRecipe>(BaseRecipeId);
            // The appeal shown is the configured value for the tag truncated to an int, so 7.9
            // shows as 7.
            PotionAppealValue appealValue = GameManager.Config.scenario.potionAppealValues[Attribute.Tag];
            return Localize.FormatText("EventSummary/HotPotion", recipe.LocalizedName, (int)appealValue.PositiveAppeal);
        }
        if (Attribute.Tag == PotionTag.Trend_Trendy && BaseRecipeId != Guid.Empty)
        {
            Database.PotionRecipe recipe = Database.GetItem<Database.PotionRecipe>(BaseRecipeId);
            PotionAppealValue appealValue = GameManager.Config.scenario.potionAppealValues[Attribute.Tag];
            return Localize.FormatText("EventSummary/TrendyPotion", recipe.LocalizedName, (int)appealValue.PositiveAppeal);
        }
        if (Attribute.Tag == PotionTag.Trend_Trivial && BaseRecipeId != Guid.Empty)
        {
            Database.PotionRecipe recipe = Database.GetItem<Database.PotionRecipe>(BaseRecipeId);
            PotionAppealValue appealValue = GameManager.Config.scenario.potionAppealValues[Attribute.Tag];
            // Trivial reports NegativeAppeal, while the other cases report PositiveAppeal.
            return Localize.FormatText("EventSummary/TrivialPotion", recipe.LocalizedName, (int)appealValue.NegativeAppeal);
        }
        if (Attribute.Tag == PotionTag.Trend_Trendy && Category != PotionCategory.None)
        {
            string categoryName = Localize.GetText("PotionCategory/" + Category.ToString() + "/Tooltip");
            PotionAppealValue appealValue = GameManager.Config.scenario.potionAppealValues[Attribute.Tag];
            return Localize.FormatText("EventSummary/TrendyDepartment", categoryName, (int)appealValue.PositiveAppeal);
        }
        return null;
    }
}
