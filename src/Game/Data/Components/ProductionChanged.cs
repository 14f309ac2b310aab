/*
 * ECS component carrying the machine entity that a production change refers to.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct ProductionChanged : IComponentData
{
	public Entity MachineEntity;
}
