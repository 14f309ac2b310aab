/*
 * An empty tag component; an entity either carries it or not.
 */
using Unity.Entities;

public struct RoomContentsChanged : IComponentData
{
}
