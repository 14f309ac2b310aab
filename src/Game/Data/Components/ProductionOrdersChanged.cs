/*
 * ECS component carrying the machine entity whose production orders changed.
 */
using Unity.Collections;
using Unity.Entities;

public struct ProductionOrdersChanged : IComponentData
{
	public Entity Machine;
}
