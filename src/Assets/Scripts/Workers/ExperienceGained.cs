/*
 * Event component carrying a worker entity and the amount of experience gained.
 */
using Unity.Entities;

public struct ExperienceGained : IComponentData
{
    public Entity Worker;
    public int Experience;
}
