/*
 * Holds no fields; only whether an entity has it counts.
 */
using Unity.Entities;

public struct RoomBuilt : IComponentData
{
}
