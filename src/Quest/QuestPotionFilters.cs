/*
 * Decides whether a potion entity satisfies a quest's potion filter. CheckFilter maps each
 * PotionFilterType to one of four helpers, passing a fixed grade threshold and, for recipe-based
 * filters, a set of base recipe names. Each helper reads the Potion component through the default
 * world's EntityManager, so product must carry one.
 */
using UnityEngine;
using Unity.Entities;

public static class QuestPotionFilters
{
    /// <summary>
    /// Unknown values fall through to None and fail, while AnyPotion passes without reading the
    /// entity at all. Thresholds are inclusive: under AnyGrade_1_6_OrHigher a grade of 1.6 passes
    /// and 1.59 fails, and the 0.1 thresholds reject only grades below 0.1.
    /// </summary>
    public static bool CheckFilter(PotionFilterType type, Entity product)
    {
        switch (type)
        {
            default:
            case PotionFilterType.None:
                return false;
            case PotionFilterType.AnyPotion:
                return true;
            case PotionFilterType.ProvisionsOrHealth:
                return ProvisionsOrHealth(product, 0.1f);
            case PotionFilterType.MinionFilter:
                return ThreePotionsOfGrade(product, 1.0f, "ConjuringPotion", "NecromancyPotion", "PotionOfSummoning");
            case PotionFilterType.AnyGrade_1_6_OrHigher:
                return AnyPotion(product, 1.6f);
            case PotionFilterType.SummoningConjuring:
                return TwoPotionsOfGrade(product, 0.1f, "ConjuringPotion", "PotionOfSummoning");
            case PotionFilterType.RepellentsFiveOrHigher:
                return ThreePotionsOfGrade(product, 5.0f, "ExorcismPotion", "MonsterRepellent", "SkeletonRepellent");
            case PotionFilterType.ProvisionsOrHealthGradeFive:
                return ProvisionsOrHealth(product, 5.0f);
            case PotionFilterType.StrengthSpeed:
                return TwoPotionsOfGrade(product, 0.1f, "StrengthPotion", "SpeedPotion");
            case PotionFilterType.StrengthSummoningVitality:
                return ThreePotionsOfGrade(product, 0.1f, "StrengthPotion", "PotionOfSummoning", "PotionOfVitality");
            case PotionFilterType.SleepSlow:
                return TwoPotionsOfGrade(product, 0.1f, "SleepPotion", "PotionOfSlow");
            case PotionFilterType.SilentSpeed:
                return TwoPotionsOfGrade(product, 0.1f, "PotionOfSilence", "SpeedPotion");
        }
    }

    /// <summary>
    /// Passes when the category is Provisions or Health and the grade meets the minimum. The recipe
    /// is not consulted.
    /// </summary>
    public static bool ProvisionsOrHealth(Entity product, float gradeRequirement)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var potion = manager.GetComponentData<Potion>(product);

        return (potion.Category == PotionCategory.Provisions ||
                potion.Category == PotionCategory.Health) &&
                potion.Grade >= gradeRequirement;
    }

    public static bool AnyPotion(Entity product, float gradeRequirement)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var potion = manager.GetComponentData<Potion>(product);
        return potion.Grade >= gradeRequirement;
    }

    /// <summary>
    /// Looks up the base recipe in the Database and compares its Name exactly and case-sensitively
    /// against the given names. For example, SleepSlow accepts a grade 0.5 potion whose recipe is
    /// named SleepPotion.
    /// </summary>
    public static bool TwoPotionsOfGrade(Entity product, float gradeRequirement, string potion1, string potion2)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var potion = manager.GetComponentData<Potion>(product);
        var recipe = Database.GetItem<Database.PotionRecipe>(potion.BaseRecipeId);
        return 
            (recipe.Name == potion1 || recipe.Name == potion2) &&
            potion.Grade >= gradeRequirement;
    }

    /// <summary>
    /// Applies the same check as TwoPotionsOfGrade with a third allowed name. MinionFilter uses it
    /// with a threshold of 1.0, so a grade 0.9 summoning potion fails.
    /// </summary>
    public static bool ThreePotionsOfGrade(Entity product, float gradeRequirement, string potion1, string potion2, string potion3)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var potion = manager.GetComponentData<Potion>(product);
        var recipe = Database.GetItem<Database.PotionRecipe>(potion.BaseRecipeId);
        return
            (recipe.Name == potion1 || recipe.Name == potion2 || recipe.Name == potion3) &&
            potion.Grade >= gradeRequirement;
    }

}
