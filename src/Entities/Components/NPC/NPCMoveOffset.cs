/*
 * ECS component holding a target position, speed, direction and a MoveState that defaults to None.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct NPCMoveOffset : IComponentData
{
	public MoveState State;
	public float3 TargetPosition;
	public float Speed;
	public float Direction;

	public enum MoveState
	{
		None,
		Walking,
		Finished
	}
}
