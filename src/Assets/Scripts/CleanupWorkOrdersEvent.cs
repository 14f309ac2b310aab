/*
 * Event component naming the machine entity whose work orders it refers to.
 */
using Unity.Entities;

public struct CleanupWorkOrdersEvent : IComponentData
{
    public Entity MachineEntity;
}
