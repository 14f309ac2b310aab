/*
 * Sets up rest tasks for worker NPCs by giving each active, not yet initialized task a destination
 * room and a queue of actions. Each update it snapshots the crew quarters rooms that are neither
 * planned nor under construction, the rooms holding monsters and the monster-free rooms, then
 * hands them to one scheduled job. The job picks the reachable, allowed, non-full, monster-free
 * quarters with the shortest path, or sends a shocked worker to a random monster-free room, or
 * raises a notification. Structural changes go through the NPC command buffer system, which is
 * given the job's handle.
 */
using System;
using System.Linq;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class WorkerInitRest : SystemBase
{
    /// <summary>
    /// Filled by WithStoreEntityQueryInField in OnUpdate with active, uninitialized tasks; passed
    /// to RequireForUpdate so the system only runs when such tasks exist.
    /// </summary>
    EntityQuery _query;
    EntityQuery _crewQuartersQuery;
    EntityQuery _monsterQuery;


    protected override void OnCreate()
    {
        // Rooms that are planned for or under construction are excluded, so workers are never sent
        // to quarters that are not built yet.
        _crewQuartersQuery = GetEntityQuery(
            new EntityQueryDesc {
                All = new [] {
                    ComponentType.ReadOnly<Room>(),
                    ComponentType.ReadOnly<CrewQuarters>()
                },
                None = new [] {
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>()
                }
            }
        );

        _monsterQuery = GetEntityQuery(
            ComponentType.ReadOnly<Monster>(),
            ComponentType.ReadOnly<NPC.State>());

        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var npcCommandBufferSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
        var ecb = npcCommandBufferSystem.CreateCommandBuffer();

        var crewQuarterEntities = _crewQuartersQuery.ToEntityArray(Allocator.TempJob);
        var crewQuarterRooms = _crewQuartersQuery.ToComponentDataArray<Room>(Allocator.TempJob);
        var crewQuarters = _crewQuartersQuery.ToComponentDataArray<CrewQuarters>(Allocator.TempJob);
        var assignmentData = World.GetExistingSystem<WorkerAssignments>().GetAssignmentData();
        var pathFinder = World.GetExistingSystem<RoomGraph>().PathFinder;
        // Unity.Mathematics.Random rejects a zero seed, so the range starts at 1; a fresh seed is
        // drawn every update and the struct is copied into the job.
        var random = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(1, Int32.MaxValue));
        

        // Temp is enough here because this array is only read on the main thread; the collections
        // handed to the job use TempJob and are disposed when it completes.
        var monsterStates = _monsterQuery.ToComponentDataArray<NPC.State>(Allocator.Temp);
        var monsterRooms = new NativeHashSet<Entity>(16, Allocator.TempJob);
        foreach (var monsterState in monsterStates)
        {
            monsterRooms.Add(monsterState.CurrentRoom);
        }

        // Safe rooms are all graph rooms minus monster rooms; with rooms A, B and C and a monster
        // in B, the list is A and C.
        var roomEntities = World.GetExistingSystem<RoomGraph>().Rooms.GetKeyArray(Allocator.Temp);
        var safeRooms = new NativeList<Entity>(128, Allocator.TempJob);
        foreach (var roomEntity in roomEntities)
        {
            if (!monsterRooms.Contains(roomEntity))
            {
                safeRooms.Add(roomEntity);
            }
        }

        Entities
            .WithAll<NPCTask.Active>().WithNone<NPCTask.Initialized>()
            .WithStoreEntityQueryInField(ref _query)
            .WithDeallocateOnJobCompletion(crewQuarters)
            .WithDeallocateOnJobCompletion(crewQuarterEntities)
            .WithDeallocateOnJobCompletion(crewQuarterRooms)
            .WithDisposeOnCompletion(monsterRooms)
            .WithDisposeOnCompletion(safeRooms)
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, ref WorkerTaskRest rest, in NPCTask task) =>
            {
                UnityEngine.Debug.Log("*** INIT REST "+taskEntity+" "+task.Owner);
                // With no eligible crew quarters at all, the else branch raises a permanent
                // notification instead.
                if (crewQuarters.Length > 0)
                {
                    var estimatedDistance = new NativeList<PathNode>(64, Allocator.Temp);
                    var buffer = new NativeList<PathNode>(64, Allocator.Temp);
                    var npcTranslation = GetComponentDataFromEntity<Translation>(true)[task.Owner];
                    var min = Int32.MaxValue;
                    var minIndex = -1;
                    for (int i = 0; i < crewQuarters.Length; i++)
                    {
                        // A candidate must be allowed for this worker by the assignment data and
                        // must not currently hold a monster.
                        if (assignmentData.IsAllowed(task.Owner, crewQuarterEntities[i]) &&
                            !monsterRooms.Contains(crewQuarterEntities[i]))
                        {
                            var restingWorkers = GetBufferFromEntity<Room.RestingWorker>()[crewQuarterEntities[i]];
                            // A room at capacity is skipped; with capacity 4 and 4 resting workers
                            // it is not considered.
                            if (restingWorkers.Length < crewQuarters[i].Capacity)
                            {
                                var bounds = crewQuarterRooms[i].Bounds;
                                // Distance is estimated toward the horizontal center of the room,
                                // one unit above its bounds' y.
                                var p = new float3(bounds.center.x, bounds.y + 1, 0);

                                buffer.Clear();
                                pathFinder.FindPath(npcTranslation.Value, p, buffer,
                                    PathFinderFlags.ConstructionAccess);
                                // Path length in nodes is the distance measure, and an empty path
                                // means unreachable. The strict comparison keeps the earlier room
                                // on ties, so lengths 12, 9 and 9 pick index 1.
                                if (buffer.Length > 0 && buffer.Length < min)
                                {
                                    minIndex = i;
                                    estimatedDistance.Clear();
                                    for (int j = 0; j < buffer.Length; j++)
                                    {
                                        var node = buffer[j];
                                        estimatedDistance.Add(node);
                                    }

                                    min = estimatedDistance.Length;
                                }
                            }
                        }
                    }

                    if (minIndex != -1)
                    {
                        rest.Room = crewQuarterEntities[minIndex];

                        // The reservation is queued on the command buffer and only shows up in the
                        // room's resting-worker buffer after playback.
                        ecb.AppendToBuffer<Room.RestingWorker>(rest.Room, new Room.RestingWorker() { Worker = task.Owner });

                        var bounds = crewQuarterRooms[minIndex].Bounds;
                        // The move target is one unit in from the room's left edge, not the center
                        // used for estimating distance.
                        var p = new float3(bounds.xMin + 1, bounds.y + 1, 0);
                        actions.Add(new NPC.Action()
                        {
                            Type = NPC.ActionType.Move,
                            TargetPosition = p,
                            Flags = (int)PathFinderFlags.ConstructionAccess
                        });
                    }
                    else
                    {
                        // When no quarters are usable, a shocked worker flees to a random safe
                        // room other than its current one; if none exists, no move action is added
                        // and rest.Room keeps its prior value.
                        if (GetComponentDataFromEntity<Worker.State>(true)[task.Owner].Shocked)
                        {
                            var currentRoom = GetComponentDataFromEntity<NPC.State>(true)[task.Owner].CurrentRoom;
                            var targetRooms = new NativeList<Entity>(safeRooms.Length, Allocator.Temp);
                            foreach (var safeRoom in safeRooms)
                            {
                                if (safeRoom != currentRoom)
                                {
                                    targetRooms.Add(safeRoom);
                                }
                            }

                            if (targetRooms.Length > 0)
                            {
                                // NextInt's upper bound is exclusive, so every index of
                                // targetRooms can be chosen.
                                rest.Room = targetRooms[random.NextInt(0, targetRooms.Length)];

                                var bounds = GetComponentDataFromEntity<Room>(true)[rest.Room].Bounds;
                                var p = new float3(bounds.xMin + 1, bounds.y + 1, 0);
                                actions.Add(new NPC.Action()
                                {
                                    Type = NPC.ActionType.Move,
                                    TargetPosition = p,
                                    Flags = (int)PathFinderFlags.ConstructionAccess
                                });
                            }
                        }
                        else
                        // No room to rest in
                        {
                            // A worker that is not shocked and finds no usable quarters only gets
                            // this notification, with no move action.
                            GameEvent.Create<NotificationEvent>(ecb, new NotificationEvent()
                            {
                                TextKey = "Notification/CrewQuartersFull",
                                UserId = NotificationUserId.CrewQuartersFull,
                                Priority = NotificationPriority.Important
                            }, true);
                        }
                    }

                    estimatedDistance.Dispose();
                    buffer.Dispose();
                }
                else
                {
                    UnityEngine.Debug.Log("ADD crew notification");
                    // Unlike the full-quarters notification, this one is marked permanent.
                    GameEvent.Create<NotificationEvent>(ecb, new NotificationEvent()
                    {
                        TextKey = "Notification/NoCrewQuarters",
                        IsPermanent = true,
                        UserId = NotificationUserId.NoCrewQuarters,
                        Priority = NotificationPriority.Important
                    }, true);
                }

                // The Rest action is added in every branch and targets rest.Room, which may still
                // hold its earlier value when no room was chosen.
                actions.Add(new NPC.Action()
                {
                    Type = NPC.ActionType.Rest,
                    Target1 = rest.Room
                });
                ecb.AddComponent(task.Owner, new NPC.CurrentTask() { Task = taskEntity });
                // Marking the task Initialized removes it from this system's query once the buffer
                // plays back, so each task is set up once.
                ecb.AddComponent<NPCTask.Initialized>(taskEntity);
            }).Schedule();

        // Registering the job handle makes the command buffer system wait for this job before
        // playing back its commands.
        npcCommandBufferSystem.AddJobHandleForProducer(Dependency);
    }
}
