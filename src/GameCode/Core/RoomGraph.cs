/*
 * Keeps a graph of rooms and the walking and stair links between them, updated as room entities
 * appear or are destroyed. When there is work, rooms without the State marker are registered and
 * entities that kept State after losing Room are unregistered. The rooms touching either kind of
 * change are gathered, all of their edges are dropped, and edges are rebuilt to side-by-side rooms
 * on the same floor and to staircases stacked directly above or below. Every edge is stored twice,
 * in the shared _edges map keyed by start room and in the start room's RoomGraphEdge buffer, and
 * removals clear both. The rooms, edges, type index and entrance list are Persistent native
 * containers exposed through properties, handed to the PathFinder and freed in OnDestroy.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateBefore(typeof(NPCSystemGroup))]
public partial class RoomGraph : SystemBase
{
    /// <summary>
    /// Marker added through the command buffer once a room is in the graph. A Room without it is
    /// new, and an entity that still has it without Room has been destroyed and must leave the
    /// graph before the marker goes.
    /// </summary>
    public struct State : ISystemStateComponentData
    {
    }

    /// <summary>
    /// Every entity with a Room, whatever its construction or removal state.
    /// </summary>
    public EntityQuery roomQuery;
    /// <summary>
    /// Rooms with no construction or removal component, i.e. finished and standing.
    /// </summary>
    public EntityQuery existingRoomsQuery;
    /// <summary>
    /// Rooms not removed or marked for removal, including those still planned or being built.
    /// </summary>
    public EntityQuery notRemovedRoomsQuery;

    /// <summary>
    /// Outgoing edges keyed by start room; holds the same edges as the rooms' RoomGraphEdge
    /// buffers.
    /// </summary>
    NativeMultiHashMap<Entity, RoomGraphEdge> _edges;
    /// <summary>
    /// The Room data copied in when each room was registered, keyed by entity.
    /// </summary>
    NativeHashMap<Entity, Room> _rooms;
    /// <summary>
    /// Rooms indexed by their type cast to int; a room is removed before being re-added, so it sits
    /// under only its current type.
    /// </summary>
    NativeMultiHashMap<int, Entity> _roomsByType;
    NativeList<House.Entrance> _entrances;
    PathFinder _pathfinder;
    EntityQuery _updateQuery;
    EntityQuery _deleteQuery;
    EndGameSimulationCommandBufferSystem _ecbSystem;

    public NativeMultiHashMap<Entity, RoomGraphEdge> Edges
    {
        get { return _edges; }
    }

    public NativeHashMap<Entity, Room> Rooms
    {
        get { return _rooms; }
    }

    public NativeMultiHashMap<int, Entity> RoomsByType
    {
        get { return _roomsByType; }
    }

    public NativeList<House.Entrance> Entrances
    {
        get { return _entrances; }
    }

    public PathFinder PathFinder
    {
        get { return _pathfinder; }
    }

    protected override void OnCreate()
    {
        _ecbSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<EndGameSimulationCommandBufferSystem>();
        roomQuery = GetEntityQuery(ComponentType.ReadOnly<Room>());
        existingRoomsQuery = GetEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<Room>()
            },
            None = new ComponentType[]
            {
                ComponentType.ReadOnly<PlannedForConstruction>(),
                ComponentType.ReadOnly<UnderConstruction>(),
                ComponentType.ReadOnly<Room.Removed>(),
                ComponentType.ReadOnly<MarkedForRemoval>()
            }
        });

        notRemovedRoomsQuery = GetEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<Room>()
            },
            None = new ComponentType[]
            {
                ComponentType.ReadOnly<Room.Removed>(),
                ComponentType.ReadOnly<MarkedForRemoval>()
            }
        });

        _edges = new NativeMultiHashMap<Entity, RoomGraphEdge>(200, Allocator.Persistent);
        _rooms = new NativeHashMap<Entity, Room>(100, Allocator.Persistent);
        _roomsByType = new NativeMultiHashMap<int, Entity>(100, Allocator.Persistent);
        _entrances = new NativeList<House.Entrance>(16, Allocator.Persistent);
        // The PathFinder is given the containers created just above, so they must exist first, and
        // it is disposed alongside them.
        _pathfinder = new PathFinder(Allocator.Persistent, _rooms, _edges, _entrances);

        // Rooms without State, i.e. not yet put in the graph.
        _updateQuery = GetEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<Room>()
            },
            None = new ComponentType[]
            {
                ComponentType.ReadOnly<State>()
            }
        });

        // Entities still holding State after their Room component is gone: destroyed rooms
        // awaiting cleanup.
        _deleteQuery = GetEntityQuery(new EntityQueryDesc
        {
            None = new ComponentType[]
            {
                ComponentType.ReadOnly<Room>()
            },
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<State>()
            }
        });
    }

    protected override void OnDestroy()
    {
        _edges.Dispose();
        _rooms.Dispose();
        _roomsByType.Dispose();
        _entrances.Dispose();
        _pathfinder.Dispose();
    }

    protected override void OnUpdate()
    {
        // Nothing was added or destroyed, so the graph is left as is and no RoomGraphUpdated event
        // is raised.
        if (_updateQuery.IsEmpty && _deleteQuery.IsEmpty)
        {
            return;
        }

        // State changes play back later in EndGameSimulationCommandBufferSystem, so until then the
        // queries still match the rooms handled here.
        var ecb = _ecbSystem.CreateCommandBuffer();
        // Edge buffers are writable because MakeEdge and RemoveEdges edit them in place.
        var lookups = new RoomLookups
        {
            rooms = GetComponentDataFromEntity<Room>(true),
            plannedForConstruction = GetComponentDataFromEntity<PlannedForConstruction>(true),
            underConstruction = GetComponentDataFromEntity<UnderConstruction>(true),
            markedForRemoval = GetComponentDataFromEntity<MarkedForRemoval>(true),
            edges = GetBufferFromEntity<RoomGraphEdge>(false)
        };
        var constructionBounds = GameManager.HouseSceneManager.Scene.constructionBounds;
        // Includes planned, unfinished and marked rooms, so all of them can be found as neighbors
        // and have their buffers cleared of stale edges.
        var allRooms = roomQuery.ToEntityArray(Allocator.Temp);
        var deletedRooms = _deleteQuery.ToEntityArray(Allocator.Temp);
        var updatedRooms = _updateQuery.ToEntityArray(Allocator.Temp);

        // Rooms whose edges must be rebuilt: the added/changed ones, and every room that was or will be next to them
        var relink = new NativeHashSet<Entity>(32, Allocator.Temp);
        foreach (var roomEntity in updatedRooms)
        {
            relink.Add(roomEntity);
            // Rooms it was linked to before, and the rooms beside it now, both need fresh edges.
            AddConnectedRooms(roomEntity, lookups, ref relink);
            for (int direction = -1; direction <= 1; direction += 2)
            {
                var neighbor = FindNeighbor(allRooms, constructionBounds, roomEntity, lookups.rooms, direction);
                if (neighbor != Entity.Null)
                {
                    relink.Add(neighbor);
                }
            }
        }

        // Rooms that are gone leave the graph
        foreach (var roomEntity in deletedRooms)
        {
            // Its former neighbors are rebuilt without it.
            AddConnectedRooms(roomEntity, lookups, ref relink);
            // A deleted room has no Room component, so it must not reach the rebuild loop, which
            // reads lookups.rooms for each entry.
            relink.Remove(roomEntity);
            // Edges that start or end at the room go from the shared map first, then from every
            // remaining room's buffer.
            RemoveEdgesWithRoom(_edges, roomEntity);
            RemoveEdges(allRooms, lookups.edges, roomEntity);
            RemoveRoomFromTypeMap(ref _roomsByType, roomEntity);
            _rooms.Remove(roomEntity);
            // Dropping State lets the destroyed entity be cleaned up and takes it out of
            // _deleteQuery.
            ecb.RemoveComponent<State>(roomEntity);
        }

        var relinkRooms = relink.ToNativeArray(Allocator.Temp);
        // Clearing every edge of the rooms to be rebuilt, both ways, means the re-adding below
        // cannot duplicate an edge to a room outside the set.
        foreach (var roomEntity in relinkRooms)
        {
            RemoveEdgesWithRoom(_edges, roomEntity);
            RemoveEdges(allRooms, lookups.edges, roomEntity);
        }

        foreach (var roomEntity in updatedRooms)
        {
            var room = lookups.rooms[roomEntity];
            // For a new room this finds nothing and changes nothing.
            RemoveRoomFromTypeMap(ref _roomsByType, roomEntity);
            _roomsByType.Add((int)room.Type, roomEntity);
            _rooms[roomEntity] = room;
            // Takes the room out of _updateQuery once the buffer plays back.
            ecb.AddComponent<State>(roomEntity);
        }

        // Each pair of connected rooms is linked once: by the first of the two that is rebuilt
        var linked = new NativeHashSet<Entity>(32, Allocator.Temp);
        foreach (var roomEntity in relinkRooms)
        {
            for (int direction = -1; direction <= 1; direction += 2)
            {
                var neighbor = FindNeighbor(allRooms, constructionBounds, roomEntity, lookups.rooms, direction);
                // A neighbor already in linked added the edges both ways when it was rebuilt.
                // Example: A and B side by side are both relinked; A adds A→B and B→A, then B
                // finds A in linked and adds nothing.
                if (neighbor != Entity.Null && !linked.Contains(neighbor))
                {
                    AddNeighborEdges(roomEntity, neighbor, ref lookups, direction, ref _edges);
                }
            }

            // Only staircases look for stair links, and they check every room, since the partner
            // above or below may not be in the rebuild set.
            if (lookups.rooms[roomEntity].IsStaircase)
            {
                foreach (var other in allRooms)
                {
                    if (other != roomEntity && !linked.Contains(other) && IsStairNeighbor(lookups.rooms[roomEntity], lookups.rooms[other]))
                    {
                        AddStairEdges(roomEntity, other, ref lookups, ref _edges);
                    }
                }
            }

            linked.Add(roomEntity);
        }

        // Let the entrances, accessibility and stats catch up
        GameEvent.Create(new RoomGraphUpdated(), true);

        linked.Dispose();
        relinkRooms.Dispose();
        relink.Dispose();
        updatedRooms.Dispose();
        deletedRooms.Dispose();
        allRooms.Dispose();
    }

    /// <summary>
    /// Adds the end room of each edge this room has in _edges, skipping end rooms whose Room
    /// component is gone.
    /// </summary>
    void AddConnectedRooms(Entity roomEntity, RoomLookups lookups, ref NativeHashSet<Entity> rooms)
    {
        foreach (var edge in _edges.GetValuesForKey(roomEntity))
        {
            if (lookups.rooms.HasComponent(edge.EndRoom))
            {
                rooms.Add(edge.EndRoom);
            }
        }
    }

    // Staircases stacked right on top of each other are joined by stairs
    static bool IsStairNeighbor(Room room, Room other)
    {
        if (!other.IsStaircase)
        {
            return false;
        }

        // One room's bottom must equal the other's top, in either order, and their x ranges must
        // overlap strictly. Example: x 4–8, y 0–3 and x 6–10, y 3–6 touch at y 3 and share x 6–8.
        bool touching = other.Bounds.min.y == room.Bounds.max.y || room.Bounds.min.y == other.Bounds.max.y;
        bool overlapping = other.Bounds.min.x < room.Bounds.max.x && room.Bounds.min.x < other.Bounds.max.x;
        return touching && overlapping;
    }

    /// <summary>
    /// Adds a ClimbStairs edge each way, each carrying whether its destination admits customers and
    /// is planned or under construction. No edge is made into a room marked for removal, though the
    /// edge out of it still is.
    /// </summary>
    static void AddStairEdges(Entity room, Entity other, ref RoomLookups lookups, ref NativeMultiHashMap<Entity, RoomGraphEdge> edges)
    {
        bool roomUnderConstruction = lookups.plannedForConstruction.HasComponent(room) || lookups.underConstruction.HasComponent(room);
        bool otherUnderConstruction = lookups.plannedForConstruction.HasComponent(other) || lookups.underConstruction.HasComponent(other);

        BoundsInt roomBounds = lookups.rooms[room].Bounds;
        BoundsInt otherBounds = lookups.rooms[other].Bounds;
        // Both ends share one x, 1.25 past the larger left edge, so the stair edge is vertical:
        // left edges 4 and 6 give 7.25, at one above each room's bottom.
        float x = math.max(roomBounds.x, otherBounds.x) + 1.25f;
        var roomPos = new float3(x, roomBounds.y + 1, 0);
        var otherPos = new float3(x, otherBounds.y + 1, 0);

        if (!lookups.markedForRemoval.HasComponent(other))
        {
            edges.Add(room, MakeEdge(lookups.edges[room], room, other, roomPos, otherPos,
                MovementType.ClimbStairs,
                lookups.rooms[other].AllowCustomers,
                underConstruction: otherUnderConstruction));
        }

        if (!lookups.markedForRemoval.HasComponent(room))
        {
            edges.Add(other, MakeEdge(lookups.edges[other], other, room, otherPos, roomPos,
                MovementType.ClimbStairs,
                lookups.rooms[room].AllowCustomers,
                underConstruction: roomUnderConstruction));
        }
    }

    /// <summary>
    /// Returns the room on the same floor whose outer column meets this room's outer column on the
    /// given side (-1 left, +1 right), or Entity.Null.
    /// </summary>
    static Entity FindNeighbor(NativeArray<Entity> rooms, BoundsInt constructionBounds, Entity roomEntity, ComponentDataFromEntity<Room> roomLookup, int direction)
    {
        Room room = roomLookup[roomEntity];
        // Going right, max.x - 1 is used because max is exclusive.
        int x = direction < 0 ? room.Bounds.min.x : room.Bounds.max.x - 1;
        Entity neighbor = Entity.Null;
        // Columns within two of the construction bounds' edges are never searched, so a room
        // reaching there gets no neighbor on that side.
        while (x > constructionBounds.min.x + 2 && x < constructionBounds.max.x - 2 && neighbor == Entity.Null)
        {
            for (int i = 0; i < rooms.Length; i++)
            {
                if (rooms[i] == roomEntity)
                {
                    continue;
                }

                BoundsInt roomBounds = roomLookup[rooms[i]].Bounds;
                if (roomBounds.min.y != room.Bounds.min.y)
                {
                    continue;
                }

                // Going left the other room's last column must be x; going right its first column
                // must be. Example: a room spanning x 10–14 going right starts at 13 and matches a
                // room with min.x 13.
                if (direction < 0 && roomBounds.max.x - 1 != x)
                {
                    continue;
                }

                if (direction > 0 && roomBounds.min.x != x)
                {
                    continue;
                }

                // There is no break, so if several rooms match, the last one in the array wins.
                neighbor = rooms[i];
            }

            // Only rooms with bottom at y -1 step x outward one column per pass until a room is
            // found or the bounds are hit; other floors try only the adjacent column. Example: at
            // y -1 going left from 10 with no match, 9 is tried next, then 8.
            if (room.Bounds.min.y != -1)
            {
                break;
            }

            x += direction;
        }

        return neighbor;
    }

    /// <summary>
    /// Adds a Walk edge each way between side-by-side rooms, leaving out any edge whose destination
    /// is marked for removal.
    /// </summary>
    static void AddNeighborEdges(Entity room, Entity other, ref RoomLookups lookups, int direction, ref NativeMultiHashMap<Entity, RoomGraphEdge> edges)
    {
        bool roomUnderConstruction = lookups.plannedForConstruction.HasComponent(room) || lookups.underConstruction.HasComponent(room);
        bool otherUnderConstruction = lookups.plannedForConstruction.HasComponent(other) || lookups.underConstruction.HasComponent(other);

        DynamicBuffer<RoomGraphEdge> roomEdges = lookups.edges[room];
        DynamicBuffer<RoomGraphEdge> otherEdges = lookups.edges[other];
        BoundsInt roomBounds = lookups.rooms[room].Bounds;
        BoundsInt otherBounds = lookups.rooms[other].Bounds;
        // Negative direction means other lies to the left: the room's point sits 1.25 inside its
        // left edge and other's 1.25 inside other's right edge; the else branch mirrors this.
        // Example: room from x 10, other ending at 11 give 11.25 and 9.75.
        if (direction < 0)
        {
            if (!lookups.markedForRemoval.HasComponent(other))
            {
                edges.Add(room, MakeEdge(roomEdges, room, other,
                    startPos: new float3(roomBounds.x + 1.25f, roomBounds.y + 1, 0),
                    endPos: new float3(otherBounds.max.x - 1.25f, otherBounds.y + 1, 0),
                    MovementType.Walk,
                    lookups.rooms[other].AllowCustomers,
                    underConstruction: otherUnderConstruction));
            }

            if (!lookups.markedForRemoval.HasComponent(room))
            {
                edges.Add(other, MakeEdge(otherEdges, other, room,
                    startPos: new float3(otherBounds.max.x - 1.25f, otherBounds.y + 1, 0),
                    endPos: new float3(roomBounds.x + 1.25f, roomBounds.y + 1, 0),
                    MovementType.Walk,
                    lookups.rooms[room].AllowCustomers,
                    underConstruction: roomUnderConstruction));
            }
        }
        else
        {
            if (!lookups.markedForRemoval.HasComponent(other))
            {
                edges.Add(room, MakeEdge(roomEdges, room, other,
                    startPos: new float3(roomBounds.max.x - 1.25f, roomBounds.y + 1, 0),
                    endPos: new float3(otherBounds.x + 1.25f, otherBounds.y + 1, 0),
                    MovementType.Walk,
                    lookups.rooms[other].AllowCustomers,
                    underConstruction: otherUnderConstruction));
            }

            if (!lookups.markedForRemoval.HasComponent(room))
            {
                edges.Add(other, MakeEdge(otherEdges, other, room,
                    startPos: new float3(otherBounds.x + 1.25f, otherBounds.y + 1, 0),
                    endPos: new float3(roomBounds.max.x - 1.25f, roomBounds.y + 1, 0),
                    MovementType.Walk,
                    lookups.rooms[room].AllowCustomers,
                    underConstruction: roomUnderConstruction));
            }
        }
    }

    /// <summary>
    /// Scans the type keys for the room and removes it from the first key holding it; a room not in
    /// the map leaves it unchanged.
    /// </summary>
    static void RemoveRoomFromTypeMap(ref NativeMultiHashMap<int, Entity> map, Entity room)
    {
        var typeKeys = map.GetKeyArray(Allocator.Temp);
        // -1 means no key holding the room has been found yet.
        int key = -1;
        for (int i = 0; i < typeKeys.Length && key == -1; i++)
        {
            var entities = map.GetValuesForKey(typeKeys[i]);
            foreach (var entity in entities)
            {
                if (entity == room)
                {
                    key = typeKeys[i];
                    break;
                }
            }
        }

        if (key != -1)
        {
            map.Remove(key, room);
        }

        typeKeys.Dispose();
    }

    /// <summary>
    /// For each room in rooms, swap-removes from its buffer every edge starting or ending at
    /// roomEntity, so buffer order is not kept.
    /// </summary>
    static void RemoveEdges(NativeArray<Entity> rooms, BufferFromEntity<RoomGraphEdge> edgeBuffers, Entity roomEntity)
    {
        for (int i = 0; i < rooms.Length; i++)
        {
            DynamicBuffer<RoomGraphEdge> buffer = edgeBuffers[rooms[i]];
            NativeArray<RoomGraphEdge> edges = buffer.AsNativeArray();
            int j = 0;
            while (j < edges.Length)
            {
                RoomGraphEdge edge = edges[j];
                if (edge.StartRoom == roomEntity || edge.EndRoom == roomEntity)
                {
                    // The last edge moves into slot j and j is not advanced, so the moved edge is
                    // tested too; the array view is taken again after the buffer shrinks.
                    buffer[j] = buffer[buffer.Length - 1];
                    buffer.RemoveAt(buffer.Length - 1);
                    edges = buffer.AsNativeArray();
                    continue;
                }
                j++;
            }
        }
    }

    /// <summary>
    /// Removes each matching edge through the iterator, so both the room's outgoing edges and other
    /// rooms' edges into it go.
    /// </summary>
    static void RemoveEdgesWithRoom(NativeMultiHashMap<Entity, RoomGraphEdge> edges, Entity roomEntity)
    {
        var startKeys = edges.GetKeyArray(Allocator.TempJob);
        for (int i = 0; i < startKeys.Length; i++)
        {
            if (edges.TryGetFirstValue(startKeys[i], out RoomGraphEdge edge, out NativeMultiHashMapIterator<Entity> it))
            {
                do
                {
                    if (edge.StartRoom == roomEntity || edge.EndRoom == roomEntity)
                    {
                        edges.Remove(it);
                    }
                }
                while (edges.TryGetNextValue(out edge, ref it));
            }
        }
        startKeys.Dispose();
    }

    /// <summary>
    /// Appends the edge to the start room's buffer and returns it so the caller can also add it to
    /// _edges.
    /// </summary>
    static RoomGraphEdge MakeEdge(DynamicBuffer<RoomGraphEdge> edgeBuffer, Entity fromRoom, Entity toRoom, float3 startPos, float3 endPos, MovementType moveType = MovementType.Walk, bool allowCustomers = false, bool underConstruction = false)
    {
        var edge = new RoomGraphEdge
        {
            StartRoom = fromRoom,
            EndRoom = toRoom,
            StartPosition = startPos,
            EndPosition = endPos,
            MoveType = moveType,
            AllowCustomers = allowCustomers,
            DestinationUnderConstruction = underConstruction
        };

        // Equal coordinates give Left or Down.
        if (moveType == MovementType.Walk)
        {
            edge.Direction = startPos.x < endPos.x ? MoveDirection.Right : MoveDirection.Left;
        }
        else if (moveType == MovementType.ClimbStairs)
        {
            edge.Direction = startPos.y < endPos.y ? MoveDirection.Up : MoveDirection.Down;
        }

        edgeBuffer.Add(edge);

        return edge;
    }

    /// <summary>
    /// Lookups gathered once per update and passed to the static helpers; only edges is writable.
    /// </summary>
    struct RoomLookups
    {
        [ReadOnly]
        public ComponentDataFromEntity<Room> rooms;
        [ReadOnly]
        public ComponentDataFromEntity<PlannedForConstruction> plannedForConstruction;
        [ReadOnly]
        public ComponentDataFromEntity<UnderConstruction> underConstruction;
        [ReadOnly]
        public ComponentDataFromEntity<MarkedForRemoval> markedForRemoval;
        public BufferFromEntity<RoomGraphEdge> edges;
    }
}
