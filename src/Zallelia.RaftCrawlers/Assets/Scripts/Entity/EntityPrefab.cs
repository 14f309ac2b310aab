/*
 * ECS component that names a converted prefab and carries its Guid. Its static helpers spawn a
 * prefab on a tile inside a room: Instantiate checks for marker components in a fixed order and
 * hands off to a type-specific factory, falling back to InstantiateGeneric, which copies, names,
 * positions and registers the entity with the room.
 */
using System;

using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Properties;
using Unity.Transforms;

using UnityEngine;

public struct EntityPrefab : IComponentData
{
    /// <summary>
    /// Left out of Unity.Properties property bags.
    /// </summary>
    [DontCreateProperty]
    public FixedString64 PrefabName;
    public Guid Id;

    /// <summary>
    /// Returns the new entity and, only for machines, storage and cultivators, the component their
    /// factory produced; every other branch returns null. The first matching check wins, so a
    /// prefab with both GrowingArtifact and Equipment.Machine is built as an artifact.
    /// </summary>
    public static (Entity, IComponentData) Instantiate(Entity prefab, Vector3 tilePosition, Entity room)
    {
        var entity = Entity.Null;
        IComponentData component = null;
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (em.HasComponent<GrowingArtifact>(prefab))
        {
            entity = GrowingArtifact.Instantiate(prefab, tilePosition, room);
        }
        else if (em.HasComponent<Equipment.Machine>(prefab))
        {
            var (machineEntity, machine) = Equipment.InstantiateMachine(prefab, tilePosition, room);
            entity = machineEntity;
            component = machine;
        }
        else if (em.HasComponent<Storage.StorageUnit>(prefab))
        {
            var (storageEntity, unit) = Storage.InstantiateStorage(prefab, tilePosition, room);
            entity = storageEntity;
            component = unit;
        }
        else if (em.HasComponent<Shop.CashRegister>(prefab))
        {
            entity = Shop.InstantiateCashRegister(prefab, tilePosition, room);
        }
        else if (em.HasComponent<Cultivator>(prefab))
        {
            var cultivator = Cultivator.InstantiateCultivator(prefab, tilePosition, room);
            entity = cultivator.Item1;
            component = cultivator.Item2;

        }
        else if (em.HasComponent<AlchemyLab>(prefab))
        {
            entity = AlchemyLab.Instantiate(prefab, tilePosition, room);
        }
        else if (em.HasComponent<PotionVaporizer>(prefab))
        {
            entity = PotionVaporizer.InstantiateVaporizer(prefab, tilePosition, room);
        }
        else
        {
            // The fallback requires ConstructionData on the prefab.
            var data = em.GetComponentData<ConstructionData>(prefab);
            entity = InstantiateGeneric(prefab, data.ContentType, tilePosition, room);            
        }

        return (entity, component);
    }

    public static Entity InstantiateGeneric(Entity prefab, RoomContentType contentType, Vector3 tilePosition, Entity room)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var e = em.Instantiate(prefab);
        // The name is read from the instance, which carries the prefab's EntityPrefab, and stored
        // as its DebugName.
        var name = em.GetComponentData<EntityPrefab>(e).PrefabName;
        em.SetComponentData(e, new DebugName { Value = name });

        var data = em.GetComponentData<ConstructionData>(prefab);

        // X is the tile base plus half the footprint width plus PlacementOffset.x; Y adds
        // PlacementOffset.y. A size of 3 with offset (0.2, 0.5) gives +1.7 and +0.5.
        em.SetComponentData(
            e,
            new Translation
            {
                Value = House.TileBaseToWorld(tilePosition)
                    + new Vector3(data.Size.x / 2f + data.PlacementOffset.x, data.PlacementOffset.y, 0)
            });
        
        // Registers the entity as room content under contentType.
        Room.AddContent(em, room, e, tilePosition, contentType);
        return e;
    }
}
