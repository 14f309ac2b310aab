/*
 * Carries no data; it marks an entity simply by being present.
 */
using Unity.Entities;

public struct RoomGraphUpdated : IComponentData
{
}
