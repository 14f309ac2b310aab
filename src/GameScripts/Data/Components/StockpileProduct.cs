/*
 * An empty tag component; whether an entity has it is the information.
 */
using Unity.Entities;

public struct StockpileProduct : IComponentData
{
}
