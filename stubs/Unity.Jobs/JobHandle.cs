// Stand-in for Unity.Jobs' JobHandle and IJob: every job runs at once on the calling thread, so a handle is always complete.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete()
        {
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;
    }

    public interface IJob
    {
        void Execute();
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            jobData.Execute();
            return dependsOn;
        }

        public static void Run<T>(this T jobData) where T : struct, IJob => jobData.Execute();
    }
}
