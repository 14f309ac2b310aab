/*
 * Supplies tile data for a tilemap from a shared dictionary keyed by cell position. A listed
 * position shows the horizontal sprite of its last room id, tinted white, and a position that is
 * not listed is left unchanged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

[CreateAssetMenu()]
public class HorizontalWallTile : TileBase
{

    public Dictionary<Vector3Int, WallTileData> tileMap; 
    public Sprite sprite;

    public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
    {
        if (!tileMap.ContainsKey(position))
            return;

        tileData.transform = Matrix4x4.identity;

        var entry = tileMap[position];
        if (entry.roomIds.Count == 0)
        {
            Debug.LogError("GetTileData: no roomId for position " + position);
            return;
        }

        // With several room ids on one position, the last one in the list wins.
        var roomId = entry.roomIds[entry.roomIds.Count - 1];
        tileData.sprite = entry.horizontalSprites[roomId];
        tileData.color = Color.white;
    }
}
