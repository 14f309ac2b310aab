/*
 * Buffer element for one fame contribution: its type, value, customer group, remaining time,
 * reason text key and item id; FameType lists the sources.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Properties;

public struct FameEntry : IBufferElementData
{
    public FameType Type;
    public float Value;
    [DontCreateProperty]
    public Guid CustomerGroupId;
    public float TimeRemaining;
    [DontCreateProperty]
    public FixedString128 ReasonTextKey;
    public Guid ItemId;
}

public enum FameType
{
    None = 0,
    ShopOpened = 1,
    Department = 2,
    Sales = 3,
    Marketing = 4,
    Other = 5,
    LaunchMarketing = 6,
}
