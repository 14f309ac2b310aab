/*
 * ECS component tracking an item's phase, progress, current and previous block indices and task
 * priority; the empty nested Operating struct is a tag component.
 */
using System;
using Unity.Entities;

public struct MultiPhaseEquipment : IComponentData
{
	public struct Operating : IComponentData
	{
	}

	public bool CanSplitWork;
	public Guid ItemId;
	public int Phase;
	public float Progress;
	public int CurrentBlockIndex;
	public int PreviousBlockIndex;
	public float TaskPriority;
}
