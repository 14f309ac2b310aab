/*
 * Produces display text for PotionEffect values: localized names, rich-text sprite tags, and
 * tooltips that list the recipes an effect or element appears in. IsActiveEffect and IsElement
 * decide which tooltip form GetLocalizedTooltip builds.
 */
using System.Linq;
using System.Text;
using UnityEngine;

public static class PotionEffectExtension 
{
    public static string GetLocalizedName(this PotionEffect effect)
    {
        return Localize.GetText("PotionEffect/" + effect.ToString());
    }

    public static string GetLocalizedTooltip(this PotionEffect effect)
    {
        // Active effects get their own tooltip text, then one line per recipe using the effect,
        // sorted by element, in the form "effect icon + element icon = recipe name".
        if(effect.IsActiveEffect())
        {
            var builder = new StringBuilder();
            builder.Append(Localize.GetText("PotionEffect/" + effect.ToString() + "/Tooltip"));
            builder.Append("\n");
            var products = Database.GetItems<Database.PotionRecipe>().Where((Database.PotionRecipe r) => r.Effect == effect).OrderBy((Database.PotionRecipe r) => r.Element);
            foreach(var product in products)
            {
                builder.Append(effect.GetIconText() + " + " + product.Element.GetIconText() + " = " + product.LocalizedNameWithIcons + "\n");
            }

            return builder.ToString();
        }
        else if (effect.IsElement())
        {
            // Elements get no tooltip text, only a leading newline and one line per recipe using
            // the element, sorted by effect.
            var builder = new StringBuilder();
            builder.Append("\n");
            var products = Database.GetItems<Database.PotionRecipe>().Where((Database.PotionRecipe r) => r.Element == effect).OrderBy((Database.PotionRecipe r) => r.Effect);
            foreach (var product in products)
            {
                builder.Append(effect.GetIconText() + " + " + product.Effect.GetIconText() + " = " + product.LocalizedNameWithIcons + "\n");
            }

            return builder.ToString();
        }
        else
        {
            // Other effects return their tooltip only when the localization key exists; otherwise
            // the method returns null.
            string key = "PotionEffect/" + effect.ToString() + "/Tooltip";
            if (Localize.ContainsKey(key))
            {
                return Localize.GetText(key);
            }
        }

        return null;
    }

    public static string GetIconText(this PotionEffect effect, bool dim = false)
    {
        // The dim form uses a sprite named after the effect with "_Dim" appended.
        if(dim)
            return "<sprite name=\"" + effect.ToString() + "_Dim\">";
        return "<sprite name=\"" + effect.ToString() + "\">";
    }

    /// <summary>
    /// Returns true if the effect has it's own game logic
    /// </summary>
    /// <param name="effect"></param>
    /// <returns></returns>
    public static bool IsActiveEffect(this PotionEffect effect)
    {
        // Exactly these four effects count as active and get the recipe-list tooltip.
        return effect == PotionEffect.Beast || effect == PotionEffect.Bone || effect == PotionEffect.Cat || effect == PotionEffect.Soul;
    }

    /// <summary>
    /// Returns true if the effect is an element
    /// </summary>
    /// <param name="effect"></param>
    /// <returns></returns>
    public static bool IsElement(this PotionEffect effect)
    {
        // Exactly these four effects count as elements.
        return effect == PotionEffect.Aether || effect == PotionEffect.Earth || effect == PotionEffect.Fire || effect == PotionEffect.Water;
    }
}
