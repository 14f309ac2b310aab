/*
 * ECS component storing the integer DLC identifier that an entity requires.
 */
using Unity.Entities;

public struct RequiredDLC : IComponentData
{
	public int DLC;
}
