/*
 * ECS component naming the machine a worker operates and its OperationState; the empty nested
 * Started and Finished structs act as tag components.
 */
using Unity.Entities;

public struct WorkerActionOperate : IComponentData
{
	public struct Finished : IComponentData
	{
	}

	public struct Started : IComponentData
	{
	}

	public Entity Machine; //machine the npc is using
	public OperationState State;

	public enum OperationState
	{
		None,
		Starting,
		Working,
		Canceled,
		Stopping,
		Stopped
	}
}
