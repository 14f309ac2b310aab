/*
 * Tracks a customer's cabinet check: its current step, the target cabinet entity and an animation
 * time.
 */
using Unity.Entities;

public struct CustomerActionCheckCabinet : IComponentData
{
    public CheckState State;
    public Entity TargetCabinet;
    public float AnimationTime;

    public enum CheckState
    {
        None = 0,
        CheckingCabinet = 1,
        CheckPurchase = 2,
    }
}
