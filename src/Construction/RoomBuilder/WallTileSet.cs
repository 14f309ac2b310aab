using System.Collections.Generic;
using UnityEngine;

/*
 * Wall is a mask, it determines what the bounds of the wall look like against any given surface.
 * 
 * Cut is the tile that the room is cut into as to allow for a wall with an exterior and interior tile without
 * something poking out to the outside. Generally it's just a black tile.
 * 
 * Divider is a tile that is used to separate ducts or dividers-- in the mid section of the room these are initially
 * placed as a "base" tile and then a wall (either outer or inner) is placed over them using the priority system.
 */
[CreateAssetMenu(menuName = "PT/Wall Tileset")]
public class WallTileSet : ScriptableObject
{
    /// <summary>
    /// Outer, inner and divider names are kept in separate lists so each layer can be chosen on its
    /// own, as the header describes.
    /// </summary>
    public List<string> tileNames;
    public List<string> innerTileNames;
    public List<string> dividerTileNames;
    public WallCut cut;
    public int requiredDLC = -1;
}
