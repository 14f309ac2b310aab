/*
 * Dynamic buffer element that holds one unlocked research Guid per entry.
 */
using System;
using Unity.Entities;
using UnityEngine;

public struct UnlockedResearchItem : IBufferElementData
{
    public Guid Id;
}
