/*
 * Holds no fields; it marks an entity simply by being there.
 */
using Unity.Entities;

public struct MoveNPCToSafePlace : IComponentData
{
}
