// Stand-in for Unity.Entities' World: a named set of systems with its EntityManager; updates its root system groups.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Entities
{
    [Flags]
    public enum WorldFlags
    {
        None = 0,
        Live = 1,
        Editor = 1 << 1 | Live,
        Game = 1 << 2 | Live,
        Simulation = 1 << 3,
        Conversion = 1 << 4,
        Staging = 1 << 5,
        Shadow = 1 << 6,
        Streaming = 1 << 7,
        GameServer = 1 << 8 | Game,
        GameClient = 1 << 9 | Game,
        GameThinClient = 1 << 10 | Game
    }

    public partial class World : IDisposable
    {
        static readonly List<World> _all = new List<World>();
        readonly List<ComponentSystemBase> _systems = new List<ComponentSystemBase>();
        readonly Dictionary<Type, ComponentSystemBase> _systemLookup = new Dictionary<Type, ComponentSystemBase>();

        public static World DefaultGameObjectInjectionWorld { get; set; }

        // Command buffers awaiting playback, in the order they were made or handed over, with the system that plays them (null: the next one).
        internal readonly List<(EntityCommandBufferSystem System, EntityCommandBuffer Buffer)> PendingPlayback = new List<(EntityCommandBufferSystem, EntityCommandBuffer)>();
        public static IReadOnlyList<World> All => _all;

        public World(string name) : this(name, WorldFlags.Simulation)
        {
        }

        public World(string name, WorldFlags flags)
        {
            Name = name;
            Flags = flags;
            IsCreated = true;
            EntityManager = new EntityManager(this);
            _all.Add(this);
        }

        public string Name { get; }
        public WorldFlags Flags { get; }
        public bool IsCreated { get; private set; }
        public EntityManager EntityManager { get; }
        public IEnumerable<ComponentSystemBase> Systems => _systems;

        public override string ToString() => Name;

        public T CreateSystem<T>() where T : ComponentSystemBase => (T)CreateSystem(typeof(T));

        public ComponentSystemBase CreateSystem(Type type)
        {
            var system = AllocateSystem(type);
            system.CreateInstance(this);
            return system;
        }

        // A system that the world holds (GetExistingSystem finds it) before its OnCreate runs.
        internal ComponentSystemBase AllocateSystem(Type type)
        {
            var system = (ComponentSystemBase)Activator.CreateInstance(type, true);
            _systems.Add(system);
            if (!_systemLookup.ContainsKey(type))
                _systemLookup[type] = system;
            return system;
        }

        public T GetExistingSystem<T>() where T : ComponentSystemBase => (T)GetExistingSystem(typeof(T));

        public ComponentSystemBase GetExistingSystem(Type type)
        {
            if (_systemLookup.TryGetValue(type, out var system))
                return system;
            return _systems.FirstOrDefault(type.IsInstanceOfType);
        }

        public T GetOrCreateSystem<T>() where T : ComponentSystemBase => (T)GetOrCreateSystem(typeof(T));

        public ComponentSystemBase GetOrCreateSystem(Type type) => GetExistingSystem(type) ?? CreateSystem(type);

        public void DestroySystem(ComponentSystemBase system)
        {
            _systems.Remove(system);
            foreach (var key in _systemLookup.Where(p => p.Value == system).Select(p => p.Key).ToList())
                _systemLookup.Remove(key);
            system.DestroyInstance();
        }

        public void Update()
        {
            GetExistingSystem<InitializationSystemGroup>()?.Update();
            GetExistingSystem<SimulationSystemGroup>()?.Update();
            GetExistingSystem<PresentationSystemGroup>()?.Update();
        }

        public void Dispose()
        {
            foreach (var system in _systems.AsEnumerable().Reverse().ToList())
                system.DestroyInstance();
            _systems.Clear();
            _systemLookup.Clear();
            IsCreated = false;
            _all.Remove(this);
            ScriptBehaviourUpdateOrder.RemoveWorldFromPlayerLoop(this);
            if (DefaultGameObjectInjectionWorld == this)
                DefaultGameObjectInjectionWorld = null;
        }

        public static void DisposeAllWorlds()
        {
            foreach (var world in _all.ToList())
                world.Dispose();
        }
    }

    public interface ICustomBootstrap
    {
        bool Initialize(string defaultWorldName);
    }
}
