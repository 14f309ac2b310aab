using Unity.Entities;

public partial class Worker
{
    // Set on a worker by DismissWorker; dismissed workers take no more work.
    public struct Dismissed : IComponentData
    {
    }
}
