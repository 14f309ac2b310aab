/*
 * Keeps a Guid-keyed map from unit ids to their entity and name, held by InitializeInventorySystem
 * in the default world. Each entry is mirrored as an InventorySKU component on the entity itself.
 * Registering issues a fresh Guid, adds the map entry and tags the entity. Renaming replaces both
 * the component and the entry, and unregistering destroys the entity and drops the entry. After a
 * save loads, Reload rebuilds the map from every entity carrying InventorySKU, so the map then
 * matches the components.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public class InventoryDatabase
{
    public InventoryDatabase()
    {
        // Hooking the save manager here means every load triggers OnAfterLoad, which rebuilds the
        // map.
        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
    }

    public void Cleanup()
    {
    }

    #region Unit

    /// <summary>
    /// A new random Guid is issued on each call, so registering the same entity twice produces two
    /// separate map entries.
    /// </summary>
    public Guid RegisterUnit(Entity entity, IInventoryItem unit, string unitName)
    {
        Guid id = Guid.NewGuid();
        var database = GetDatabase();
        database.Add(id, new InventoryDatabaseEntry { entity = entity, name = unitName });
        
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        entityManager.AddComponentData<InventorySKU>(entity, new InventorySKU() { Id = id, Name = unitName });
        Debug.Log("*** REGISTER " + entity + " " + id);
        return id;
    }

    /// <summary>
    /// Ids not in the map are ignored. Destroying the entity also takes its InventorySKU with it.
    /// </summary>
    public void UnregisterUnit(Guid id)
    {
        var database = GetDatabase();
        if (database.TryGetValue(id, out var entry))
        {
            World.DefaultGameObjectInjectionWorld.EntityManager.DestroyEntity(entry.entity);
            database.Remove(id);
        }
    }

    /// <summary>
    /// Both the component and the map entry change, so a later Reload, which reads the components,
    /// yields the new name. The entry is removed before being re-added because NativeHashMap.Add
    /// rejects a key that is already present.
    /// </summary>
    public void ChangeName(Guid id, string name)
    {
        var database = GetDatabase();
        if (database.TryGetValue(id, out var entry))
        {
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            entityManager.RemoveComponent<InventorySKU>(entry.entity);
            entityManager.AddComponentData<InventorySKU>(entry.entity, new InventorySKU() { Id = id, Name = name });
            database.Remove(id);
            database.Add(id, new InventoryDatabaseEntry { entity = entry.entity, name = name });
        }
    }

    /// <summary>
    /// Returns the system's map itself rather than a copy, so changes made through it are seen by
    /// every caller. It needs the default world and InitializeInventorySystem to exist.
    /// </summary>
    public static NativeHashMap<Guid, InventoryDatabaseEntry> GetDatabase() =>
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<Inventory.InitializeInventorySystem>().InventorySKUDatabase;

    // A copy of the unit database for a job to read; the caller disposes it.
    public NativeHashMap<Guid, InventoryDatabaseEntry> GetDatabaseForJob(Allocator allocator)
    {
        // Capacity is set to the current count, so filling the copy never needs to grow it.
        var database = GetDatabase();
        var copy = new NativeHashMap<Guid, InventoryDatabaseEntry>(database.Count(), allocator);
        foreach (var entry in database)
        {
            copy.Add(entry.Key, entry.Value);
        }
        return copy;
    }

    /// <summary>
    /// An unknown id yields a default entry whose entity is Entity.Null.
    /// </summary>
    public InventoryDatabaseEntry GetUnit(Guid id)
    {
        var database = GetDatabase();
        database.TryGetValue(id, out var entry);
        return entry;
    }

    // A unit by its id (as text) or by its registered name; id is Guid.Empty when none matches.
    public InventoryDatabaseEntry GetUnit(string idOrName, out Guid id)
    {
        // The text is first parsed as a Guid. If it parses but no entry has that id, the name
        // search below still runs.
        var database = GetDatabase();
        if (Guid.TryParse(idOrName, out id) && database.TryGetValue(id, out var byId))
            return byId;

        // The name search is linear over the map and stops at the first match. With duplicate
        // names, which entry wins depends on map iteration order.
        foreach (var pair in database)
        {
            if (pair.Value.name.ToString() == idOrName)
            {
                id = pair.Key;
                return pair.Value;
            }
        }

        id = Guid.Empty;
        return default;
    }

    /// <summary>
    /// The map is cleared first, so entries whose entities no longer exist disappear.
    /// </summary>
    public void Reload()
    {
        var inventorySystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<Inventory.InitializeInventorySystem>();
        inventorySystem.InventorySKUDatabase.Clear();

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = em.CreateEntityQuery(typeof(InventorySKU));
        // Both arrays come from the same query, so index i in each refers to the same entity.
        var entities = query.ToEntityArray(Allocator.TempJob);
        var skus = query.ToComponentDataArray<InventorySKU>(Allocator.TempJob);

        for (int i = 0; i < entities.Length; i++)
        {
            // Ids must be unique across entities, since Add rejects a key that is already in the
            // map.
            inventorySystem.InventorySKUDatabase.Add(skus[i].Id,
                new InventoryDatabaseEntry
                {
                    entity = entities[i],
                    name = skus[i].Name
                });
        }

        // TempJob allocations must be disposed explicitly.
        skus.Dispose();
        entities.Dispose();
        query.Dispose();
    }

    private void OnAfterLoad(EntityManager manager)
    {
        // The reload runs on the instance held by Inventory.Database, not necessarily this one.
        Inventory.Database.Reload();
    }

    #endregion
}
