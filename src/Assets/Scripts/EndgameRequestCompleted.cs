/*
 * Event component carrying the entity of a completed endgame request.
 */
using Unity.Entities;

public struct EndgameRequestCompleted : IComponentData
{
    public Entity Entity;
}
