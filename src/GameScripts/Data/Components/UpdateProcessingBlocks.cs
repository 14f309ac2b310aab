/*
 * An empty component: an entity either has this tag or not.
 */
using Unity.Entities;

public struct UpdateProcessingBlocks : IComponentData
{
}
