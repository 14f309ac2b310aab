/*
 * Keeps wall data per tilemap cell and hands out pooled WallTileData records. GetData finds or
 * creates the record for a position and registers a room on it. FreeData drops one room's claim,
 * or every claim, and returns the record to the pool once no room uses it. tileData must be
 * assigned by the caller before either method runs, since the constructor leaves it null.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using Unity.Transforms;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Tilemaps;

public class WallTilemaps
{
    public Tilemap horizontalTilemap = default;
    public Tilemap verticalTilemap = default;

    public WallTile horizontalTile = default;
    public WallTile verticalTile = default;

    public Dictionary<Vector3Int, WallTileData> tileData = default;
    private Stack<WallTileData> _dataPool = default;

    public WallTilemaps()
    {
        // The pool starts with 100 records; 500 is only the stack's initial capacity.
        _dataPool = new Stack<WallTileData>(500);
        for (int i = 0; i < 100; i++)
        {
            _dataPool.Push(new WallTileData { id = i });
        }
    }

    public WallTileData GetData(Vector3Int position, int roomId = -1)
    {
        WallTileData output;

        if (tileData.ContainsKey(position))
        {
            output = tileData[position];
            if (roomId != -1)
            {
                if (!output.roomIds.Contains(roomId)) output.roomIds.Add(roomId);
            }
        }
        else
        {
            // When the pool is empty, a fresh record is made, and its id stays 0.
            if (_dataPool.Count == 0) output = new WallTileData();
            else output = _dataPool.Pop();

            output.Recycle();

            if (roomId != -1) output.roomIds.Add(roomId);
            tileData.Add(position, output);
        }

        return output;
    }

    // returns true if the data was totally freed
    public bool FreeData(Vector3Int position, WallTileData data, int roomId = -1)
    {
        // if a roomId is given, just remove that
        if (roomId != -1)
        {
            data.roomIds.Remove(roomId);
            data.horizontalSprites.Remove(roomId);
            data.verticalSprites.Remove(roomId);
            
            // if no more roomIds are in the data, then free it and remove the data
            if (data.roomIds.Count == 0)
            {
                // The record is pushed without clearing; Recycle runs only when GetData pops it
                // again, so pooled records keep stale rooms and sprites until reuse.
                _dataPool.Push(data);
                tileData.Remove(position);
                return true;
            }

            return false;
        }

        // free the data and remove from this.tileData
        _dataPool.Push(data);
        tileData.Remove(position);

        return true;
    }
}
