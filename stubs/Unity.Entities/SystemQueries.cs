// Stand-in for Unity.Entities' system-side entity access: a system's queries and update rules (RequireForUpdate, singletons), component lookups, Dependency and Time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Core;
using Unity.Jobs;

namespace Unity.Entities
{
    public partial class World
    {
        public TimeData Time => new TimeData(UnityEngine.Time.timeAsDouble, UnityEngine.Time.deltaTime);

        public UpdateAllocatorHandle UpdateAllocator => default;
    }

    // The world's per-update allocator; memory is managed here, so it names the Temp allocator.
    public struct UpdateAllocatorHandle
    {
        public Allocator ToAllocator => Allocator.Temp;
    }

    public abstract partial class ComponentSystemBase
    {
        readonly List<EntityQuery> _queries = new List<EntityQuery>();
        readonly List<EntityQuery> _requiredQueries = new List<EntityQuery>();
        bool? _alwaysUpdate;

        public uint LastSystemVersion { get; private set; }
        public TimeData Time => World.Time;

        internal void BeforeOnUpdate() => EntityManager.GlobalSystemVersion++;

        internal void AfterOnUpdate()
        {
            LastSystemVersion = EntityManager.GlobalSystemVersion;
            EntityManager.GlobalSystemVersion++;
        }

        // A system runs if it always updates, else if every required query matches, else if it has no queries or one of them matches.
        bool QueriesAllowUpdate()
        {
            _alwaysUpdate ??= GetType().GetCustomAttribute<AlwaysUpdateSystemAttribute>(true) != null;
            if (_alwaysUpdate.Value)
                return true;
            if (_requiredQueries.Count > 0)
                return _requiredQueries.All(q => !q.IsEmptyIgnoreFilter);
            return _queries.Count == 0 || _queries.Any(q => !q.IsEmptyIgnoreFilter);
        }

        internal EntityQuery GetEntityQueryInternal(EntityQueryDesc[] descs)
        {
            var existing = _queries.FirstOrDefault(q => q.SameAs(descs));
            if (existing != null)
                return existing;
            var query = new EntityQuery(EntityManager, this, descs);
            _queries.Add(query);
            return query;
        }

        internal void AdoptQuery(EntityQuery query)
        {
            if (!_queries.Contains(query))
                _queries.Add(query);
        }

        public EntityQuery GetEntityQuery(params ComponentType[] componentTypes) =>
            GetEntityQueryInternal(new[] { EntityQueryDesc.FromTypes(componentTypes) });

        public EntityQuery GetEntityQuery(params EntityQueryDesc[] queryDesc) => GetEntityQueryInternal(queryDesc);

        public void RequireForUpdate(EntityQuery query)
        {
            if (query != null && !_requiredQueries.Contains(query))
                _requiredQueries.Add(query);
        }

        public void RequireSingletonForUpdate<T>() => RequireForUpdate(GetEntityQuery(ComponentType.ReadOnly<T>()));

        internal EntityQuery SingletonQuery<T>() => GetEntityQuery(ComponentType.ReadOnly<T>());

        public T GetSingleton<T>() where T : IComponentData => SingletonQuery<T>().GetSingleton<T>();

        public void SetSingleton<T>(T value) where T : IComponentData => SingletonQuery<T>().SetSingleton(value);

        public bool HasSingleton<T>() => SingletonQuery<T>().CalculateEntityCount() == 1;

        public Entity GetSingletonEntity<T>() => SingletonQuery<T>().GetSingletonEntity();

        public DynamicBuffer<T> GetSingletonBuffer<T>() where T : struct, IBufferElementData =>
            EntityManager.GetBuffer<T>(GetSingletonEntity<T>());

        public ComponentDataFromEntity<T> GetComponentDataFromEntity<T>(bool isReadOnly = false) where T : struct, IComponentData =>
            new ComponentDataFromEntity<T>(EntityManager, isReadOnly);

        public BufferFromEntity<T> GetBufferFromEntity<T>(bool isReadOnly = false) where T : struct, IBufferElementData =>
            new BufferFromEntity<T>(EntityManager, isReadOnly);
    }

    public abstract partial class SystemBase
    {
        /// <summary>
        /// Dependency is a plain stored value in this stub; Unity also combines it with the job
        /// handles of other systems that use the same components.
        /// </summary>
        public JobHandle Dependency { get; set; }

        /// <summary>
        /// CompleteDependency does nothing in this stub, unlike Unity, which waits for the
        /// Dependency jobs; here ForEach jobs have already finished when they are scheduled.
        /// </summary>
        public void CompleteDependency()
        {
        }

        protected T GetComponent<T>(Entity entity) where T : struct, IComponentData => EntityManager.GetComponentData<T>(entity);

        protected void SetComponent<T>(Entity entity, T component) where T : struct, IComponentData => EntityManager.SetComponentData(entity, component);

        protected bool HasComponent<T>(Entity entity) where T : struct, IComponentData => EntityManager.HasComponent<T>(entity);

        protected DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : struct, IBufferElementData =>
            EntityManager.GetBuffer<T>(entity, isReadOnly);
    }
}
