/*
 * Carries no data; its presence on an entity is the whole message.
 */
using Unity.Entities;

public struct PlayerProduct : IComponentData
{
}
