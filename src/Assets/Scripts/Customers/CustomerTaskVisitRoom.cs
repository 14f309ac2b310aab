/*
 * Task data for a customer visiting a room: the current visit step, the room and current target
 * entities, a target position and a room-entered flag.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct CustomerTaskVisitRoom : IComponentData
{
    public VisitState State;
    public Entity Room;
    public float3 TargetPosition;
    public bool RoomEntered;
    public Entity CurrentTarget;

    public enum VisitState
    {
        None = 0,
        CheckingDecor = 1,
        CheckingCabinet = 2,
        ReserveDecorSlot = 3,
        FinishCheckingDecor = 4,
    }
}
