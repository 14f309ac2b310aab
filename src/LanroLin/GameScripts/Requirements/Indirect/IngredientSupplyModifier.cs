/*
 * Buffer element for an ingredient supply or price change, optionally narrowed by group and effect
 * filters, that can describe itself as a localized event summary line.
 */
using System;
using Unity.Collections;
using Unity.Entities;

/// <summary>
/// A dynamic object which effects a singleton to change the cost of provision of a product
/// </summary>
public struct IngredientSupplyModifier : IBufferElementData
{
    public int Id;
    public IngredientSupplyModifierType Type;

    public Guid GroupFilter;
    public PotionEffect EffectFilter;
    
    public float Value;
    
    public FixedString128 EventName;

    /// <summary>
    /// Only the sign of Value matters, and a Value of exactly zero or a Type other than Supply or
    /// Price returns null.
    /// </summary>
    public string GetDescription()
    {
        if (Type == IngredientSupplyModifierType.Supply)
        {
            if (Value > 0)
            {
                return Localize.GetText("EventSummary/MoreIngredients");
            }
            if (Value < 0)
            {
                return Localize.GetText("EventSummary/LessIngredients");
            }
        }
        if (Type == IngredientSupplyModifierType.Price)
        {
            if (Value > 0)
            {
                return Localize.GetText("EventSummary/ExpensiveIngredients");
            }
            if (Value < 0)
            {
                return Localize.GetText("EventSummary/CheapIngredients");
            }
        }

        return null;
    }
}
