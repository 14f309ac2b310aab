/*
 * Moves NPCs out of rooms that are being removed or moved, and finishes the removal or move once
 * no NPC is left inside. OnUpdate counts the NPCs standing in each such room, tags any not yet
 * handled with MoveNPCToSafePlace and records them in the room's MoveNPCToSafety buffer.
 * FindSafePosition walks the room graph, whose edges are RoomGraphEdge values, from a starting
 * room until it reaches a usable destination room.
 */
using System;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;

public struct RoomGraphEdge : IBufferElementData, IEquatable<RoomGraphEdge>
{
    public MovementType MoveType;
    public bool AllowCustomers;
    public bool DestinationUnderConstruction;
    public Entity StartRoom;
    public float3 StartPosition;
    public Entity EndRoom;
    public float3 EndPosition;
    public MoveDirection Direction;

    /// <summary>
    /// Equality compares hash codes only, so MoveType, Direction and the two flags play no part in
    /// it.
    /// </summary>
    public bool Equals(RoomGraphEdge other)
    {
        return GetHashCode() == other.GetHashCode();
    }

    /// <summary>
    /// Mixes the two rooms and the two positions, multiplying by 919 between each XOR so that the
    /// order of the fields affects the result.
    /// </summary>
    public override int GetHashCode() => ((StartRoom.GetHashCode() * 919 ^ StartPosition.GetHashCode()) * 919 ^ EndRoom.GetHashCode()) * 919 ^ EndPosition.GetHashCode();
}

[UpdateAfter(typeof(CheckPathsForRemovedRooms))]
[UpdateBefore(typeof(NPCTaskNextAction))]
[UpdateInGroup(typeof(NPCSystemGroup))]
public class ClearRoomsMarkedForRemoval : SystemBase
{
    private EntityQuery _npcQuery;

    protected override void OnCreate()
    {
        _npcQuery = GetEntityQuery(ComponentType.ReadOnly<NPC.State>(), ComponentType.ReadOnly<Translation>());
        RequireForUpdate(_query);
    }

    /// <summary>
    /// Carries the state of one search across the recursive calls. Dispose releases usedEdges only.
    /// </summary>
    internal struct SafeRoomSearch : IDisposable
    {
        public NativeMultiHashMap<Entity, RoomGraphEdge> edges;
        public NativeHashSet<RoomGraphEdge> usedEdges;
        public Unity.Mathematics.Random random;
        public Entity safeRoom;

        public void Dispose()
        {
            usedEdges.Dispose();
        }
    }
    
    /// <summary>
    /// Depth-first search over outgoing edges that stops at the first destination room that exists,
    /// is not Removed and is not under construction, and stores it in safeRoom. For example, with
    /// edges A→B and B→C where B is Removed, A→B fails, the search recurses into B, and C is
    /// returned.
    /// </summary>
    internal static bool FindSafePosition(ref SafeRoomSearch data, Entity startingRoom)
    {
        EntityManager e = World.DefaultGameObjectInjectionWorld.EntityManager;
        foreach (RoomGraphEdge outgoingEdge in data.edges.GetValuesForKey(startingRoom))
        {
            if (data.usedEdges.Contains(outgoingEdge))
                continue;
            
            // Marking the edge before it is tested means each edge is tried at most once per
            // search, so cycles in the graph cannot recurse forever.
            data.usedEdges.Add(outgoingEdge);
            if (!outgoingEdge.DestinationUnderConstruction && 
                e.HasComponent<Room>(outgoingEdge.EndRoom) && 
                !e.HasComponent<Room.Removed>(outgoingEdge.EndRoom))
            {
                data.safeRoom = outgoingEdge.EndRoom;
                return true;
            }
            if (FindSafePosition(ref data, outgoingEdge.EndRoom))
                return true;
        }

        return false;
    }
    
    private EntityQuery _query;

    protected override void OnUpdate()
    {
        // The NPC list is taken before the job runs, because the job only reads it.
        NativeArray<Entity> npcs = _npcQuery.ToEntityArray(World.UpdateAllocator.ToAllocator);
        EntityCommandBuffer ecb = new EntityCommandBuffer(World.UpdateAllocator.ToAllocator);
        EntityCommandBuffer lateEcb = new EntityCommandBuffer(World.UpdateAllocator.ToAllocator);

        Entities
            .WithName("Clear_Removed_Rooms")
            .WithStoreEntityQueryInField(ref _query)
            .WithAll<MoveNPCToSafety>()
            .WithAny<MarkedForRemoval, Room.Moved>()
            .WithNone<PlannedForConstruction, Room.Removed>()
            .WithReadOnly(npcs)
            .ForEach((Entity roomEntity, ref DynamicBuffer<MoveNPCToSafety> safeNPCs, in Room room) =>
            {
                // This counts every NPC still inside, including those already sent away, so the
                // room is only finished once all of them have left.
                int stillInside = 0;
                for (int index = 0; index < npcs.Length; index++)
                {
                    if (HasComponent<Translation>(npcs[index]))
                    {
                        Vector3Int tilePosition = House.WorldToTile(GetComponent<Translation>(npcs[index]).Value);
                        NPC.State npcState = GetComponent<NPC.State>(npcs[index]);
                        // An NPC counts as inside if its tile lies within the room's bounds or if
                        // its state still names this room.
                        if (room.Bounds.Contains(tilePosition) || npcState.CurrentRoom == roomEntity)
                        {
                            ++stillInside;
                            bool npcAlreadyProcessed = false;
                            foreach (MoveNPCToSafety safeNPC in safeNPCs)
                            {
                                if (safeNPC.NPC == npcs[index])
                                {
                                    npcAlreadyProcessed = true;
                                    break;
                                }
                            }
                            // Structural changes cannot run inside the job, so they are queued in
                            // the command buffer.
                            if (!npcAlreadyProcessed)
                            {
                                ecb.AddComponent<MoveNPCToSafePlace>(npcs[index]);
                                ecb.AppendToBuffer(roomEntity, new MoveNPCToSafety() {NPC = npcs[index]});
                            }
                        }
                    }
                }

                if (stillInside == 0)
                {
                    if (HasComponent<MarkedForRemoval>(roomEntity))
                        lateEcb.AddComponent<Room.Removed>(roomEntity);
                    else
                    {
                        lateEcb.RemoveComponent<Room.Moved>(roomEntity);
                        // A moved room survives, so its list is cleared, letting NPCs be processed
                        // again on a later move.
                        safeNPCs.Clear();
                    }
                }
            }).Schedule();
        // The job must finish before playback. ecb runs before lateEcb, so NPC tags and buffer
        // entries are applied before a room is marked Removed or loses Moved.
        Dependency.Complete();
        ecb.Playback(EntityManager);
        lateEcb.Playback(EntityManager);
    }
}
