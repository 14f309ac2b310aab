using Unity.Entities;

// Tag: the content's variants differ by their sprite.
public struct PrefabSpriteVariant : IComponentData { }
