/*
 * Holds three 3D offsets on one component: a default anchor offset and two numbered ones.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct AnimationAnchor : IComponentData
{
    public float3 AnchorOffset;
    public float3 Anchor1Offset;
    public float3 Anchor2Offset;
}
