/*
 * An empty tag component; its presence is all it carries.
 */
using Unity.Entities;

public struct WorkOrderList : IComponentData
{
}
