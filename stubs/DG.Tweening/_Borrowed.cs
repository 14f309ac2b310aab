// Stand-in borrowed from the Jobs helper's area, Unity.Jobs.JobHandle: the smallest form the event streams need (jobs run at once, so a handle is always done).
namespace Unity.Jobs
{
    public partial struct JobHandle
    {
    }
}
