/*
 * Carries no fields; only whether an entity carries it counts.
 */
using Unity.Entities;

public struct VIPEventList : IComponentData
{
}
