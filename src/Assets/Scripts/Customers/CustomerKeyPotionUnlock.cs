/*
 * Buffer element pairing a base recipe id with the time it was unlocked.
 */
using System;
using Unity.Entities;
using Unity.Properties;

public struct CustomerKeyPotionUnlock : IBufferElementData
{
    [DontCreateProperty]
    public Guid BaseRecipeId;
    public float UnlockTime;
}
