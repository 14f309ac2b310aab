/*
 * Marks each prefab passed to ConvertObjects as an entity prefab during GameObject conversion.
 * ConvertObjects must be called first, since both DeclareReferencedPrefabs and Convert read
 * _prefabs. Declaring the prefabs lets GetPrimaryEntity resolve them; Convert then adds
 * EntityPrefab with the name and optional Guid, a DebugName suffixed "Prefab", and RequiredDLC
 * unless it is -1.
 */
using System.Collections.Generic;
using System.Linq;

using Unity.Collections;
using Unity.Entities;

using UnityEngine;

public class EntityPrefabConverter : MonoBehaviour, IDeclareReferencedPrefabs, IConvertGameObjectToEntity
{
    List<AssetManager.ConvertObject> _prefabs;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        foreach (var p in _prefabs)
        {
            var prefabEntity = conversionSystem.GetPrimaryEntity(p.obj);
            var ep = new EntityPrefab { PrefabName = p.obj.name };
            var id = p.obj.GetComponent<EntityPrefabId>();
            // Without an EntityPrefabId component, Id keeps its default value.
            if (id != null)
            {
                ep.Id = id.Id;
            }

            dstManager.AddComponentData(prefabEntity, ep);
            dstManager.AddComponentData(prefabEntity, new DebugName { Value = p.obj.name + "Prefab" });
            if (p.requiredDLC != -1)
                dstManager.AddComponentData(prefabEntity, new RequiredDLC { DLC = p.requiredDLC });
        }

        // The converter's own entity is removed, leaving only the prefab entities.
        dstManager.DestroyEntity(entity);
    }

    public void DeclareReferencedPrefabs(List<GameObject> referencedPrefabs)
    {
        referencedPrefabs.AddRange(_prefabs.Select(p => p.obj));
    }

    public void ConvertObjects(List<AssetManager.ConvertObject> objects)
    {
        _prefabs = objects;
    }
}
