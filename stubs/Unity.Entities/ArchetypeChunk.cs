// Stand-in for Unity.Entities' ArchetypeChunk and IJobChunk: a chunk is one archetype's entities (a world and archetype number); chunk jobs run at once over a query's chunks.
using System;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public struct ArchetypeChunk : IEquatable<ArchetypeChunk>
    {
        internal int _manager;
        internal int _archetype;

        internal ArchetypeChunk(EntityManager manager, ArchetypeData archetype)
        {
            _manager = manager.Id;
            _archetype = archetype.Id;
        }

        internal EntityManager Manager => EntityManager.FromId(_manager);
        internal ArchetypeData Archetype => Manager.Archetypes[_archetype];

        public int Count => Archetype.Entities.Count;

        internal Entity EntityAt(int index) => Archetype.Entities[index];

        public bool Equals(ArchetypeChunk other) => _manager == other._manager && _archetype == other._archetype;
        public override bool Equals(object obj) => obj is ArchetypeChunk other && Equals(other);
        public override int GetHashCode() => _manager * 7919 + _archetype;
    }

    public interface IJobChunk
    {
        void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex);
    }

    public static class JobChunkExtensions
    {
        public static void Run<T>(this T jobData, EntityQuery query) where T : struct, IJobChunk
        {
            int chunkIndex = 0, firstEntityIndex = 0;
            foreach (var chunk in query.CreateArchetypeChunkArray(Allocator.Temp))
            {
                jobData.Execute(chunk, chunkIndex++, firstEntityIndex);
                firstEntityIndex += chunk.Count;
            }
        }

        /// <summary>
        /// Runs the job at once on the calling thread and returns dependsOn, whereas Unity
        /// schedules the job and returns a new handle.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobChunk
        {
            Run(jobData, query);
            return dependsOn;
        }

        public static JobHandle ScheduleParallel<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobChunk
        {
            Run(jobData, query);
            return dependsOn;
        }
    }
}
