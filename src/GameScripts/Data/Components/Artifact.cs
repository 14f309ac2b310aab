/*
 * An empty tag component: it holds no data, only its presence counts.
 */
using Unity.Entities;

public struct Artifact : IComponentData
{
}
