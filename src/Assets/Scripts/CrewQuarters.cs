/*
 * Component storing the capacity of a crew quarters entity.
 */
using Unity.Entities;

public struct CrewQuarters : IComponentData
{
    public int Capacity;
}
