using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// Both targets are stored; an unset TargetEntity is Entity.Null.
/// </summary>
public struct NPCTaskMove : IComponentData
{
	public Entity TargetEntity; //entity to move to
	public float3 TargetPosition; //location to move to
}
