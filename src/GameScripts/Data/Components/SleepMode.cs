/*
 * A tag with no fields; only having it or not matters.
 */
using Unity.Entities;

public struct SleepMode : IComponentData
{
}
