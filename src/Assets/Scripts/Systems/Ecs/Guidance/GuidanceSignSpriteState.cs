using Unity.Entities;

// Marks a guidance sign whose sprite is up to date; taken off to have the sprite redrawn.
public struct GuidanceSignSpriteState : ISystemStateComponentData { }
