// Stand-in for Unity.Entities' ArchetypeChunk and IJobChunk: a chunk is one archetype's entities, named by a world and archetype number.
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

}
