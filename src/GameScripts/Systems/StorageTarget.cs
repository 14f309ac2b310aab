/*
 * Keeps per-item storage limits in a StorageTarget buffer on the StorageTargets singleton entity
 * of the default world. The public entry points fetch that buffer and delegate to the SetTarget
 * overload that takes it, which updates a matching entry found by FindIndex or appends a new one.
 * SetTargets turns a dialog result into a set of items by selection mode: ingredients come from
 * GetAllIngredients, and potions come from a query over the player's potions. GetTarget reads a
 * limit back and returns 0 when an item has no entry.
 */
using System;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Each element pairs an item with its limit; entries are matched by InventoryUnit.Equals, so the
/// first equal entry wins.
/// </summary>
public struct StorageTarget : IBufferElementData
{
    public InventoryUnit Item;
    public int MaxAmount;

    // === General
    public static void SetTarget(InventoryUnit item, int amount)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Every caller going through the singleton needs the StorageTargets entity to exist and
        // hold this buffer.
        var targets = manager.GetBuffer<StorageTarget>(GameManager.Singletons.GetEntity<StorageTargets>());
        SetTarget(manager, targets, item, amount);
    }

    // === Multiple targets
    public static void SetTargets(StorageTargetDialog.Result result)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var targets = manager.GetBuffer<StorageTarget>(GameManager.Singletons.GetEntity<StorageTargets>());

        switch (result.SelectionMode)
        {
            case StorageTargetSelectionMode.Single:
            // Both modes treat result.Items as the exact list of units to update.
            case StorageTargetSelectionMode.AllSelected:
                {
                    // Set target for each selected single item
                    foreach (InventoryUnit item in result.Items)
                    {
                        SetTarget(manager, targets, item, result.Target);
                    }
                    return;
                }
            case StorageTargetSelectionMode.Ingredient:
                {
                    // Only the first item is used, so Items must hold at least one unit here.
                    SetTargetsForIngredient(manager, targets, result.Items[0], result.Target);
                    return;
                }
            case StorageTargetSelectionMode.RawIngredients:
                {
                    SetTargetsForProcessType(manager, targets, false, result.Target);
                    return;
                }
            case StorageTargetSelectionMode.ProcessedIngredients:
                {
                    SetTargetsForProcessType(manager, targets, true, result.Target);
                    return;
                }
            case StorageTargetSelectionMode.AllIngredients:
                {
                    // A default unit is passed; SetTargetsForIngredient treats an empty ItemId as
                    // matching every collected ingredient.
                    SetTargetsForIngredient(manager, targets, default, result.Target);
                    return;
                }
            case StorageTargetSelectionMode.PotionCategory:
                {
                    // The selected item's entity in Inventory.Database supplies the Potion whose
                    // Category picks the group.
                    var recipeEntity = Inventory.Database.GetUnit(result.Items[0].ItemId).entity;
                    var potion = manager.GetComponentData<Potion>(recipeEntity);
                    SetTargetsForPotions(manager, targets, potion.Category, result.Target);
                    return;
                }
            case StorageTargetSelectionMode.AllPotions:
                {
                    // PotionCategory.None makes SetTargetsForPotions skip its category filter and
                    // cover every player potion.
                    SetTargetsForPotions(manager, targets, PotionCategory.None, result.Target);
                    return;
                }
        }
    }

    private static void SetTargetsForIngredient(EntityManager manager, DynamicBuffer<StorageTarget> targets, InventoryUnit ingredient, int target)
    {
        // The set removes equal units gathered from several sources, and its TempJob allocation is
        // released at the end of the method.
        var ingredients = new NativeHashSet<InventoryUnit>(128, Allocator.TempJob);
        GetAllIngredients(manager, ingredients);

        bool anyIngredient = ingredient.ItemId == Guid.Empty;

        foreach (var item in ingredients)
        {
            // Matching compares ItemId only, so every collected unit sharing that ItemId gets the
            // target, not just the unit from the dialog.
            if (anyIngredient || item.ItemId == ingredient.ItemId)
            {
                SetTarget(manager, targets, item, target);
            }
        }

        ingredients.Dispose();
    }

    private static void SetTargetsForProcessType(EntityManager manager, DynamicBuffer<StorageTarget> targets, bool processed, int target)
    {
        var ingredients = new NativeHashSet<InventoryUnit>(128, Allocator.TempJob);
        GetAllIngredients(manager, ingredients);

        foreach (var item in ingredients)
        {
            // A Processes value of 0 counts as raw and anything else as processed; && binds
            // tighter than ||, so both halves pair the flag with its own test.
            if (!processed && item.Processes.Value == 0 || (processed && item.Processes.Value != 0))
            {
                SetTarget(manager, targets, item, target);
            }
        }

        ingredients.Dispose();
    }

    private static void SetTargetsForPotions(EntityManager manager, DynamicBuffer<StorageTarget> targets, PotionCategory category, int target)
    {
        var query = manager.CreateEntityQuery(new EntityQueryDesc[]
        {
            new EntityQueryDesc()
            {
                // Only player products without Potion.Removed are included; the same filter is
                // used in GetAllIngredients.
                All = new[] { ComponentType.ReadOnly<PlayerProduct>(), ComponentType.ReadOnly<Potion>() },
                None = new[] { ComponentType.ReadOnly<Potion.Removed>() }
            }
        });

        var potions = query.ToComponentDataArray<Potion>(Allocator.TempJob);

        foreach (var potion in potions)
        {
            if (category != PotionCategory.None && potion.Category != category)
                continue;

            // The target key is a crate unit of stack 1 built from the potion Id, so it matches
            // only entries stored in that same form.
            var unit = InventoryUnit.MakeItem(potion.Id, 1, InventoryItemType.None);
            unit.IsCrate = true;
            SetTarget(manager, targets, unit, target);
        }

        potions.Dispose();
        query.Dispose();
    }

    private static void GetAllIngredients(EntityManager manager, NativeHashSet<InventoryUnit> result)
    {
        // Ingredients that already have a target are included even when no inventory currently
        // holds them.
        var targets = manager.GetBuffer<StorageTarget>(GameManager.Singletons.GetEntity<StorageTargets>());

        foreach (var target in targets)
        {
            if (target.Item.Type == InventoryUnitType.Ingredient)
                result.Add(target.Item);
        }

        // Add ingredients found in world inventories as well
        var inventoryQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().warehouseInventoriesQuery;
        // Warehouse inventories come from the query owned by NPCDeliverItems, so that system must
        // exist in the default world.
        var inventoryEntities = inventoryQuery.ToEntityArray(Allocator.TempJob);

        foreach (var invEntity in inventoryEntities)
        {
            var invBuffer = manager.GetBuffer<InventoryUnit>(invEntity);

            foreach (var unit in invBuffer)
            {
                // Empty stacks are skipped so that only ingredients actually held add candidates.
                if (unit.StackCount > 0 && unit.Type == InventoryUnitType.Ingredient)
                {
                    result.Add(unit);
                }
            }
        }

        inventoryEntities.Dispose();

        // Add potions in recipe available from the player
        var potionsQuery = manager.CreateEntityQuery(new EntityQueryDesc[]
        {
            new EntityQueryDesc()
            {
                All = new[] { ComponentType.ReadOnly<PlayerProduct>(), ComponentType.ReadOnly<Potion>() },
                None = new[] { ComponentType.ReadOnly<Potion.Removed>() }
            }
        });

        var potions = potionsQuery.ToComponentDataArray<Potion>(Allocator.TempJob);
        foreach (var potion in potions)
        {
            // Each potion's recipe is resolved through Inventory.Database, and every unit in the
            // recipe entity's buffer is added as is.
            var recipeEntity = Inventory.Database.GetUnit(potion.RecipeId).entity;
            var items = manager.GetBuffer<InventoryUnit>(recipeEntity);
            foreach (var item in items)
            {
                result.Add(item);
            }
        }
        potions.Dispose();
        potionsQuery.Dispose();
    }

    public static void SetTarget(EntityManager manager, DynamicBuffer<StorageTarget> targets, InventoryUnit item, int amount)
    {
        // This acts as an upsert: for example, setting 50 on an item already stored at 20
        // overwrites that entry, and an unknown item is appended.
        var index = FindIndex(targets, item);
        if (index != -1)
        {
            var target = targets[index];
            target.MaxAmount = amount;
            targets[index] = target;
        }
        else
        {
            targets.Add(new StorageTarget { Item = item, MaxAmount = amount });
        }
    }

    /// <summary>
    /// Adds a configured default only when the item has no entry, so a limit already set is never
    /// overwritten.
    /// </summary>
    public static void EnsureDefaultTarget(InventoryUnit item)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var targets = manager.GetBuffer<StorageTarget>(GameManager.Singletons.GetEntity<StorageTargets>());

        if (FindIndex(targets, item) == -1)
        {
            int defaultAmount = 0;

            if (item.Type == InventoryUnitType.Ingredient)
            {
                // Ingredients choose the processed or raw default by whether Processes is
                // non-zero; every other unit type uses the potion default.
                defaultAmount = item.Processes.Value != 0 ? GameManager.Config.economy.defaultProcessedIngredientStorageTarget : GameManager.Config.economy.defaultRawIngredientStorageTarget;
            }
            else
            {
                defaultAmount = GameManager.Config.economy.defaultPotionStorageTarget;
            }

            // A zero default adds nothing, since GetTarget already reports 0 for items that have
            // no entry.
            if (defaultAmount != 0)
            {
                targets.Add(new StorageTarget { Item = item, MaxAmount = defaultAmount });
            }
        }
    }

    /// <summary>
    /// A missing entry and an explicit limit of 0 both return 0.
    /// </summary>
    public static int GetTarget(InventoryUnit item)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var targets = manager.GetBuffer<StorageTarget>(GameManager.Singletons.GetEntity<StorageTargets>());

        int index = FindIndex(targets, item);
        if (index == -1)
            return 0;
        return targets[index].MaxAmount;
    }

    /// <summary>
    /// Same lookup for callers that already hold the buffer.
    /// </summary>
    public static int GetTarget(DynamicBuffer<StorageTarget> targets, InventoryUnit item)
    {
        int index = FindIndex(targets, item);
        if (index == -1)
            return 0;
        return targets[index].MaxAmount;
    }

    /// <summary>
    /// Linear scan in buffer order; returns the first index whose item equals the argument, or -1
    /// when none does, including on an empty buffer.
    /// </summary>
    public static int FindIndex(DynamicBuffer<StorageTarget> targets, InventoryUnit item)
    {
        for (int i = 0; i < targets.Length; i++)
        {
            var target = targets[i];

            if (target.Item.Equals(item))
            {
                return i;
            }
        }

        return -1;
    }
}
