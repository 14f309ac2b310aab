/*
 * Buffer element holding one machine entity, so an entity can list many machines.
 */
using Unity.Entities;

public struct ConnectedMachine : IBufferElementData
{
    public Entity Machine;
}
