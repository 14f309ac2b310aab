/*
 * ECS component holding an integer workload bonus value.
 */
using Unity.Entities;

public struct OperatorWorkloadBonus : IComponentData
{
	public int Value;
}
