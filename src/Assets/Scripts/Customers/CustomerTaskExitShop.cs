/*
 * Task data for a customer leaving the shop; ExitState counts its steps from Starting (0) to
 * DestroyCustomer (6), next to entrance, exit side and flags.
 */
using Unity.Entities;

public struct CustomerTaskExitShop : IComponentData
{
    public ExitState State;
    public bool ExitTriggerChecked;
    public House.Entrance Entrance;
    public bool ExitRight;
    public bool NoBubbles;

    public enum ExitState
    {
        Starting = 0,
        MoveToEntrance = 1,
        MovingToEntrance = 2,
        MoveToExit = 3,
        Exiting = 4,
        Done = 5,
        DestroyCustomer = 6,
    }
}
