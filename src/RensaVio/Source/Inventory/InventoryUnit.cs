/*
 * Dynamic buffer element for one inventory entry. Type marks it as an ingredient with a set of
 * processing steps, an item looked up by Guid in the unit database, or an ingredient group.
 * Factory methods build ingredients and items with the stack fields preset. GetDescription picks
 * its text source by Type: Ingredient, the InventoryDatabase map, or Database. Equality is decided
 * only by a hash over ItemId, Processes and IsCrate.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

public struct InventoryUnit : IBufferElementData, IEquatable<InventoryUnit>
{
    #region Properties

    public InventoryUnitType Type;
    [Unity.Properties.DontCreateProperty]
    public Guid ItemId;
    public int SerialNumber;
    public InventoryItemType ItemType;
    public Guid ResultItemId;
    public bool IsCrate;
    public int CrateSize;
    public BitField32 Processes;
    public BitField32 PostProcesses;
    public int StackCount;
    public int MaxStack;
    public float2 CauldronPosition;
    public int AlchemySlotId;

    #endregion

    #region Operator overloading
    /// <summary>
    /// Compares hashes only, so units differing just in Type, StackCount, SerialNumber or the other
    /// unhashed fields count as equal.
    /// </summary>
    public bool Equals(InventoryUnit other)
    {
        return this.GetHashCode() == other.GetHashCode();
    }

    /// <summary>
    /// Matches only Item units with the given id; an ingredient with the same id is never equal.
    /// </summary>
    public bool Equals(Guid itemId)
    {
        return Type == InventoryUnitType.Item && ItemId == itemId;
    }

    public override int GetHashCode()
    {
        // Only ItemId, the Processes bits and IsCrate feed the hash; IsCrate toggles the lowest
        // bit. Products wrap on overflow under the default unchecked arithmetic.
        return (12972629 * ItemId.GetHashCode() * 36781859 ^ (int)Processes.Value) * 36781859 ^ (IsCrate ? 1 : 0);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Any Type other than Ingredient yields a default Ingredient.
    /// </summary>
    public Ingredient ToIngredient()
    {
        if (Type == InventoryUnitType.Ingredient)
        {   
            return new Ingredient(ItemId, Processes);
        }

        return new Ingredient();
    }

    /// <summary>
    /// Returns null for an Item whose id is not in the unit database, and for any other Type. A
    /// crate item adds its size: for name "Vial" and CrateSize 12 it returns "Vial (12)", unless
    /// includeCrateSize is false.
    /// </summary>
    public string GetDescription(bool includeCrateSize = true)
    {
        if (Type == InventoryUnitType.Ingredient)
        {
            var ingredient = new Ingredient(ItemId, Processes);
            return ingredient.GetDescription();
        }
        else if (Type == InventoryUnitType.Item)
        {
            var database = InventoryDatabase.GetDatabase();
            if (database.TryGetValue(ItemId, out var entry))
            {
                if (IsCrate & includeCrateSize)
                {
                    return string.Format("{0} ({1})", entry.name, CrateSize);
                }
                
                return entry.name.ToString();
            }
            
        }
        else if (Type == InventoryUnitType.IngredientGroup)
        {
            // An empty group id gives "none" instead of a lookup.
            return ItemId == Guid.Empty ? "none" : Database.GetItem<Database.IngredientGroup>(ItemId).ShortName.ToString();
        }

        return null;
    }

    public PotionEffect[] GetEffects()
    {
        // Non-ingredient units report the effects of a default Ingredient.
        return ToIngredient().GetEffects(true);
    }

    #endregion

    #region Factory Methods

    /// <summary>
    /// Each process value sets the bit at its numeric index; repeated values set the same bit once.
    /// Ingredients always stack to 1.
    /// </summary>
    public static InventoryUnit MakeIngredient(Guid ingredientId, params IngredientProcessResult[] processes)
    {
        var result = new InventoryUnit();
        result.Type = InventoryUnitType.Ingredient;
        result.ItemId = ingredientId;
        result.Processes = new BitField32();
        foreach (var process in processes)
        {
            result.Processes.SetBits((int)process, true);
        }
        result.StackCount = 1;
        result.MaxStack = 1;
        return result;
    }

    public static InventoryUnit MakeIngredient(Guid ingredientId, BitField32 processes)
    {
        return new InventoryUnit
        {
            Type = InventoryUnitType.Ingredient,
            ItemId = ingredientId,
            Processes = new BitField32(processes.Value),
            StackCount = 1,
            MaxStack = 1
        };
    }

    /// <summary>
    /// Linear search by ingredient name. With no match it returns a default unit with ItemId
    /// Guid.Empty and StackCount 0.
    /// </summary>
    public static InventoryUnit MakeIngredient(string ingredientKey, params IngredientProcessResult[] processes)
    {
        foreach (var ing in Database.GetItems<Database.Ingredient>())
        {
            if (ing.Name.ToString() == ingredientKey)
            {
                return MakeIngredient(ing.Id, processes);
            }
        }

        return new InventoryUnit();
    }

    /// <summary>
    /// MaxStack stays 1 even when stackCount is larger.
    /// </summary>
    public static InventoryUnit MakeItem(Guid itemId, int stackCount = 1, InventoryItemType itemType = InventoryItemType.None)
    {
        var result = new InventoryUnit();
        result.Type = InventoryUnitType.Item;
        result.ItemId = itemId;
        result.ItemType = itemType;
        result.Processes = new BitField32();
        result.StackCount = stackCount;
        result.MaxStack = 1;
        return result;
    }


    #endregion
}
