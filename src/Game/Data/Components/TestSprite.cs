/*
 * ECS component storing a sprite's initial position as a float3.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

public struct TestSprite : IComponentData
{
    public float3 InitialPosition;
}
