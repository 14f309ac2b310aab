/*
 * Rebuilds neighbour lists inside a room whenever its contents change. For each room that passes
 * the RoomContentsChanged change filter, every content entry with HasMachineConnections has its
 * ConnectedMachine buffer cleared and refilled with the machines in that room that share its
 * bottom edge and touch its left or right side. The work runs on the main thread through Run,
 * inside PlanningSystemGroup, and a profiler marker times it.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Profiling;

[UpdateInGroup(typeof(PlanningSystemGroup))]
public class UpdateMachineConnections : SystemBase
{
    private EntityQuery m_ConnectionsChanged;
    
    ProfilerMarker m_ConnectMachines = new ProfilerMarker("Connect_Machines");
    
    protected override void OnCreate()
    {
        base.OnCreate();
        m_ConnectionsChanged = GetConnectionsChangedQuery(this);
    }

    protected override void OnUpdate()
    {
        // The profiler scope lasts until OnUpdate returns.
        using var connectProfilingScope = m_ConnectMachines.Auto();

        //Connect the different machines together
        Entities.WithName("update_machine_connections")
            .WithChangeFilter<RoomContentsChanged>()
            .ForEach((
                Entity roomEntity,
                ref DynamicBuffer<RoomContentEntry> contents) =>
            {
                foreach (var content in contents)
                {
                    // Every entry that is checked, whether as the outer content or the inner test,
                    // must have a RoomContent component, because its WorldBounds is read.
                    if (!HasComponent<HasMachineConnections>(content.Value)) continue;
                    var contentBounds = GetComponent<RoomContent>(content.Value).WorldBounds;
                    var connectionBuffer = GetBuffer<ConnectedMachine>(content.Value);
                    // The buffer is cleared first so that neighbours from an earlier layout don't
                    // remain.
                    connectionBuffer.Clear();
                    foreach (var test in contents)
                    {
                        if (!HasComponent<Equipment.Machine>(test.Value)) continue;
                        var testBounds = GetComponent<RoomContent>(test.Value).WorldBounds;
                        // Exact float equality on min.y means only machines on the same row count
                        // as neighbours.
                        if (testBounds.min.y != contentBounds.min.y) continue;
                        // Example: content x 2..4 and test x 4..6 gives test.min.x ==
                        // content.max.x, so the test machine touches on the right.
                        if (testBounds.max.x == contentBounds.min.x ||
                            testBounds.min.x == contentBounds.max.x)
                        {
                            connectionBuffer.Add(new ConnectedMachine
                            {
                                Machine = test.Value,
                            });
                        }
                    }
                }
            }).Run();
    }

    /// <summary>
    /// Public and static so any system can build the same query: read-only RoomContentsChanged with
    /// writable RoomContentEntry.
    /// </summary>
    public static EntityQuery GetConnectionsChangedQuery(ComponentSystemBase componentSystem) =>
        componentSystem.GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<RoomContentsChanged>(),
                    ComponentType.ReadWrite<RoomContentEntry>()
                }
            }
        );
}
