/*
 * Hub component with a bot count, an empty Initialized tag, and an ActiveBot buffer element that
 * lists bot entities.
 */
using Unity.Entities;

public struct DeliveryBotHub : IComponentData
{
    public struct Initialized : IComponentData
    {
    }

    public int NumBots;

    public struct ActiveBot : IBufferElementData
    {
        public Entity Bot;
    }
}
