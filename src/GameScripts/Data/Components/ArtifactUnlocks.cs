/*
 * Carries no fields; whether an entity has it is the only information.
 */
using Unity.Entities;

public struct ArtifactUnlocks : IComponentData
{
}
