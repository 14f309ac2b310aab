/*
 * ECS component that records a furniture entity's content type; InstantiateFurniture only forwards
 * to EntityPrefab.InstantiateGeneric.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

public struct Furniture : IComponentData
{
	public RoomContentType ContentType;
	
	
	public static Entity InstantiateFurniture(Entity prefab, RoomContentType contentType, Vector3Int tilePosition, Entity room)
	{
		return EntityPrefab.InstantiateGeneric(prefab, contentType, tilePosition, room);
	}
}
