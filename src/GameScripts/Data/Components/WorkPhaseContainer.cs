/*
 * Holds no data; an entity either has this tag or not.
 */
using Unity.Entities;

public struct WorkPhaseContainer : IComponentData
{
}
