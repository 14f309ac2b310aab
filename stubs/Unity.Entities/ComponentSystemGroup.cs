// Stand-in for Unity.Entities' ComponentSystemGroup and the root groups: holds systems, sorts them by
// UpdateInGroup's OrderFirst/OrderLast and UpdateBefore/UpdateAfter, and updates them in order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Unity.Entities
{
    public interface IFixedRateManager
    {
        bool ShouldGroupUpdate(ComponentSystemGroup group);
        float Timestep { get; set; }
    }

    public partial class ComponentSystemGroup : SystemBase
    {
        readonly List<ComponentSystemBase> _systems = new List<ComponentSystemBase>();
        bool _dirty;

        public IReadOnlyList<ComponentSystemBase> Systems
        {
            get
            {
                SortSystems();
                return _systems;
            }
        }

        public IFixedRateManager FixedRateManager { get; set; }

        public void AddSystemToUpdateList(ComponentSystemBase system)
        {
            if (system == null || _systems.Contains(system))
                return;
            _systems.Add(system);
            _dirty = true;
        }

        public void RemoveSystemFromUpdateList(ComponentSystemBase system)
        {
            _dirty |= _systems.Remove(system);
        }

        public void SortSystems()
        {
            foreach (var group in _systems.OfType<ComponentSystemGroup>())
                group.SortSystems();
            if (!_dirty)
                return;
            _dirty = false;
            var sorted = OrderSystems(_systems);
            _systems.Clear();
            _systems.AddRange(sorted);
        }

        static int Band(ComponentSystemBase system)
        {
            var attribute = system.GetType().GetCustomAttribute<UpdateInGroupAttribute>();
            return attribute == null ? 1 : attribute.OrderFirst ? 0 : attribute.OrderLast ? 2 : 1;
        }

        // Systems are taken in the order of their type names, then each band (first, middle, last) is put in
        // UpdateBefore/UpdateAfter order; a constraint naming a system outside this group or band is ignored.
        static List<ComponentSystemBase> OrderSystems(List<ComponentSystemBase> systems)
        {
            var result = new List<ComponentSystemBase>();
            foreach (var band in systems.GroupBy(Band).OrderBy(g => g.Key))
            {
                var members = band.OrderBy(s => s.GetType().FullName, StringComparer.Ordinal).ToList();
                var after = members.ToDictionary(s => s, s => new HashSet<ComponentSystemBase>());
                foreach (var s in members)
                {
                    foreach (var a in s.GetType().GetCustomAttributes<UpdateAfterAttribute>())
                        foreach (var other in members.Where(o => o.GetType() == a.SystemType))
                            after[s].Add(other);
                    foreach (var b in s.GetType().GetCustomAttributes<UpdateBeforeAttribute>())
                        foreach (var other in members.Where(o => o.GetType() == b.SystemType))
                            after[other].Add(s);
                }
                var placed = new HashSet<ComponentSystemBase>();
                while (placed.Count < members.Count)
                {
                    var next = members.FirstOrDefault(s => !placed.Contains(s) && after[s].All(placed.Contains));
                    // On a cycle this stub logs an error and places the first unplaced system in
                    // type-name order, then goes on; Unity's sorter throws an exception instead.
                    if (next == null)
                    {
                        UnityEngine.Debug.LogError("Found a cycle in the UpdateBefore/UpdateAfter order of " +
                                                   string.Join(", ", members.Where(s => !placed.Contains(s)).Select(s => s.GetType().Name)));
                        next = members.First(s => !placed.Contains(s));
                    }
                    placed.Add(next);
                    result.Add(next);
                }
            }
            return result;
        }

        protected override void OnUpdate()
        {
            SortSystems();
            if (FixedRateManager == null)
            {
                UpdateAllSystems();
                return;
            }
            while (FixedRateManager.ShouldGroupUpdate(this))
                UpdateAllSystems();
        }

        void UpdateAllSystems()
        {
            // Iterates over a copy, so a system that adds or removes systems during its update
            // does not change this pass.
            foreach (var system in _systems.ToArray())
            {
                try
                {
                    system.Update();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
                if (World == null || !World.IsCreated)
                    return;
            }
        }

        public override bool ShouldRunSystem() => true;
    }

    public class InitializationSystemGroup : ComponentSystemGroup
    {
    }

    public class SimulationSystemGroup : ComponentSystemGroup
    {
    }

    public class PresentationSystemGroup : ComponentSystemGroup
    {
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    public class LateSimulationSystemGroup : ComponentSystemGroup
    {
    }

    [UpdateInGroup(typeof(InitializationSystemGroup), OrderFirst = true)]
    public class BeginInitializationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
    }

    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    public class EndInitializationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    public class BeginSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    [UpdateAfter(typeof(LateSimulationSystemGroup))]
    public class EndSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
    }

    [UpdateInGroup(typeof(PresentationSystemGroup), OrderFirst = true)]
    public class BeginPresentationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
    }
}
