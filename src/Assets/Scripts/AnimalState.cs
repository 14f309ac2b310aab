/*
 * Stores the last and next spawn times for birds and for moles in one component.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct AnimalState : IComponentData
{
    public float LastBirdSpawnTime;
    public float NextBirdSpawnTime;
    public float LastMoleSpawnTime;
    public float NextMoleSpawnTime;
}
