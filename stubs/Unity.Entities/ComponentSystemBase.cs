// Stand-in for Unity.Entities' systems: ComponentSystemBase and SystemBase with their lifecycle (OnCreate,
// OnStartRunning, OnUpdate, OnStopRunning, OnDestroy), and the attributes that place and order them.
using System;
using System.Reflection;

namespace Unity.Entities
{
    public abstract partial class ComponentSystemBase
    {
        bool _running;

        public World World { get; private set; }
        public EntityManager EntityManager => World.EntityManager;
        public bool Enabled { get; set; } = true;

        internal void CreateInstance(World world)
        {
            World = world;
            OnBeforeCreateInternal(world);
            if (this is SystemBase system && !(this is ComponentSystemGroup))
            {
                try
                {
                    CompiledForEachQueries.Create(system);
                }
                catch (Exception e) when (e is TargetInvocationException || e is ArgumentException || e is BadImageFormatException)
                {
                    UnityEngine.Debug.LogWarning($"{GetType().Name}: the queries of its ForEach calls could not be read ({e.GetBaseException().Message})");
                }
            }
            OnCreateForCompiler();
            OnCreate();
        }

        internal void DestroyInstance()
        {
            if (_running)
            {
                _running = false;
                OnStopRunning();
            }
            OnDestroy();
        }

        internal virtual void OnBeforeCreateInternal(World world)
        {
        }

        protected internal virtual void OnCreateForCompiler()
        {
        }

        protected virtual void OnCreate()
        {
        }

        protected virtual void OnStartRunning()
        {
        }

        protected virtual void OnStopRunning()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        // Whether the system has work this frame: see the query rules in SystemQueries.cs.
        public virtual bool ShouldRunSystem() => QueriesAllowUpdate();

        public void Update()
        {
            bool run = Enabled && ShouldRunSystem();
            if (!run)
            {
                if (_running)
                {
                    _running = false;
                    OnStopRunning();
                }
                return;
            }
            if (!_running)
            {
                _running = true;
                OnStartRunning();
            }
            BeforeOnUpdate();
            try
            {
                UpdateInternal();
            }
            finally
            {
                AfterOnUpdate();
            }
        }

        internal abstract void UpdateInternal();
    }

    public abstract partial class SystemBase : ComponentSystemBase
    {
        internal override void UpdateInternal() => OnUpdate();

        protected abstract void OnUpdate();
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Assembly, Inherited = false)]
    public sealed class DisableAutoCreationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
    public sealed class AlwaysUpdateSystemAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class UpdateInGroupAttribute : Attribute
    {
        public UpdateInGroupAttribute(Type groupType) => GroupType = groupType;

        public Type GroupType { get; }
        public bool OrderFirst { get; set; }
        public bool OrderLast { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class UpdateBeforeAttribute : Attribute
    {
        public UpdateBeforeAttribute(Type systemType) => SystemType = systemType;

        public Type SystemType { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class UpdateAfterAttribute : Attribute
    {
        public UpdateAfterAttribute(Type systemType) => SystemType = systemType;

        public Type SystemType { get; }
    }

    [Flags]
    public enum WorldSystemFilterFlags
    {
        Default = 1 << 0,
        Editor = 1 << 1,
        EntitySceneOptimizations = 1 << 2,
        ProcessAfterLoad = 1 << 3,
        HybridGameObjectConversion = 1 << 4,
        GameObjectConversion = 1 << 5,
        All = ~0
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
    public sealed class WorldSystemFilterAttribute : Attribute
    {
        public WorldSystemFilterAttribute(WorldSystemFilterFlags flags) => FilterFlags = flags;

        public WorldSystemFilterFlags FilterFlags { get; }
    }
}
