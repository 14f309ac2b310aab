/*
 * System state component holding the animation, flip, carry, sorting and completion values for an
 * entity; as ISystemStateComponentData it stays after the entity is destroyed, until removed.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Properties;
using UnityEngine;

public struct AnimationSystemState : ISystemStateComponentData
{
    [DontCreateProperty]
    public FixedString64 Animation;
    
    public bool HorizontalFlip;
    public bool IsCarrying;
    public int SortingOrder;
    public bool DisableSortingGroup;
    public bool IsComplete;
    public int PrefabSpawnIndex;
    
    [DontCreateProperty]
    public FixedString64 DefaultSortingGroup;
    public int DefaultSortingOrder;
}
