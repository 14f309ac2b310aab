// Stand-ins borrowed from other helpers' areas until their own land: the smallest forms of Unity.Jobs.JobHandle (jobs run at once, so a handle is always done).
namespace Unity.Jobs
{
    public partial struct JobHandle
    {
    }
}

