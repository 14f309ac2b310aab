/*
 * An empty tag component; only whether an entity has it counts.
 */
using Unity.Entities;

public struct PlannedForConstruction : IComponentData
{
}
