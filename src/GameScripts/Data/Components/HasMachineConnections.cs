/*
 * An empty component: an entity's having it is all it carries.
 */
using Unity.Entities;

public struct HasMachineConnections : IComponentData
{
}
