/*
 * Links an entity to the work order entity for its construction.
 */
using Unity.Entities;

public struct ConstructionOrdered : IComponentData
{
    public Entity WorkOrder;
}
