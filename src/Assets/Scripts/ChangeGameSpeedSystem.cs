/*
 * Request component carrying a new game speed, a pause flag and a user-input flag.
 */
using Unity.Entities;

public struct ChangeGameSpeed : IComponentData
{
    public int NewGameSpeed;

    public bool IsPaused;
    public bool IsUserInput;
}
