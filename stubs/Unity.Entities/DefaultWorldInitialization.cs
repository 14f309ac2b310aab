// Stand-in for Unity.Entities' DefaultWorldInitialization and ScriptBehaviourUpdateOrder: finds the game's
// ICustomBootstrap and its systems by reflection, puts each system into its group, and hooks worlds into the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Unity.Entities
{
    public static class DefaultWorldInitialization
    {
        static IEnumerable<Assembly> GameAssemblies() =>
            AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !IsFramework(a.GetName().Name));

        static bool IsFramework(string name) =>
            name.StartsWith("System") || name.StartsWith("Microsoft") || name.StartsWith("xunit") || name.StartsWith("testhost") ||
            name.StartsWith("Newtonsoft") || name.StartsWith("MoonSharp") || name == "mscorlib" || name == "netstandard";

        static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        // Lets the game's ICustomBootstrap make the world; without one, makes a default world with every system.
        public static World Initialize(string defaultWorldName, bool editorWorld = false)
        {
            var bootstrapType = GameAssemblies().SelectMany(LoadableTypes)
                .FirstOrDefault(t => typeof(ICustomBootstrap).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
            if (bootstrapType != null)
            {
                var bootstrap = (ICustomBootstrap)Activator.CreateInstance(bootstrapType);
                if (bootstrap.Initialize(defaultWorldName))
                    return World.DefaultGameObjectInjectionWorld;
            }
            // editorWorld is ignored here, so the world is always flagged Game and the bootstrap
            // is always tried; Unity flags an editor world as Editor and picks its systems by the
            // editor filter.
            var world = new World(defaultWorldName, WorldFlags.Game);
            World.DefaultGameObjectInjectionWorld = world;
            AddSystemsToRootLevelSystemGroups(world, GetAllSystems(WorldSystemFilterFlags.Default));
            ScriptBehaviourUpdateOrder.AddWorldToCurrentPlayerLoop(world);
            return world;
        }

        public static IReadOnlyList<Type> GetAllSystems(WorldSystemFilterFlags filterFlags, bool requireExecuteAlways = false)
        {
            // requireExecuteAlways is ignored in this stub; Unity uses it to keep only systems
            // marked to execute always.
            return GameAssemblies().SelectMany(LoadableTypes)
                .Where(t => typeof(ComponentSystemBase).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters)
                .Where(t => t.GetCustomAttribute<DisableAutoCreationAttribute>(false) == null &&
                            t.Assembly.GetCustomAttribute<DisableAutoCreationAttribute>() == null)
                .Where(t => ((t.GetCustomAttribute<WorldSystemFilterAttribute>(true)?.FilterFlags ?? WorldSystemFilterFlags.Default) & filterFlags) != 0)
                .ToList();
        }

        public static void AddSystemsToRootLevelSystemGroups(World world, IEnumerable<Type> systemTypes)
        {
            var types = systemTypes.ToList();
            var initialization = world.GetOrCreateSystem<InitializationSystemGroup>();
            var simulation = world.GetOrCreateSystem<SimulationSystemGroup>();
            var presentation = world.GetOrCreateSystem<PresentationSystemGroup>();
            var roots = new HashSet<Type> { typeof(InitializationSystemGroup), typeof(SimulationSystemGroup), typeof(PresentationSystemGroup) };

            // Every system is allocated first, then each one's OnCreate runs, as Unity does: a system's OnCreate finds
            // the others with GetExistingSystem, and a group that makes its own subgroups in OnCreate is found below.
            var systems = types.Where(t => !roots.Contains(t)).Select(t => world.GetExistingSystem(t) ?? world.AllocateSystem(t)).ToList();
            foreach (var system in systems.ToList())
            {
                try
                {
                    if (system.World == null)
                        system.CreateInstance(world);
                }
                catch (Exception e)
                {
                    systems.Remove(system);
                    Debug.LogException(e);
                }
            }

            foreach (var system in systems)
            {
                var groupType = system.GetType().GetCustomAttribute<UpdateInGroupAttribute>()?.GroupType ?? typeof(SimulationSystemGroup);
                if (world.GetOrCreateSystem(groupType) is ComponentSystemGroup group)
                    group.AddSystemToUpdateList(system);
                else
                    Debug.LogError($"{system.GetType().Name}: {groupType.Name} is not a ComponentSystemGroup");
            }

            initialization.SortSystems();
            simulation.SortSystems();
            presentation.SortSystems();
        }
    }

    public static class ScriptBehaviourUpdateOrder
    {
        static readonly Dictionary<World, Action[]> Hooks = new Dictionary<World, Action[]>();

        /// <summary>
        /// Unity inserts the three root groups into its PlayerLoop; this stub adds their Update
        /// calls as delegates to the StandInEngine phase lists.
        /// </summary>
        public static void AddWorldToCurrentPlayerLoop(World world)
        {
            if (world == null || Hooks.ContainsKey(world))
                return;
            var hooks = new Action[]
            {
                () => world.GetExistingSystem<InitializationSystemGroup>()?.Update(),
                () => world.GetExistingSystem<SimulationSystemGroup>()?.Update(),
                () => world.GetExistingSystem<PresentationSystemGroup>()?.Update()
            };
            Hooks[world] = hooks;
            StandInEngine.InitializationPhase.Add(hooks[0]);
            StandInEngine.UpdatePhase.Add(hooks[1]);
            StandInEngine.PreLateUpdatePhase.Add(hooks[2]);
        }

        public static bool IsWorldInCurrentPlayerLoop(World world) => world != null && Hooks.ContainsKey(world);

        public static void RemoveWorldFromPlayerLoop(World world)
        {
            if (world == null || !Hooks.TryGetValue(world, out var hooks))
                return;
            Hooks.Remove(world);
            StandInEngine.InitializationPhase.Remove(hooks[0]);
            StandInEngine.UpdatePhase.Remove(hooks[1]);
            StandInEngine.PreLateUpdatePhase.Remove(hooks[2]);
        }
    }
}
