/*
 * Tracks how many of each artifact the player owns and how many are still free to place. The
 * counts live in a dynamic buffer of ArtifactUnlock entries on one entity tagged ArtifactUnlocks,
 * and the inventory methods fetch that entity through GameManager.Singletons and look entries up
 * by prefab Guid. AddToInventory and RemoveFromInventory raise or lower the owned amount.
 * GetNumAvailable subtracts the artifact entities currently placed in the world. Every method
 * works on the default world's EntityManager.
 */
using System;
using System.Collections.Generic;
using static Database;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

public class Artifacts
{
    /// <summary>
    /// GetNumOwned, GetNumAvailable, AddToInventory and RemoveFromInventory all read the
    /// ArtifactUnlock buffer from the ArtifactUnlocks entity, so that entity must have been set up
    /// here first.
    /// </summary>
    public static void Initialize(Entity entity)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        entityManager.AddComponent<ArtifactUnlocks>(entity);
        entityManager.AddBuffer<ArtifactUnlock>(entity);
        entityManager.AddComponentData(entity, new DebugName { Value = "Artifacts" });
    }

    /// <summary>
    /// Maps each seed artifact prefab id to a total owned count. The count is the unlocked amount
    /// from GetNumOwned plus one for each Cultivator whose ArtifactId matches that prefab. An id
    /// with no unlocked amount can still appear through the cultivator pass. For example, an id
    /// with MaxAmount 2 that is held by one cultivator maps to 3.
    /// </summary>
    public static Dictionary<Guid,int> GetOwnedSeedArtifacts()
    {
        var dict = new Dictionary<Guid,int>();
        
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        var query = entityManager.CreateEntityQuery(typeof(SeedArtifact), typeof(EntityPrefab),typeof(Prefab));
        var seedArtifactComponents = query.ToComponentDataArray<SeedArtifact>(Allocator.TempJob);
        // Both arrays come from the same query, so index i refers to the same prefab entity in
        // each. Including Prefab in the query restricts it to prefab entities.
        var prefabComponents = query.ToComponentDataArray<EntityPrefab>(Allocator.TempJob);

        for (int i = 0; i < seedArtifactComponents.Length; i++)
        {
            int amount = GetNumOwned(prefabComponents[i].Id);
            if (amount > 0)
            {
                dict.TryGetValue(prefabComponents[i].Id, out var totalAmount);
                dict[prefabComponents[i].Id] = totalAmount + amount;
            }
        }

        seedArtifactComponents.Dispose();
        // prefabComponents is kept past this point because the cultivator pass below matches
        // against it; it is disposed at the end.
        query.Dispose();
        
        //find in activated artifacts
        query = entityManager.CreateEntityQuery(typeof(Cultivator));
        var cultivatorComponents = query.ToComponentDataArray<Cultivator>(Allocator.TempJob);
        foreach (var cultivatorComponent in cultivatorComponents)
        {
            if (cultivatorComponent.ArtifactId != Guid.Empty)
            {
                for (int i = 0; i < prefabComponents.Length; i++)
                {
                    if (prefabComponents[i].Id == cultivatorComponent.ArtifactId)
                    {
                        dict.TryGetValue(prefabComponents[i].Id, out var totalAmount);
                        dict[prefabComponents[i].Id] = totalAmount + 1;
                    }
                }
            }
        }
        cultivatorComponents.Dispose();
        prefabComponents.Dispose();
        query.Dispose();
        
        return dict;
    }

    /// <summary>
    /// Returns MaxAmount of the first buffer entry with this id, or 0 when the id has never been
    /// added.
    /// </summary>
    public static int GetNumOwned(Guid id)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var artifactEntity = GameManager.Singletons.GetEntity<ArtifactUnlocks>();
        var artifactBuffer = entityManager.GetBuffer<ArtifactUnlock>(artifactEntity);
        int maxAmount = 0;
        foreach (var entry in artifactBuffer)
        {
            if (entry.Id == id)
            {
                maxAmount = entry.MaxAmount;
                break;
            }
        }

        return maxAmount;
    }

    public static int GetNumAvailable(Guid id)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var artifactEntity = GameManager.Singletons.GetEntity<ArtifactUnlocks>();
        var artifactBuffer = entityManager.GetBuffer<ArtifactUnlock>(artifactEntity);
        int maxAmount = 0;
        foreach (var entry in artifactBuffer)
        {
            if (entry.Id == id)
            {
                maxAmount = entry.MaxAmount;
                break;
            }
        }

        // With nothing owned there is nothing available, so the placement query is skipped.
        if (maxAmount == 0)
            return 0;
        
        //count how many are placed
        var query = entityManager.CreateEntityQuery(new EntityQueryDesc[]
        {
            new EntityQueryDesc
            {
                All = new[] {ComponentType.ReadOnly<Artifact>(), ComponentType.ReadOnly<EntityPrefab>()},
                None = new[] {ComponentType.ReadOnly<RoomContent.Removed>()}
            }
        });

        var artifactComponents = query.ToComponentDataArray<EntityPrefab>(Allocator.TempJob);

        int numPlaced = 0;
        foreach (var artifactComponent in artifactComponents)
        {
            if (artifactComponent.Id == id)
            {
                numPlaced += 1;
            }
        }
        artifactComponents.Dispose();
        query.Dispose();

        // The result is floored at zero. With MaxAmount 3 and 2 placed this returns 1; with
        // MaxAmount 3 and 5 placed it returns 0.
        return math.max(maxAmount - numPlaced,0);
    }
    
    /// <summary>
    /// A limit of 0 means no cap. An existing entry is updated in place and clamped to the range 0
    /// to limit: MaxAmount 4 plus 3 with limit 5 gives 5, and a negative amount cannot push it
    /// below 0. A new id gets an entry clamped the same way. The method returns the resulting
    /// MaxAmount.
    /// </summary>
    public static int AddToInventory(Guid id, int amount, int limit)
    {
        if (limit == 0)
        {
            limit = int.MaxValue;
        }
        
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var artifactEntity = GameManager.Singletons.GetEntity<ArtifactUnlocks>();
        var artifactBuffer = entityManager.GetBuffer<ArtifactUnlock>(artifactEntity);
        for (int i=0; i< artifactBuffer.Length;i++)
        {
            ArtifactUnlock entry = artifactBuffer[i];
            if (entry.Id == id)
            {
                entry.MaxAmount = math.clamp(entry.MaxAmount + amount,0, limit);
                artifactBuffer[i] = entry;
                return artifactBuffer[i].MaxAmount;
            }
        }

        amount = math.clamp(amount,0, limit);
        // The first-unlock time is recorded only when the id is new; later calls keep it.
        float currentTime = GameManager.Singletons.Get<GameTime>().Time;
        artifactBuffer.Add(new ArtifactUnlock { Id = id, MaxAmount = amount, FirstUnlockTime = currentTime });
        
        // Potion unlocks are refreshed only when a new artifact entry is created, not when an
        // existing amount changes.
        CustomerKeyPotions.UpdatePotionUnlocks(false);
        
        return amount;
    }

    /// <summary>
    /// Lowers MaxAmount with a floor of 0, and the entry stays in the buffer even at 0. Returns the
    /// new amount, or 0 if the id has no entry.
    /// </summary>
    public static int RemoveFromInventory(Guid id, int amount)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var artifactEntity = GameManager.Singletons.GetEntity<ArtifactUnlocks>();
        var artifactBuffer = entityManager.GetBuffer<ArtifactUnlock>(artifactEntity);
        for (int i = 0; i < artifactBuffer.Length; i++)
        {
            ArtifactUnlock entry = artifactBuffer[i];
            if (entry.Id == id)
            {
                entry.MaxAmount = math.max(entry.MaxAmount - amount, 0);
                artifactBuffer[i] = entry;
                return artifactBuffer[i].MaxAmount;
            }
        }

        return 0;
    }

    /// <summary>
    /// Reverse lookup over seedToIngredientMap: returns the prefab name of the first seed, in
    /// dictionary enumeration order, that maps to this ingredient, or null when none does.
    /// </summary>
    public static string GetSeedArtifactForIngredient(Guid ingredientId)
    {
        var seedDatabase = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>();
        foreach (var entry in seedDatabase.seedToIngredientMap)
        {
            if (entry.Value == ingredientId)
            {
                var artifactEntity = EntityPrefabManager.GetPrefab(entry.Key);

                var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                var prefabComponent = entityManager.GetComponentData<EntityPrefab>(artifactEntity);
                return prefabComponent.PrefabName.ToString();
            }
        }

        return null;
    }
}
