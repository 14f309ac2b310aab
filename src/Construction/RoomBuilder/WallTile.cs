/*
 * Draws wall cells from a shared position-to-WallTileData map, choosing the vertical or horizontal
 * sprite map by the vertical flag and tinting preview tiles slightly transparent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

[CreateAssetMenu]
public class WallTile : TileBase
{
    public Dictionary<Vector3Int, WallTileData> tileMap;
    public bool vertical;
    public bool isPreview;
    public Sprite sprite;

    public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
    {
        // Positions missing from the map return before any tile data is set.
        if(!tileMap.ContainsKey(position)) return;
        
        tileData.transform = Matrix4x4.identity;
        var data = tileMap[position];
        
        if (data.roomIds.Count == 0)
        {
            Debug.LogError("GetTileData: no roomId for position " + position);
            return;
        }

        var roomId = data.roomIds[^1];
        Sprite s = null;
        
        // If the last room has no entry in the chosen map, the sprite is set to null, so the cell
        // draws no sprite.
        if (vertical && data.verticalSprites.ContainsKey(roomId))
            s = data.verticalSprites[roomId];
        else if (!vertical && data.horizontalSprites.ContainsKey(roomId))
            s = data.horizontalSprites[roomId];
        
        tileData.sprite = s;
        // Preview tiles draw at 90% alpha.
        tileData.color = isPreview ? new Color(1, 1, 1, 0.9f) : Color.white;
    }
}
