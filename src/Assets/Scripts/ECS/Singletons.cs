using System.Collections.Generic;
using Unity.Entities;

/// <summary>
/// This class wraps all the EntityQueries needed to get global singleton components in one entity, plus caches those queries once
/// they are created. Use this as a convenient way to manage the EntityQueries of frequently-accessed singleton components
/// </summary>
public class Singletons
{
    public Dictionary<ComponentType, EntityQuery> entityQueries = new Dictionary<ComponentType, EntityQuery>();

    /// <summary>
    /// Disposes every cached query. Cached queries stay bound to the world that was default when
    /// they were created.
    /// </summary>
    public void ResetQueries()
    {
        foreach (var query in entityQueries.Values)
        {
            query.Dispose();
        }
        entityQueries.Clear();
    }
    
    /// <summary>
    /// Each query is created on first use against the default injection world and reused
    /// afterwards.
    /// </summary>
    public void EnsureQuery(ComponentType type)
    {
        if (!entityQueries.ContainsKey(type))
        {
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var entityQuery = entityManager.CreateEntityQuery(type);
            entityQueries.Add(type, entityQuery);
        }
    }

    public Entity GetEntity<T>() where T : unmanaged, IComponentData
    {
        var type = ComponentType.ReadOnly<T>();
        EnsureQuery(type);

        // A missing singleton gives Entity.Null instead of throwing.
        if (entityQueries[type].IsEmpty)
        {
            return Entity.Null;
        }

        return entityQueries[type].GetSingletonEntity();
    }

    public T Get<T>() where T : unmanaged, IComponentData
    {
        var type = ComponentType.ReadOnly<T>();
        EnsureQuery(type);

        if (entityQueries[type].IsEmpty)
        {
            // A missing singleton gives a default-initialised T instead of throwing.
            return new T();
        }

        return entityQueries[type].GetSingleton<T>();
    }

    public void Set<T>(T data) where T : unmanaged, IComponentData
    {
        var type = ComponentType.ReadOnly<T>();
        EnsureQuery(type);

        // There is no emptiness check here, so SetSingleton throws unless exactly one entity
        // matches.
        entityQueries[type].SetSingleton(data);
    }
}
