/*
 * State for a customer's purchase action: the current step, the cash register entity, an animation
 * timer, and a move speed and target position used for queue movement.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct CustomerActionPurchase : IComponentData
{
    public ActionState State;
    public Entity CashRegister;
    public float AnimationTimer;
    public float MoveSpeed;
    public float3 TargetPosition;

    public enum ActionState
    {
        None = 0,
        Purchase = 1,
        Done = 2,
        MoveInQueue = 3,
        WaitingInQueue = 4,
    }
}
