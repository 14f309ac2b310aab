using Unity.Entities;

// Event: production schematics need their processing machines filled in again.
public struct UpdateProductionSchematics : IComponentData
{
}
