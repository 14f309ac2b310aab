/*
 * ECS component holding a room's position as a float3.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct RoomPosition : IComponentData
{
	public float3 Value;
}
