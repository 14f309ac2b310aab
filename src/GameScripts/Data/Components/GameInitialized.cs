/*
 * A tag with no data; only having it or not matters.
 */
using Unity.Entities;

public struct GameInitialized : IComponentData
{
}
