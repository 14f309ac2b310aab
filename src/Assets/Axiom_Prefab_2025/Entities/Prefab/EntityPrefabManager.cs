/*
 * Keeps a master copy of each entity carrying EntityPrefab in a separate prefab world, copies them
 * into the default world, and indexes those copies by prefab name and by Guid. Initialize must run
 * first: it moves the matching entities out of the default world, creates both maps and then
 * copies the prefabs back. CopyPrefabsToDefaultWorld can run again later to rebuild the copies and
 * maps, and both lookups return entities from the default world. Instance numbers come from
 * per-Guid and per-RoomType counters kept on GameManager.AssetManager.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

public class EntityPrefabManager
{
    private static World _prefabWorld;
    private static Dictionary<string, Entity> _prefabMap;
    private static Dictionary<Guid, Entity> _prefabIdMap;
    
    public static void Initialize()
    {
        Debug.Log("EntityPrefabManager.Initialize");
            
        // create a new world to hold prefabs
        _prefabWorld = new World("Prefab World", WorldFlags.Simulation);
        
        // Move all Entity Prefabs into prefab world (emptying default world)
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Prefab-tagged and disabled entities are skipped by queries by default, so both options
        // are needed or those entities would stay behind in the default world.
        EntityQuery prefabQuery = manager.CreateEntityQuery(new EntityQueryDesc
        {
            Options = EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities,
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<EntityPrefab>()
            }
        });
        // The move removes the matched entities from the default world, leaving only the copies
        // made below.
        _prefabWorld.EntityManager.MoveEntitiesFrom(manager, prefabQuery);
        prefabQuery.Dispose();
        
        _prefabMap = new Dictionary<string, Entity>();
        _prefabIdMap = new Dictionary<Guid, Entity>();
        
        // The maps are created before this call because it clears and refills them.
        CopyPrefabsToDefaultWorld();
    }

    public static void Shutdown()
    {
        _prefabWorld.Dispose();
    }

    public static World GetPrefabWorld()
    {
        return _prefabWorld;
    }
    
    public static string GetInstanceName(Entity entity)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var entityPrefab = entityManager.GetComponentData<EntityPrefab>(entity);
          
        // For example, if the localized text is "Door" and the PrefabInstanceId is 3, the result
        // is "Door 3"; without that component only the localized text is returned.
        string name = Localize.GetText(entityPrefab.PrefabName.ToString() + "/Name");
        if (entityManager.HasComponent<PrefabInstanceId>(entity))
        {
            int id = entityManager.GetComponentData<PrefabInstanceId>(entity).Id;
            name = name + " " + id;
        }

        return name;
    }
    
    public static Entity GetPrefab(string name)
    {
        // An unknown name leaves prefab at its default, so Entity.Null is returned rather than an
        // exception.
        _prefabMap.TryGetValue(name, out Entity prefab);
        return prefab;
    }
    
    public static Entity GetPrefab(Guid id)
    {
        _prefabIdMap.TryGetValue(id, out Entity prefab);
        return prefab;
    }

    public static NativeArray<Entity> GetPrefabs(ComponentType type)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Requiring Prefab limits the result to prefab entities; the array is Persistent, so the
        // caller owns it and must Dispose it.
        EntityQuery prefabQuery = entityManager.CreateEntityQuery(new ComponentType[] { type, ComponentType.ReadOnly<Prefab>() });
        NativeArray<Entity> prefabs = prefabQuery.ToEntityArray(Allocator.Persistent);
        prefabQuery.Dispose();
        return prefabs;
    }

    public static int GetNextInstanceId(Guid prefabId)
    {
        Dictionary<Guid, int> idDict = GameManager.AssetManager.PrefabInstanceIds;
        // A missing key leaves id at 0, so the first call for a prefab returns 1 and stores that
        // as the new counter.
        idDict.TryGetValue(prefabId, out int id);
        id++;
        idDict[prefabId] = id;
        return id;
    }
    
    public static int GetNextInstanceId(RoomType type)
    {
        Dictionary<RoomType, int> idDict = GameManager.AssetManager.RoomTypeIds;
        idDict.TryGetValue(type, out int id);
        id++;
        idDict[type] = id;
        return id;
    }

    public static void CopyPrefabsToDefaultWorld()
    {
        EntityManager sourceEntityManager = _prefabWorld.EntityManager;
        
        // UniversalQuery takes every entity in the prefab world, not only those with EntityPrefab.
        var query = sourceEntityManager.UniversalQuery;
        var prefabs = query.ToEntityArray(Allocator.TempJob);
        foreach (var prefab in prefabs)
        {
            var prefabData = sourceEntityManager.GetComponentData<EntityPrefab>(prefab);
        }
        
        var destinationEntityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        NativeArray<Entity> newEntities = new NativeArray<Entity>(prefabs.Length, Allocator.TempJob);
        // newEntities receives the copies in the same order as prefabs.
        destinationEntityManager.CopyEntitiesFrom(_prefabWorld.EntityManager, prefabs, newEntities);
        
        // Clearing lets repeated calls rebuild the maps; Add throws if two copies share a name or
        // a non-empty Guid.
        _prefabMap.Clear();
        _prefabIdMap.Clear();
        foreach (var prefab in newEntities)
        {
            var entityPrefab = destinationEntityManager.GetComponentData<EntityPrefab>(prefab);
            _prefabMap.Add(entityPrefab.PrefabName.ToString(), prefab);
            // Prefabs with Guid.Empty can only be found by name.
            if (entityPrefab.Id != Guid.Empty)
            {
                _prefabIdMap.Add(entityPrefab.Id, prefab);    
            }
        }
        Debug.Log($"Copied {newEntities.Length} entity prefabs");
        
        prefabs.Dispose();
        newEntities.Dispose();
        
    }
}
