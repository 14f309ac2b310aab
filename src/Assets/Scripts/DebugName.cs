/*
 * Stores a fixed-length name string for an entity, hidden from generated properties.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Properties;

public struct DebugName : IComponentData
{
    [DontCreateProperty]
    public FixedString64 Value;
}
