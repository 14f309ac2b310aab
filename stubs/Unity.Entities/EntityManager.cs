// Stand-in for Unity.Entities' EntityManager: the world's entities, their archetypes and components; structural changes and component access.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Entities
{
    // The entities that share one set of component types; a chunk in the stand-in is a whole archetype.
    internal sealed class ArchetypeData
    {
        public int Id;
        public int[] Types;
        public HashSet<int> TypeSet;
        public readonly List<Entity> Entities = new List<Entity>();
        public bool IsPrefab;
        public bool IsDisabled;
        public bool OnlySystemState;
    }

    public partial class EntityManager
    {
        static readonly List<EntityManager> Managers = new List<EntityManager>();

        internal readonly int Id;
        internal uint GlobalSystemVersion = 1;

        int[] _versions = new int[64];
        int[] _archetypeOf = Enumerable.Repeat(-1, 64).ToArray();
        int[] _rowOf = new int[64];
        bool[] _cleanupPending = new bool[64];
        int _nextIndex;
        readonly Stack<int> _freeIndices = new Stack<int>();
        internal readonly List<ArchetypeData> Archetypes = new List<ArchetypeData>();
        readonly Dictionary<string, ArchetypeData> _archetypeByKey = new Dictionary<string, ArchetypeData>();
        IComponentStore[] _stores = new IComponentStore[64];
        EntityQuery _universalQuery;

        // An EntityManager of no world (as a cleared field holds).
        public EntityManager() : this(null)
        {
        }

        internal EntityManager(World world)
        {
            World = world;
            lock (Managers)
            {
                Id = Managers.Count;
                Managers.Add(this);
            }
            ArchetypeFor(new int[0]);
        }

        internal static EntityManager FromId(int id) => Managers[id];

        public World World { get; }

        public EntityQuery UniversalQuery => _universalQuery ??= CreateEntityQuery(new EntityQueryDesc
        {
            Options = EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabled
        });

        // ---- storage ----

        internal IComponentStore Store(int typeIndex)
        {
            if (typeIndex >= _stores.Length)
                Array.Resize(ref _stores, Math.Max(typeIndex + 1, _stores.Length * 2));
            return _stores[typeIndex] ??= TypeManager.Info(typeIndex).NewStore();
        }

        internal ComponentStore<T> ValueStore<T>() => (ComponentStore<T>)Store(TypeManager.GetTypeIndex<T>());

        internal ComponentStore<GrowList<T>> BufferStore<T>() where T : struct => (ComponentStore<GrowList<T>>)Store(TypeManager.GetTypeIndex<T>());

        internal ArchetypeData ArchetypeFor(IEnumerable<int> types)
        {
            var sorted = types.Distinct().OrderBy(t => t).ToArray();
            var key = string.Join(",", sorted);
            if (_archetypeByKey.TryGetValue(key, out var archetype))
                return archetype;
            archetype = new ArchetypeData
            {
                Id = Archetypes.Count,
                Types = sorted,
                TypeSet = new HashSet<int>(sorted),
                IsPrefab = sorted.Contains(TypeManager.GetTypeIndex<Prefab>()),
                IsDisabled = sorted.Contains(TypeManager.GetTypeIndex<Disabled>()),
                OnlySystemState = sorted.Length > 0 && sorted.All(t => TypeManager.Info(t).IsSystemState)
            };
            Archetypes.Add(archetype);
            _archetypeByKey[key] = archetype;
            return archetype;
        }

        internal ArchetypeData ArchetypeOf(Entity entity)
        {
            AssertExists(entity);
            return Archetypes[_archetypeOf[entity.Index]];
        }

        public bool Exists(Entity entity) =>
            entity.Index >= 0 && entity.Index < _nextIndex && _archetypeOf[entity.Index] >= 0 && _versions[entity.Index] == entity.Version;

        void AssertExists(Entity entity)
        {
            if (!Exists(entity))
                throw new ArgumentException($"{entity} does not exist in {World?.Name}.");
        }

        Entity Allocate(ArchetypeData archetype)
        {
            int index;
            if (_freeIndices.Count > 0)
                index = _freeIndices.Pop();
            else
            {
                index = _nextIndex++;
                Grow(index);
            }
            var entity = new Entity { Index = index, Version = ++_versions[index] };
            _cleanupPending[index] = false;
            foreach (var type in archetype.Types)
                Store(type).AddDefault(index, GlobalSystemVersion);
            Place(entity, archetype);
            return entity;
        }

        void Grow(int index)
        {
            if (index < _versions.Length)
                return;
            int size = Math.Max(index + 1, _versions.Length * 2);
            Array.Resize(ref _versions, size);
            Array.Resize(ref _rowOf, size);
            Array.Resize(ref _cleanupPending, size);
            int old = _archetypeOf.Length;
            Array.Resize(ref _archetypeOf, size);
            for (int i = old; i < size; i++)
                _archetypeOf[i] = -1;
        }

        void Place(Entity entity, ArchetypeData archetype)
        {
            int old = _archetypeOf[entity.Index];
            if (old >= 0)
            {
                var list = Archetypes[old].Entities;
                int row = _rowOf[entity.Index];
                var last = list[list.Count - 1];
                list[row] = last;
                _rowOf[last.Index] = row;
                list.RemoveAt(list.Count - 1);
            }
            if (archetype == null)
            {
                _archetypeOf[entity.Index] = -1;
                return;
            }
            _archetypeOf[entity.Index] = archetype.Id;
            _rowOf[entity.Index] = archetype.Entities.Count;
            archetype.Entities.Add(entity);
        }

        internal void AddTypes(Entity entity, IEnumerable<int> types)
        {
            var archetype = ArchetypeOf(entity);
            var added = types.Where(t => !archetype.TypeSet.Contains(t)).ToList();
            if (added.Count == 0)
                return;
            foreach (var type in added)
                Store(type).AddDefault(entity.Index, GlobalSystemVersion);
            Place(entity, ArchetypeFor(archetype.Types.Concat(added)));
        }

        internal bool RemoveTypes(Entity entity, IEnumerable<int> types)
        {
            if (!Exists(entity))
                return false;
            var archetype = ArchetypeOf(entity);
            var removed = types.Where(archetype.TypeSet.Contains).ToList();
            if (removed.Count == 0)
                return false;
            foreach (var type in removed)
                Store(type).Remove(entity.Index);
            var next = ArchetypeFor(archetype.Types.Except(removed));
            // An entity destroyed while it held system-state components goes once the last of them is removed.
            if (_cleanupPending[entity.Index] && !next.Types.Any(t => TypeManager.Info(t).IsSystemState))
            {
                Free(entity, next);
                return true;
            }
            Place(entity, next);
            return true;
        }

        void Free(Entity entity, ArchetypeData current)
        {
            foreach (var type in current.Types)
                Store(type).Remove(entity.Index);
            Place(entity, null);
            _versions[entity.Index]++;
            _cleanupPending[entity.Index] = false;
            _freeIndices.Push(entity.Index);
        }

        // ---- entities ----

        public Entity CreateEntity() => Allocate(Archetypes[0]);

        public Entity CreateEntity(params ComponentType[] types) => Allocate(ArchetypeFor(types.Select(t => t.TypeIndex)));

        public void DestroyEntity(Entity entity)
        {
            // An entity that does not exist is ignored here; Unity throws ArgumentException.
            if (!Exists(entity))
                return;
            if (HasComponent<LinkedEntityGroup>(entity))
            {
                foreach (var linked in GetBuffer<LinkedEntityGroup>(entity).ToArray())
                    if (linked.Value != entity)
                        DestroyOne(linked.Value);
            }
            DestroyOne(entity);
        }

        void DestroyOne(Entity entity)
        {
            if (!Exists(entity))
                return;
            var archetype = ArchetypeOf(entity);
            var kept = archetype.Types.Where(t => TypeManager.Info(t).IsSystemState).ToList();
            if (kept.Count == 0)
            {
                Free(entity, archetype);
                return;
            }
            RemoveTypes(entity, archetype.Types.Except(kept));
            _cleanupPending[entity.Index] = true;
        }

        public void DestroyEntity(NativeArray<Entity> entities)
        {
            foreach (var entity in entities.ToArray())
                DestroyEntity(entity);
        }

        public void DestroyEntity(EntityQuery query)
        {
            foreach (var entity in query.MatchingEntities())
                DestroyEntity(entity);
        }

        // Copies an entity, or its whole LinkedEntityGroup, with references inside the group pointing at the copies.
        public Entity Instantiate(Entity source)
        {
            AssertExists(source);
            var group = HasComponent<LinkedEntityGroup>(source)
                ? GetBuffer<LinkedEntityGroup>(source).ToArray().Select(l => l.Value).Where(Exists).ToList()
                : new List<Entity>();
            if (!group.Contains(source))
                group.Insert(0, source);
            var map = new Dictionary<Entity, Entity>();
            int prefab = TypeManager.GetTypeIndex<Prefab>();
            foreach (var original in group)
                map[original] = Allocate(ArchetypeFor(ArchetypeOf(original).Types.Where(t => t != prefab)));
            Func<Entity, Entity> remap = e => map.TryGetValue(e, out var copy) ? copy : e;
            foreach (var original in group)
            {
                foreach (var type in ArchetypeOf(original).Types.Where(t => t != prefab))
                    Store(type).CopyTo(original.Index, Store(type), map[original].Index, GlobalSystemVersion, remap);
            }
            return map[source];
        }

        // Moves every entity (or those of a query) of another world here; references among them are rewritten.
        public void MoveEntitiesFrom(EntityManager source) => MoveEntitiesFrom(source, source.UniversalQuery);

        public void MoveEntitiesFrom(EntityManager source, EntityQuery filter)
        {
            var moved = filter.MatchingEntities();
            var map = new Dictionary<Entity, Entity>();
            foreach (var entity in moved)
                map[entity] = Allocate(ArchetypeFor(source.ArchetypeOf(entity).Types));
            Func<Entity, Entity> remap = e => map.TryGetValue(e, out var copy) ? copy : e;
            foreach (var entity in moved)
            {
                foreach (var type in source.ArchetypeOf(entity).Types)
                    source.Store(type).CopyTo(entity.Index, Store(type), map[entity].Index, GlobalSystemVersion, remap);
            }
            foreach (var entity in moved)
                source.Free(entity, source.ArchetypeOf(entity));
        }

        // Makes this world's entities an exact copy of another's, the same entities (index and version) included.
        public void CopyAndReplaceEntitiesFrom(EntityManager source)
        {
            foreach (var entity in UniversalQuery.MatchingEntities())
                Free(entity, ArchetypeOf(entity));
            var entities = source.UniversalQuery.MatchingEntities();
            _freeIndices.Clear();
            while (_nextIndex < source._nextIndex)
                Grow(_nextIndex++);
            var present = new HashSet<int>(entities.Select(e => e.Index));
            for (int i = 0; i < _nextIndex; i++)
            {
                if (i < source._nextIndex)
                    _versions[i] = source._versions[i];
                if (!present.Contains(i))
                    _freeIndices.Push(i);
            }
            foreach (var entity in entities)
            {
                var archetype = ArchetypeFor(source.ArchetypeOf(entity).Types);
                Place(entity, archetype);
                _cleanupPending[entity.Index] = source._cleanupPending[entity.Index];
                foreach (var type in archetype.Types)
                    source.Store(type).CopyTo(entity.Index, Store(type), entity.Index, GlobalSystemVersion, null);
            }
        }

        // Copies the given entities of another world here, references among them pointing at the copies.
        public void CopyEntitiesFrom(EntityManager srcEntityManager, NativeArray<Entity> srcEntities, NativeArray<Entity> outputEntities = default)
        {
            var sources = srcEntities.ToArray().Where(srcEntityManager.Exists).Distinct().ToList();
            var map = new Dictionary<Entity, Entity>();
            foreach (var entity in sources)
                map[entity] = Allocate(ArchetypeFor(srcEntityManager.ArchetypeOf(entity).Types));
            Func<Entity, Entity> remap = e => map.TryGetValue(e, out var copy) ? copy : e;
            foreach (var entity in sources)
            {
                foreach (var type in srcEntityManager.ArchetypeOf(entity).Types)
                    srcEntityManager.Store(type).CopyTo(entity.Index, Store(type), map[entity].Index, GlobalSystemVersion, remap);
            }
            if (outputEntities.IsCreated)
                for (int i = 0; i < outputEntities.Length && i < srcEntities.Length; i++)
                    outputEntities[i] = remap(srcEntities[i]);
        }

        /// <summary>
        /// Unity blocks other structural changes through this EntityManager until
        /// EndExclusiveEntityTransaction; this stub blocks nothing, and End does nothing.
        /// </summary>
        public ExclusiveEntityTransaction BeginExclusiveEntityTransaction() => new ExclusiveEntityTransaction(this);

        public void EndExclusiveEntityTransaction()
        {
        }

        public NativeArray<ComponentType> GetComponentTypes(Entity entity, Allocator allocator = Allocator.Temp) =>
            new NativeArray<ComponentType>(ArchetypeOf(entity).Types.Select(t => new ComponentType { TypeIndex = t }).ToArray(), allocator);

        /// <summary>
        /// Does nothing in this stub; Unity completes every running job that uses this world.
        /// </summary>
        public void CompleteAllJobs()
        {
        }

        // ---- components ----

        public bool HasComponent<T>(Entity entity) => HasComponent(entity, ComponentType.ReadWrite<T>());

        public bool HasComponent(Entity entity, ComponentType type) => Exists(entity) && ArchetypeOf(entity).TypeSet.Contains(type.TypeIndex);

        public bool AddComponent<T>(Entity entity) => AddComponent(entity, ComponentType.ReadWrite<T>());

        public bool AddComponent(Entity entity, ComponentType type)
        {
            if (HasComponent(entity, type))
                return false;
            AddTypes(entity, new[] { type.TypeIndex });
            return true;
        }

        public void AddComponent<T>(NativeArray<Entity> entities)
        {
            foreach (var entity in entities.ToArray())
                AddComponent<T>(entity);
        }

        public void AddComponent<T>(EntityQuery query) => AddComponent(query, ComponentType.ReadWrite<T>());

        public void AddComponent(EntityQuery query, ComponentType type)
        {
            foreach (var entity in query.MatchingEntities())
                AddComponent(entity, type);
        }

        public bool AddComponentData<T>(Entity entity, T componentData) where T : IComponentData
        {
            bool added = AddComponent<T>(entity);
            ValueStore<T>().Set(entity.Index, componentData, GlobalSystemVersion);
            return added;
        }

        public T GetComponentData<T>(Entity entity) where T : IComponentData
        {
            // Only the entity's existence is checked here; Unity throws ArgumentException when the
            // entity has no component of type T.
            AssertExists(entity);
            return ValueStore<T>().Get(entity.Index);
        }

        public void SetComponentData<T>(Entity entity, T componentData) where T : IComponentData
        {
            if (!HasComponent<T>(entity))
                throw new ArgumentException($"{entity} does not have a component of type {typeof(T).Name}.");
            ValueStore<T>().Set(entity.Index, componentData, GlobalSystemVersion);
        }

        public bool RemoveComponent<T>(Entity entity) => RemoveComponent(entity, ComponentType.ReadWrite<T>());

        public bool RemoveComponent(Entity entity, ComponentType type) => RemoveTypes(entity, new[] { type.TypeIndex });

        public void RemoveComponent<T>(NativeArray<Entity> entities)
        {
            foreach (var entity in entities.ToArray())
                RemoveComponent<T>(entity);
        }

        public void RemoveComponent<T>(EntityQuery query) => RemoveComponent(query, ComponentType.ReadWrite<T>());

        public void RemoveComponent(EntityQuery query, ComponentType type)
        {
            foreach (var entity in query.MatchingEntities())
                RemoveComponent(entity, type);
        }

        // A buffer that the entity already has keeps its contents, as Unity's does.
        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            var had = HasComponent<T>(entity);
            AddComponent<T>(entity);
            var list = BufferStore<T>().Get(entity.Index);
            if (!had)
                list.Resize(0);
            return new DynamicBuffer<T>(list);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity) where T : struct, IBufferElementData => GetBuffer<T>(entity, false);

        internal DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly) where T : struct, IBufferElementData
        {
            AssertExists(entity);
            var store = BufferStore<T>();
            if (!store.Has(entity.Index))
                throw new ArgumentException($"{entity} does not have a buffer of type {typeof(T).Name}.");
            return new DynamicBuffer<T>(isReadOnly ? store.Get(entity.Index) : store.Ref(entity.Index, GlobalSystemVersion));
        }

        // ---- queries ----

        public EntityQuery CreateEntityQuery(params ComponentType[] requiredComponents) =>
            new EntityQuery(this, null, new[] { EntityQueryDesc.FromTypes(requiredComponents) });

        public EntityQuery CreateEntityQuery(params EntityQueryDesc[] queriesDesc) => new EntityQuery(this, null, queriesDesc);
    }

    // Tags that queries skip unless asked for: a prefab to instantiate, and a disabled entity.
    public struct Prefab : IComponentData
    {
    }

    public struct Disabled : IComponentData
    {
    }

    // The entities that are instantiated and destroyed together with the entity that holds this buffer.
    public struct LinkedEntityGroup : IBufferElementData
    {
        public Entity Value;

        public static implicit operator LinkedEntityGroup(Entity entity) => new LinkedEntityGroup { Value = entity };
    }

    // Structural changes on a world that is being filled off the main loop (here: the same calls on its EntityManager).
    public struct ExclusiveEntityTransaction
    {
        readonly EntityManager _manager;

        internal ExclusiveEntityTransaction(EntityManager manager) => _manager = manager;

        public EntityManager EntityManager => _manager;

        public Entity CreateEntity() => _manager.CreateEntity();

        public void AddComponent(Entity entity, ComponentType componentType) => _manager.AddComponent(entity, componentType);

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData => _manager.SetComponentData(entity, componentData);

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData => _manager.AddBuffer<T>(entity);
    }
}
