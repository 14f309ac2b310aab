using Unity.Entities;

// Marks room content under construction; a state component, so it is taken off before the entity is destroyed.
public struct RoomContentUnderConstructionState : ISystemStateComponentData { }
