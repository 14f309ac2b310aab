/*
 * Current animation data for an entity: the update flags, animation name, flip and sorting-group
 * flags, and the previous position; KeepTimescale is an empty tag component.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Properties;
using UnityEngine;
using UnityEngine.Rendering;

public struct AnimationState : IComponentData
{
    public struct KeepTimescale : IComponentData
    {
    }

    [DontCreateProperty]
    public AnimationUpdateFlags Flags;
    
    [DontCreateProperty]
    public FixedString64 Animation;
    public bool HorizontalFlip;
    public bool DisableSortingGroup;
    public float3 PreviousPosition;
}
