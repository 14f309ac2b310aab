/*
 * An empty tag component: having it or not is all it tells.
 */
using Unity.Entities;

public struct ResearchItems : IComponentData
{
}
