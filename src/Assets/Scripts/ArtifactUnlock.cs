/*
 * Buffer element recording an artifact id, its maximum amount and its first unlock time.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Properties;

public struct ArtifactUnlock : IBufferElementData
{
    public Guid Id;
    public int MaxAmount;

    public float FirstUnlockTime;
}
