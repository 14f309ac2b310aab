using Unity.Entities;
using Unity.Mathematics;

public struct WorkerActionRest : IComponentData
{
	public struct Finished : IComponentData
	{
	}

	public struct Started : IComponentData
	{
	}

	public Entity Room; //Room being used to rest
	public float RecoveryRate;
	public RestState State;
	public Entity TargetItem; //item that is used to rest (bed)
	public float3 TargetPosition;
	public float MoveSpeed;

	/// <summary>
	/// Moving comes before Active; None is 0, so new rests start at None.
	/// </summary>
	public enum RestState
	{
		None,
		Moving,
		Active,
		Finishing,
		Finished
	}
}
