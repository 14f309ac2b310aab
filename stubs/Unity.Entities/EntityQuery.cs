// Stand-in for Unity.Entities' EntityQuery and EntityQueryDesc: finds the entities whose archetype has All, one of Any and none of None, with change filters and singletons.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    [Flags]
    public enum EntityQueryOptions
    {
        Default = 0,
        IncludePrefab = 1,
        IncludeDisabled = 2,
        FilterWriteGroup = 4,
        IncludeDisabledEntities = IncludeDisabled
    }

    public class EntityQueryDesc : IEquatable<EntityQueryDesc>
    {
        public ComponentType[] All = Array.Empty<ComponentType>();
        public ComponentType[] Any = Array.Empty<ComponentType>();
        public ComponentType[] None = Array.Empty<ComponentType>();
        public EntityQueryOptions Options = EntityQueryOptions.Default;

        // Types passed loose (as to GetEntityQuery(params ComponentType[])): an Exclude access mode means None.
        internal static EntityQueryDesc FromTypes(IEnumerable<ComponentType> types)
        {
            var list = types.ToList();
            return new EntityQueryDesc
            {
                All = list.Where(t => t.AccessModeType != ComponentType.AccessMode.Exclude).ToArray(),
                None = list.Where(t => t.AccessModeType == ComponentType.AccessMode.Exclude)
                    .Select(t => new ComponentType { TypeIndex = t.TypeIndex }).ToArray()
            };
        }

        static bool SameTypes(ComponentType[] a, ComponentType[] b) =>
            new HashSet<int>((a ?? new ComponentType[0]).Select(t => t.TypeIndex)).SetEquals((b ?? new ComponentType[0]).Select(t => t.TypeIndex));

        public bool Equals(EntityQueryDesc other) =>
            other != null && Options == other.Options && SameTypes(All, other.All) && SameTypes(Any, other.Any) && SameTypes(None, other.None);

        public override bool Equals(object obj) => Equals(obj as EntityQueryDesc);

        public override int GetHashCode() => (int)Options ^ (All?.Length ?? 0) * 31 ^ (Any?.Length ?? 0) * 131 ^ (None?.Length ?? 0) * 517;

        /// <summary>
        /// The FilterWriteGroup option is ignored in this stub, unlike Unity, where it also leaves
        /// out archetypes holding components that declare a write group on one of the query's
        /// ReadWrite types.
        /// </summary>
        internal bool Matches(ArchetypeData archetype)
        {
            var all = All ?? new ComponentType[0];
            var any = Any ?? new ComponentType[0];
            var none = None ?? new ComponentType[0];
            if (!all.All(t => archetype.TypeSet.Contains(t.TypeIndex)))
                return false;
            if (any.Length > 0 && !any.Any(t => archetype.TypeSet.Contains(t.TypeIndex)))
                return false;
            if (none.Any(t => archetype.TypeSet.Contains(t.TypeIndex)))
                return false;
            if (archetype.IsPrefab && (Options & EntityQueryOptions.IncludePrefab) == 0 && !Names(TypeManager.GetTypeIndex<Prefab>()))
                return false;
            if (archetype.IsDisabled && (Options & EntityQueryOptions.IncludeDisabled) == 0 && !Names(TypeManager.GetTypeIndex<Disabled>()))
                return false;
            return true;
        }

        bool Names(int typeIndex) => (All ?? new ComponentType[0]).Concat(Any ?? new ComponentType[0]).Any(t => t.TypeIndex == typeIndex);
    }

    public class EntityQuery : IDisposable
    {
        internal readonly EntityManager Manager;
        internal readonly ComponentSystemBase System;
        internal EntityQueryDesc[] Descs;
        int[] _changeFilter = new int[0];
        readonly List<ArchetypeData> _matching = new List<ArchetypeData>();
        int _archetypesSeen;

        internal EntityQuery(EntityManager manager, ComponentSystemBase system, EntityQueryDesc[] descs)
        {
            Manager = manager;
            System = system;
            Descs = descs;
        }

        internal bool SameAs(EntityQueryDesc[] descs) => Descs != null && descs.Length == Descs.Length && Descs.Zip(descs, (a, b) => a.Equals(b)).All(x => x);

        internal List<ArchetypeData> MatchingArchetypes()
        {
            if (Descs == null)
                return _matching;
            while (_archetypesSeen < Manager.Archetypes.Count)
            {
                var archetype = Manager.Archetypes[_archetypesSeen++];
                if (Descs.Any(d => d.Matches(archetype)))
                    _matching.Add(archetype);
            }
            return _matching;
        }

        /// <summary>
        /// The change filter is judged per entity in this stub, from each store's version for that
        /// entity; Unity judges it per chunk, so there every entity in a chunk whose filtered type
        /// changed passes.
        /// </summary>
        bool PassesFilter(Entity entity)
        {
            if (_changeFilter.Length == 0)
                return true;
            uint since = System?.LastSystemVersion ?? 0;
            return _changeFilter.Any(t => Manager.Store(t).Version(entity.Index) > since);
        }

        // The matching entities now, in archetype order; a copy, so that the caller may change the world meanwhile.
        internal List<Entity> MatchingEntities(bool filtered = true)
        {
            var result = new List<Entity>();
            foreach (var archetype in MatchingArchetypes())
                result.AddRange(filtered ? archetype.Entities.Where(PassesFilter) : archetype.Entities);
            return result;
        }

        /// <summary>
        /// Each matching, non-empty archetype becomes a single chunk in this stub, unlike Unity,
        /// which splits an archetype's entities over chunks of fixed capacity.
        /// </summary>
        public NativeArray<ArchetypeChunk> CreateArchetypeChunkArray(Allocator allocator) =>
            new NativeArray<ArchetypeChunk>(MatchingArchetypes()
                .Where(a => a.Entities.Count > 0 && (_changeFilter.Length == 0 || a.Entities.Any(PassesFilter)))
                .Select(a => new ArchetypeChunk(Manager, a)).ToArray(), allocator);

        public int CalculateEntityCount() => MatchingEntities().Count;

        public int CalculateEntityCountWithoutFiltering() => MatchingArchetypes().Sum(a => a.Entities.Count);

        public bool IsEmpty => CalculateEntityCount() == 0;

        public bool IsEmptyIgnoreFilter => CalculateEntityCountWithoutFiltering() == 0;

        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new NativeArray<Entity>(MatchingEntities().ToArray(), allocator);

        public NativeArray<T> ToComponentDataArray<T>(Allocator allocator) where T : struct, IComponentData
        {
            var store = Manager.ValueStore<T>();
            return new NativeArray<T>(MatchingEntities().Select(e => store.Get(e.Index)).ToArray(), allocator);
        }

        public T[] ToComponentDataArray<T>() where T : class, IComponentData
        {
            var store = Manager.ValueStore<T>();
            return MatchingEntities().Select(e => store.Get(e.Index)).ToArray();
        }

        // Writes the values back, in the order ToComponentDataArray gave them.
        public void CopyFromComponentDataArray<T>(NativeArray<T> componentDataArray) where T : struct, IComponentData
        {
            var entities = MatchingEntities();
            if (entities.Count != componentDataArray.Length)
                throw new ArgumentException($"The array has {componentDataArray.Length} values for {entities.Count} entities.");
            var store = Manager.ValueStore<T>();
            for (int i = 0; i < entities.Count; i++)
                store.Set(entities[i].Index, componentDataArray[i], Manager.GlobalSystemVersion);
        }

        public Entity GetSingletonEntity()
        {
            var entities = MatchingEntities();
            if (entities.Count != 1)
                throw new InvalidOperationException($"GetSingletonEntity() requires that exactly one entity exists that matches this query, but there are {entities.Count}.");
            return entities[0];
        }

        public T GetSingleton<T>() where T : IComponentData => Manager.ValueStore<T>().Get(GetSingletonEntity().Index);

        public void SetSingleton<T>(T value) where T : IComponentData =>
            Manager.ValueStore<T>().Set(GetSingletonEntity().Index, value, Manager.GlobalSystemVersion);

        public void SetChangedVersionFilter(ComponentType componentType) => _changeFilter = new[] { componentType.TypeIndex };

        public void SetChangedVersionFilter(ComponentType[] componentType) => _changeFilter = componentType.Select(t => t.TypeIndex).ToArray();

        public void ResetFilter() => _changeFilter = new int[0];

        public EntityQueryMask GetEntityQueryMask() => new EntityQueryMask(this);

        /// <summary>
        /// Dispose does nothing in this stub, unlike Unity, where it releases the query.
        /// </summary>
        public void Dispose()
        {
        }
    }

    // Tells whether an entity's archetype matches a query, ignoring its filters.
    public struct EntityQueryMask
    {
        readonly EntityQuery _query;

        internal EntityQueryMask(EntityQuery query) => _query = query;

        public bool Matches(Entity entity) =>
            _query != null && _query.Manager.Exists(entity) && _query.MatchingArchetypes().Contains(_query.Manager.ArchetypeOf(entity));
    }
}
