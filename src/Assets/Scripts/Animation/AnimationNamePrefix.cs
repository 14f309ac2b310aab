/*
 * Gives an entity one 64-byte fixed-string prefix, hidden from generated properties.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Properties;

public struct AnimationNamePrefix : IComponentData
{
    [DontCreateProperty]
    public FixedString64 Prefix;
}
