/*
 * An empty tag component; its presence on an entity is all it says.
 */
using Unity.Entities;

public struct ClientGroupsUpdated : IComponentData
{
}
