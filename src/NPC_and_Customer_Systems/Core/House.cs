/*
 * Keeps the house's street entrances and a set of coordinate and room-lookup helpers on one
 * singleton House entity. When rooms or the room graph are flagged as changed, UpdateEntrances
 * rebuilds both the House Entrance buffer and the RoomGraph's Entrances list from the ground-floor
 * rooms. It keeps an entrance at the far left and far right only when no corridor already leads
 * out that side and a customer can path from it to a shop. The static helpers convert between
 * tile, world and room-grid coordinates and search room maps by position. Several of them read the
 * default world's RoomGraph, so they expect that system to exist.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AddressableAssets;

public partial struct House : IComponentData
{
    /// <summary>
    /// Tag component whose presence on any entity wakes UpdateEntrances, which removes it from the
    /// house entity once the entrances are rebuilt.
    /// </summary>
    public struct RoomsUpdated : IComponentData
    {
    }

    /// <summary>
    /// Size of one room cell in world units; the room/world conversions below scale x by RoomWidth
    /// and y by FloorHeight.
    /// </summary>
    public static readonly float RoomWidth = 1.0f;
    public static readonly float FloorHeight = 1.6f;

    public int RoomSerial;

    /// <summary>
    /// Runs after RoomGraph has refreshed its rooms and edges and before the NPC systems, so those
    /// systems read the rebuilt entrances.
    /// </summary>
    [UpdateAfter(typeof(RoomGraph))]
    [UpdateBefore(typeof(NPCSystemGroup))]
    [UpdateInGroup(typeof(GameSimulationGroup))]
    public class UpdateEntrances : SystemBase
    {
        EntityQuery _roomQuery;

        protected override void OnCreate()
        {
            // Matches entities carrying either change tag; together with the requirements below,
            // OnUpdate is skipped whenever neither tag exists or there is no House singleton.
            _roomQuery = GetEntityQuery(new EntityQueryDesc
            {
                Any = new ComponentType[] {
                    ComponentType.ReadOnly<RoomGraphUpdated>(),
                    ComponentType.ReadOnly<House.RoomsUpdated>()
                },
            });
            RequireSingletonForUpdate<House>();
            RequireForUpdate(_roomQuery);
        }

        protected override void OnUpdate()
        {
            var houseEntity = GetSingletonEntity<House>();
            var entrances = GetBuffer<Entrance>(houseEntity);
            var roomGraph = World.GetExistingSystem<RoomGraph>();
            var allRooms = roomGraph.Rooms;
            var edges = roomGraph.Edges;
            var entrancesList = roomGraph.Entrances;
            var lookup = GetBufferFromEntity<RoomGraphEdge>(true);

            // Both collections are cleared first, so an entrance that is no longer valid
            // disappears and repeated runs never add duplicates.
            entrances.Clear();
            entrancesList.Clear();

            Entity leftRoom = Entity.Null;
            Entity rightRoom = Entity.Null;
            // Sentinels: leftmost starts with xMin at int.MaxValue, and rightmost, with size zero,
            // has xMax at int.MinValue, so the first qualifying room beats both.
            BoundsInt leftmost = new BoundsInt(int.MaxValue, 0, 0, 0, 0, 0);
            BoundsInt rightmost = new BoundsInt(int.MinValue, 0, 0, 0, 0, 0);

            // Find leftmost and rightmost rooms
            foreach (var kv in allRooms)
            {
                var bounds = kv.Value.Bounds;
                // Only rooms whose bottom row is -1, the ground floor, can hold an entrance;
                // removed, non-room, planned and under-construction entities are skipped too.
                if (bounds.yMin != -1)
                    continue;
                if (HasComponent<Room.Removed>(kv.Key))
                    continue;
                if (!HasComponent<Room>(kv.Key))
                    continue;
                if (HasComponent<PlannedForConstruction>(kv.Key))
                    continue;
                if (HasComponent<UnderConstruction>(kv.Key))
                    continue;

                // check if we have horizontal edges on this floor
                bool horizontalEdgeLeft = false;
                bool horizontalEdgeRight = false;
                // A horizontal edge in this room's own edge buffer pointing left means a room
                // continues on that side, so the room can't be the leftmost candidate; the same
                // holds to the right.
                var roomEdges = lookup[kv.Key];
                foreach (var edge in roomEdges)
                {
                    if (edge.EndPosition.y == edge.StartPosition.y && edge.EndPosition.x > edge.StartPosition.x)
                        horizontalEdgeRight = true;
                    if (edge.EndPosition.y == edge.StartPosition.y && edge.EndPosition.x < edge.StartPosition.x)
                        horizontalEdgeLeft = true;
                }

                // Strict comparisons keep the first room found on ties, and the hash map's
                // enumeration order decides which room that is.
                if (kv.Value.Bounds.xMin < leftmost.xMin && !horizontalEdgeLeft)
                {
                    leftRoom = kv.Key;
                    leftmost = kv.Value.Bounds;
                }
                if (kv.Value.Bounds.xMax > rightmost.xMax && !horizontalEdgeRight)
                {
                    rightRoom = kv.Key;
                    rightmost = kv.Value.Bounds;
                }
            }

            if (leftRoom != Entity.Null && !GameManager.HouseSceneManager.Scene.blockLeftEntrance)
            {
                // check if there's an edge here
                bool edgeHere = true;
                // Scans every graph edge ending in the left room; a horizontal edge running
                // rightwards into it comes from a room further left, and that cancels the
                // entrance.
                foreach (var item in edges)
                {
                    var edge = item.Value;
                    if (edge.EndRoom != leftRoom)
                        continue;
                    if (edge.StartPosition.y == edge.EndPosition.y &&
                        edge.EndPosition.x > edge.StartPosition.x)
                    {
                        edgeHere = false;
                        break;
                    }
                }
                if (edgeHere)
                {
                    // The entrance tile is one in from the room's left wall and one above its
                    // floor row: bounds with xMin 3 and yMin -1 give (4, 0).
                    var entrancePos = new Vector3Int(leftmost.min.x + 1, leftmost.min.y + 1, 0);
                    // An entrance is added only if a customer path from it reaches some shop.
                    if (CanReachShopFromEntrance(entrancePos))
                    {
                        var e = new Entrance
                        {
                            Room = leftRoom,
                            Position = entrancePos,
                            EnterFromRight = false
                        };
                        entrances.Add(e);
                        entrancesList.Add(e);
                    }
                }
            }

            if (rightRoom != Entity.Null && !GameManager.HouseSceneManager.Scene.blockRightEntrance)
            {
                bool edgeHere = true;
                foreach (var item in edges)
                {
                    var edge = item.Value;
                    if (edge.EndRoom != rightRoom)
                        continue;
                    if (edge.StartPosition.y == edge.EndPosition.y &&
                        edge.EndPosition.x < edge.StartPosition.x)
                    {
                        edgeHere = false;
                        break;
                    }
                }
                if (edgeHere)
                {
                    // Mirrors the left side, two tiles in from the exclusive xMax: xMax 10 gives x
                    // 8, with the same y rule as the left entrance.
                    var entrancePos = new Vector3Int(rightmost.max.x - 2, rightmost.min.y + 1, 0);
                    if (CanReachShopFromEntrance(entrancePos))
                    {
                        var e = new Entrance
                        {
                            Room = rightRoom,
                            Position = entrancePos,
                            EnterFromRight = true
                        };
                        entrances.Add(e);
                        entrancesList.Add(e);
                    }
                }
            }

            // Only the House.RoomsUpdated tag is cleared here; RoomGraphUpdated is not touched.
            EntityManager.RemoveComponent<RoomsUpdated>(houseEntity);
        }
    }

    /// <summary>
    /// Tries a customers-only path from the entrance tile to each Shop room in turn, aiming at the
    /// shop's horizontal center one row above its floor, and returns true on the first success.
    /// With no Shop rooms it returns false. The temporary path list is disposed on both exits.
    /// </summary>
    static bool CanReachShopFromEntrance(Vector3Int pos)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var roomGraph = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>();
        var entranceRooms = roomGraph.RoomsByType.GetValuesForKey((int)RoomType.Shop);
        var path = new NativeList<PathNode>(Allocator.TempJob);

        float3 worldStartPos = new float3(pos.x, pos.y, 0);

        using var enumerator = entranceRooms.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var roomEntity = enumerator.Current;
            var b = entityManager.GetComponentData<Room>(roomEntity).Bounds;

            float3 worldEndPos = new float3(b.center.x, b.min.y + 1, 0);
            if (roomGraph.PathFinder.FindPath(worldStartPos, worldEndPos, path,
                PathFinderFlags.CustomersOnly))
            {
                path.Dispose();
                return true;
            }
        }

        path.Dispose();
        return false;
    }

    /// <summary>
    /// One street entrance: the ground-floor room it opens into, its tile, and whether customers
    /// come in from the right-hand side.
    /// </summary>
    public struct Entrance : IBufferElementData
    {
        public Entity Room;
        public Vector3Int Position;
        public bool EnterFromRight;
    }

    /// <summary>
    /// Linear scan that returns the first room whose bounds contain the tile, or Entity.Null when
    /// none does; if rooms overlap, the earlier entry wins.
    /// </summary>
    public static Entity RoomAtTilePosition(Vector3Int pos, NativeKeyValueArrays<Entity, Room> rooms)
    {
        var entity = Entity.Null;
        for (var i = 0; i < rooms.Length; i++)
        {
            var room = rooms.Values[i];
            if (!room.Bounds.Contains(pos))
                continue;
            entity = rooms.Keys[i];
            break;
        }
        return entity;
    }

    public static Entity RoomAtTilePosition(Vector3Int pos, NativeHashMap<Entity, Room> rooms)
    {
        var entity = Entity.Null;
        // Copies the map into temporary arrays for indexed access; they are disposed before
        // returning.
        var kvArray = rooms.GetKeyValueArrays(Allocator.Temp);
        for (var i = 0; i < kvArray.Length; i++)
        {
            var room = kvArray.Values[i];
            if (!room.Bounds.Contains(pos))
                continue;
            entity = kvArray.Keys[i];
            break;
        }
        kvArray.Dispose();
        return entity;
    }

    public static bool RoomExists(RoomType roomType)
    {
        return World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>()
            .RoomsByType.ContainsKey((int)roomType);
    }

    /// <summary>
    /// Tile (3, 2) maps to its center (3.5, 2.5); TileFloorToWorld gives the bottom middle (3.5, 2)
    /// and TileBaseToWorld the bottom-left corner (3, 2). Each of them drops z.
    /// </summary>
    public static Vector3 TileToWorld(Vector3 tilePos)
    {
        return new Vector3(tilePos.x + 0.5f, tilePos.y + 0.5f, 0f);
    }

    public static Vector3 TileFloorToWorld(Vector3 tilePos)
    {
        return new Vector3(tilePos.x + 0.5f, tilePos.y, 0f);
    }

    public static Vector3 TileBaseToWorld(Vector3 tilePos)
    {
        return new Vector3(tilePos.x, tilePos.y, 0f);
    }

    /// <summary>
    /// Floors rather than truncates, so -0.5 lands in tile -1, not 0.
    /// </summary>
    public static Vector3Int WorldToTile(Vector3 worldPos)
    {
        return new Vector3Int(
            (int)math.floor(worldPos.x),
            (int)math.floor(worldPos.y), 0);
    }
    public static Vector3Int WorldToTile(float3 worldPos)
    {
        return new Vector3Int(
            (int)math.floor(worldPos.x),
            (int)math.floor(worldPos.y), 0);
    }

    /// <summary>
    /// Room cell (2, 3) starts at world (2, 4.8); RoomCenterToWorldPoint adds half a width, giving
    /// (2.5, 4.8).
    /// </summary>
    public static float3 RoomToWorldPoint(float3 pos)
    {
        return new float3(pos.x * RoomWidth, pos.y * FloorHeight, 0f);
    }

    public static float3 RoomCenterToWorldPoint(float3 pos)
    {
        return new float3(pos.x * RoomWidth + RoomWidth / 2f, pos.y * FloorHeight, 0f);
    }

    /// <summary>
    /// Inverse of RoomToWorldPoint with flooring: world (2.7, 5.0) gives room (2, 3), since 5.0 /
    /// 1.6 = 3.125.
    /// </summary>
    public static float3 WorldToRoomPoint(float3 pos)
    {
        return new float3(math.floor(pos.x / RoomWidth), math.floor(pos.y / FloorHeight), 0f);
    }

    /// <summary>
    /// Two boxes overlap only when both axes overlap; edges that merely touch do not count.
    /// </summary>
    public static bool BoundsIntersect(Bounds a, Bounds b)
    {
        return HorizontalBoundsIntersect(a, b) && VerticalBoundsIntersect(a, b);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HorizontalBoundsIntersect(Bounds a, Bounds b)
    {
        // The overlap on an axis is the sum of the half-sizes minus the distance between centers,
        // and it must be strictly positive.
        var distanceX = a.center.x - b.center.x;
        var hx = a.size.x / 2f + b.size.x / 2f - math.abs(distanceX);
        return hx > 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool VerticalBoundsIntersect(Bounds a, Bounds b)
    {
        var distanceY = a.center.y - b.center.y;
        var hy = a.size.y / 2f + b.size.y / 2f - math.abs(distanceY);
        return hy > 0;
    }

    /// <summary>
    /// The same test for the span minX..maxX against a BoundsInt: span 0..4 and bounds 4..6 have
    /// centers 2 and 5, a half-size sum of 3 and a distance of 3, so hx is 0 and the result is
    /// false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HorizontalBoundsIntersect(int minX, int maxX, BoundsInt b)
    {
        var distanceX = (minX + maxX) / 2f - b.center.x;
        var hx = (maxX - minX) / 2f + b.size.x / 2f - math.abs(distanceX);
        return hx > 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool VerticalBoundsIntersect(int minY, int maxY, BoundsInt b)
    {
        var distanceY = (minY + maxY) / 2f - b.center.y;
        var hy = (maxY - minY) / 2f + b.size.y / 2f - math.abs(distanceY);
        return hy > 0;
    }

    /// <summary>
    /// Among rooms whose column covers x (min.x &lt;= x &lt; max.x), returns the one with the
    /// greatest top edge when highest is set, otherwise the one with the lowest bottom edge, and
    /// writes that edge to y. With no match it returns Entity.Null, and y keeps its sentinel
    /// int.MinValue or int.MaxValue.
    /// </summary>
    public static Entity FindClosestRoomY(int x, bool highest, NativeHashMap<Entity, Room> rooms, out int y)
    {
        y = highest ? int.MinValue : int.MaxValue;
        var entity = Entity.Null;
        foreach (var kv in rooms)
        {
            if (x < kv.Value.Bounds.min.x || x >= kv.Value.Bounds.max.x)
                continue;
            if (highest && kv.Value.Bounds.max.y > y)
            {
                y = kv.Value.Bounds.max.y;
                entity = kv.Key;
            }
            else if (!highest && kv.Value.Bounds.min.y < y)
            {
                y = kv.Value.Bounds.min.y;
                entity = kv.Key;
            }
        }
        return entity;
    }

    /// <summary>
    /// Considers only rooms whose bottom row equals pos.y and picks the nearest by horizontal gap:
    /// with pos.x 5, a room spanning 1..4 is 1 away and one spanning 7..9 is 2 away. A room whose
    /// span contains pos.x gives a negative gap and so beats the rooms beside it. roomPos gets the
    /// inside tile next to the near wall, using the same offsets as the entrances.
    /// </summary>
    public static Entity FindClosestRoomX(float3 pos, [ReadOnly] ref NativeKeyValueArrays<Entity, Room> rooms,
        out float3 roomPos)
    {
        var closest = float.MaxValue;
        var entity = Entity.Null;
        roomPos = float3.zero;
        for (var i = 0; i < rooms.Length; i++)
        {
            var iBounds = rooms.Values[i].Bounds;
            if (iBounds.y != pos.y)
                continue;
            
            var distance = iBounds.x < pos.x
                ? pos.x - iBounds.max.x
                : iBounds.min.x - pos.x;
            if (!(distance < closest))
                continue;
            
            closest = distance;
            entity = rooms.Keys[i];
            roomPos = new float3(iBounds.x < pos.x
                ? iBounds.max.x - 2
                : iBounds.min.x + 1, iBounds.min.y + 1, 0);
        }

        return entity;
    }

    /// <summary>
    /// Creates the singleton House entity with default House data, empty Entrance and
    /// WholesaleOrder buffers and a debug name; the returned House is the value that was added.
    /// </summary>
    public static (Entity entity, House house) CreateHouse()
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var houseEntity = em.CreateEntity();
        var houseComponentData = new House();
        em.AddComponentData(houseEntity, houseComponentData);
        em.AddBuffer<Entrance>(houseEntity);
        em.AddBuffer<WholesaleOrder>(houseEntity);
        em.AddComponentData(houseEntity, new DebugName
        {
            Value = "House"
        });
        return (houseEntity, houseComponentData);
    }
}
