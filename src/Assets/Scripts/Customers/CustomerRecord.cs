/*
 * Buffer element logging one customer event with its time, type, group id, profile, mood, product
 * entity and key recipe id; EventType None (0) is the unset default.
 */
using System;
using Unity.Entities;

public struct CustomerRecord : IBufferElementData
{
    public float Timestamp;
    public EventType Type;
    public Guid CustomerGroupId;
    public Customer.ProfileType CustomerProfile;
    public Customer.Mood Mood;
    public Entity Product;
    public Guid KeyRecipeId;

    public enum EventType
    {
        None = 0,
        Spawn = 1,
        Exit = 2,
        Purchase = 3,
    }
}
