// Stand-in for BovineLabs.Event's IJobEvent: a job run once for every event of its type readable from an event system; scheduling runs it at once.
using System.Collections.Generic;
using BovineLabs.Event.Containers;
using BovineLabs.Event.Systems;
using Unity.Jobs;

namespace BovineLabs.Event.Jobs
{
    public interface IJobEvent<T> where T : struct
    {
        void Execute(T e);
    }

    public static class JobEvent
    {
        public static JobHandle Schedule<TJob, T>(this TJob jobData, EventSystemBase eventSystem, JobHandle dependsOn = default)
            where TJob : struct, IJobEvent<T>
            where T : struct
        {
            dependsOn = eventSystem.GetEventReaders<T>(dependsOn, out IReadOnlyList<NativeEventStream> readers);
            foreach (var stream in readers)
            {
                var reader = stream.AsReader();
                for (int i = 0; i < reader.ForEachCount; i++)
                {
                    int count = reader.BeginForEachIndex(i);
                    for (int j = 0; j < count; j++)
                        jobData.Execute(reader.Read<T>());
                    reader.EndForEachIndex();
                }
            }
            eventSystem.AddJobHandleForConsumer<T>(dependsOn);
            return dependsOn;
        }

        /// <summary>
        /// The real ScheduleParallel schedules a parallel job; here it is the same immediate,
        /// single-threaded loop as Schedule.
        /// </summary>
        public static JobHandle ScheduleParallel<TJob, T>(this TJob jobData, EventSystemBase eventSystem, JobHandle dependsOn = default)
            where TJob : struct, IJobEvent<T>
            where T : struct =>
            Schedule<TJob, T>(jobData, eventSystem, dependsOn);
    }
}
