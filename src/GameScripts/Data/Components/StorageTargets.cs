/*
 * Holds no data; its presence alone marks the entity carrying it.
 */
using Unity.Entities;

public struct StorageTargets : IComponentData
{
}
