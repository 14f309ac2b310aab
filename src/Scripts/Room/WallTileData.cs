/*
 * Per-cell wall record: the rooms sharing a cell and each room's sprites keyed by room id; Recycle
 * empties them so a pooled record can be reused.
 */
using System.Collections.Generic;
using UnityEngine;

public class WallTileData
{
    public int id = 0;
    public List<int> roomIds = new List<int>();
    public Dictionary<int, Sprite> horizontalSprites = new Dictionary<int, Sprite>();
    public Dictionary<int, Sprite> verticalSprites = new Dictionary<int, Sprite>();

    public void Recycle()
    {
        roomIds.Clear();
        horizontalSprites.Clear();
        verticalSprites.Clear();
    }
}
