using Unity.Entities;

// Marks a room under construction that has its construction overlay shown.
public struct RoomUnderConstructionState : ISystemStateComponentData { }
