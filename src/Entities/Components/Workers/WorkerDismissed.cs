using Unity.Collections;
using Unity.Entities;

/// <summary>
/// Event component raised when a worker is dismissed.
/// </summary>
public struct WorkerDismissed : IComponentData
{
    public Entity Worker; //this is a segment entity, not the worker itself (it only identifies it)
}
