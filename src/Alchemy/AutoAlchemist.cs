/*
 * Picks a two-ingredient pairing for a potion recipe: one available ingredient that carries the
 * recipe's effect and one that carries its element. Both candidate lists are sorted so the
 * best-stocked ingredients come first. The top effect ingredient then goes into a shared cauldron,
 * and each element candidate is tried with every process until the cauldron reports the wanted
 * recipe. Every tested ingredient is removed again, and an empty result means no working pair was
 * found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

public class AutoAlchemist
{
    private AlchemyCauldron _cauldron;
    /// <summary>
    /// Variants tried for each element ingredient: unprocessed first, then each of the four split
    /// results.
    /// </summary>
    private readonly IngredientProcessResult[] _processes = new[]
        {
            IngredientProcessResult.None,
            IngredientProcessResult.SplitTop,
            IngredientProcessResult.SplitBottom,
            IngredientProcessResult.SplitLeft,
            IngredientProcessResult.SplitRight
        };

    /// <summary>
    /// Sorts by descending stock, because it compares b's count against a's. An ingredient with 12
    /// unprocessed units in storage sorts before one with 3.
    /// </summary>
    private struct StockComparer : IComparer<Ingredient>
    {
        public NativeArray<Entity> storageEntities;
        public int Compare(Ingredient a, Ingredient b)
        {
            InventoryUnit aUnit = InventoryUnit.MakeIngredient(a.Id, Array.Empty<IngredientProcessResult>());
            InventoryUnit bUnit = InventoryUnit.MakeIngredient(b.Id, Array.Empty<IngredientProcessResult>());
            return Inventory.GetNumUnitsInInventories(bUnit, storageEntities).CompareTo(Inventory.GetNumUnitsInInventories(aUnit, storageEntities));
        }
    }
    
    public AutoAlchemist()
    {
        _cauldron = new AlchemyCauldron();
    }

    public List<Ingredient> FindIngredients(Guid recipeId, HashSet<Guid> availableIngredients)
    {
        List<Ingredient> result = new List<Ingredient>();
        
        Database.PotionRecipe recipe = Database.GetItem<Database.PotionRecipe>(recipeId);
        
        List<Ingredient> effectIngredients = new List<Ingredient>();
        List<Ingredient> elementIngredients = new List<Ingredient>();
        foreach (Guid id in availableIngredients)
        {
            Database.Ingredient ingredient = Database.GetItem<Database.Ingredient>(id);
            if (ingredient.Effects.Contains(recipe.Effect))
                effectIngredients.Add(new Ingredient(id, Array.Empty<IngredientProcessResult>()));
            if (ingredient.Effects.Contains(recipe.Element))
                elementIngredients.Add(new Ingredient(id, Array.Empty<IngredientProcessResult>()));
        }

        if (effectIngredients.Count == 0 || elementIngredients.Count == 0)
            return result;

        // Stock is counted over the entities currently matched by the delivery system's warehouse
        // query.
        EntityQuery warehouseInventoriesQuery =
            World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().warehouseInventoriesQuery;
        StockComparer stockComparer = new()
        {
            storageEntities = warehouseInventoriesQuery.ToEntityArray(Allocator.Temp)
        };
        
        effectIngredients.Sort(stockComparer);
        elementIngredients.Sort(stockComparer);
        
        _cauldron.AddIngredient(effectIngredients[0], float2.zero);

        Ingredient resultingElementIngredient = new Ingredient();
        float resultPotency = 0;
        foreach (Ingredient element in elementIngredients)
        {
            if (element.Id == effectIngredients[0].Id)
                continue; // the cauldron holds one of each ingredient
            foreach (IngredientProcessResult process in _processes)
            {
                // Each variant holds at most one set bit, at the index given by the enum value;
                // None leaves the field empty.
                BitField32 processes = new();
                if (process != IngredientProcessResult.None)
                    processes.SetBits((int)process, true);
                Ingredient currentTestIngredient = new Ingredient(element.Id, processes);
                _cauldron.AddIngredient(currentTestIngredient, float2.zero);
                // Keeps the strongest variant of this element; a variant yielding another recipe
                // or no higher potency is discarded.
                if (_cauldron.Recipe.RecipeId == recipeId && _cauldron.Recipe.Potency > resultPotency)
                {
                    resultingElementIngredient = currentTestIngredient;
                    resultPotency = _cauldron.Recipe.Potency;
                }
                _cauldron.RemoveIngredient(currentTestIngredient);
            }
            
            // The search stops at the first element in stock order that has any working variant.
            // If X works at potency 0.4 and a less stocked Y would reach 0.9, X is returned.
            if (resultPotency > 0)
                break;
        }

        // Emptying the cauldron here lets the next call start from the same state.
        _cauldron.RemoveIngredient(effectIngredients[0]);

        if (resultPotency > 0)
        {
            result.Add(effectIngredients[0]);
            result.Add(resultingElementIngredient);
        }
        return result;
    }
}
