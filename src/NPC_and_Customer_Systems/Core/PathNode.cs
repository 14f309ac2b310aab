/*
 * One step of a path: the room it happens in, how it moves, and its start and end given both as
 * tiles and as world points. Each constructor takes one of these forms and derives the other, so
 * the two stay consistent.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Random = Unity.Mathematics.Random;
using Unity.Burst;
using Unity.Jobs;
using Unity.Profiling;

public struct PathNode : IBufferElementData, IEquatable<PathNode>
{
    public Entity Room;
    public MovementType MoveType;
    public Vector3Int StartPosition;
    public Vector3Int EndPosition;
    public float3 StartWorldPosition;
    public float3 EndWorldPosition;
    public int Score;

    /// <summary>
    /// Tile positions map to the bottom middle of the tile: (4, 0) gives world (4.5, 0, 0).
    /// </summary>
    public PathNode(Entity room, MovementType type, Vector3Int startPos, Vector3Int endPos)
    {
        Room = room;
        MoveType = type;
        StartPosition = startPos;
        StartWorldPosition = House.TileFloorToWorld(startPos);
        EndPosition = endPos;
        EndWorldPosition = House.TileFloorToWorld(endPos);
        Score = 0;
    }
    
    /// <summary>
    /// World points are floored to tiles, so (4.9, 0.2) lands in tile (4, 0).
    /// </summary>
    public PathNode(Entity room, MovementType type, float3 startWorldPos, float3 endWorldPos)
    {
        Room = room;
        MoveType = type;
        StartPosition = House.WorldToTile(startWorldPos);
        StartWorldPosition = startWorldPos;
        EndPosition = House.WorldToTile(endWorldPos);
        EndWorldPosition = endWorldPos;
        Score = 0;
    }
    
    /// <summary>
    /// Equality ignores the world positions and Score; the hash also leaves out Room, so equal
    /// nodes still hash alike.
    /// </summary>
    public bool Equals(PathNode other)
    {
        return 
            MoveType == other.MoveType &&
            StartPosition == other.StartPosition &&
            EndPosition == other.EndPosition &&
            Room == other.Room;
    }

    public override int GetHashCode()
    {
        return (((17 * 23 + StartPosition.GetHashCode()) * 23 + EndPosition.GetHashCode()) * 23 + (int)MoveType);
    }

    public override string ToString()
    {
        return $"PathNode ({MoveType}, {StartPosition} -> {EndPosition}, {Room}: {Score})";
    }
}
