/*
 * A timed customer reaction: a duration, a text key and two value strings, none of which gets a
 * generated property.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Properties;

public struct CustomerReaction : IComponentData
{
    public float Duration;
    [DontCreateProperty]
    public FixedString64 TextKey;
    [DontCreateProperty]
    public FixedString64 Value;
    [DontCreateProperty]
    public FixedString64 Value2;
}
