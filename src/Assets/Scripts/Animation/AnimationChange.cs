/*
 * Describes a requested animation update for a target entity; Flags selects which parts to apply,
 * and the other fields carry the names, flip, carry state, attachments and sorting values they
 * use.
 */
using System;
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Each member is a distinct power of two, so members combine with | and are tested with &amp;;
/// None (0) means nothing is set.
/// </summary>
[Flags]
public enum AnimationUpdateFlags
{
    None = 0,
    Animation = 1,
    Skin = 2,
    FadeOut = 4,
    FadeIn = 8,
    ForceUpdate = 16,
    Initialize = 32,
    DisableSortingGroup = 64,
    EnableSortingGroup = 128,
    NoLoop = 256,
    AdjustSortingGroup = 512,
    SetSorting = 1024,
    RestoreSorting = 2048,
    RebuildSkin = 4096,
    SetAttachments = 8192,
}

public struct AnimationChange : IComponentData
{
    public Entity Entity;
    public AnimationUpdateFlags Flags;
    public FixedString64 Animation;
    public FixedString64 StartAnimation;
    public bool HorizontalFlip;
    public bool IsCarrying;
    public float Value;
    public Entity BottleAttachment;
    public Entity ThrowAttachment;
    public FixedString64 SpriteAttachment;
    public FixedString64 SortingGroup;
    public int SortingOrder;
}
