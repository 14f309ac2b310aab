/*
 * Tags decoration entities and creates decor instances through the generic entity prefab
 * instantiation.
 */
using Unity.Entities;
using UnityEngine;

public struct Decor : IComponentData
{
    public static Entity InstantiateDecor(Entity prefab, RoomContentType contentType, Vector3Int tilePosition, Entity room)
    {
        return EntityPrefab.InstantiateGeneric(prefab, contentType, tilePosition, room);
    }
}        
