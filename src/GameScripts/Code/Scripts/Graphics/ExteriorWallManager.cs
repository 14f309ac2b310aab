/*
 * Builds the exterior walls, rooftops, doorways and corner overhangs around the house's rooms by
 * copying tile patterns out of a preloaded prefab tilemap. Awake registers PreloadWallTiles, which
 * must finish before DrawWalls runs, because every copy reads _prefabTilemap. DrawWalls clears
 * both target tilemaps and builds a BoundaryGrid that cuts the room bounds into cells along the
 * room edges. It then walls off open sides, stamps entrances, draws rooftop strips and adds
 * overhangs. Picks are seeded by position, so a redraw gives the same pieces. GetCeilingOffset
 * returns the per-tile heights recorded while rooftops were drawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Tilemaps;
using UnityEngine.U2D;
using UnityEngine.Events;

public class ExteriorWallManager : MonoBehaviour
{
    /// <summary>
    /// A roomId of -1 means the cell holds no room. A wall tileset of -1 means that side has no
    /// wall yet. The offsets record how far into the tileset's vertical pattern a wall has reached,
    /// so the cell above can continue it.
    /// </summary>
    struct GridCell{
        public int roomId;
        public bool hasRooftop;

        public int leftWallTileset;
        public int rightWallTileset;

        public int leftOffset;
        public int rightOffset;
    }

    /// <summary>
    /// Cell (x, y) spans xLines[x]..xLines[x+1] by yLines[y]..yLines[y+1], and cells are stored row
    /// by row with xLines.Count - 1 per row. For example, xLines {0, 4, 10} and yLines {0, 6} give
    /// Size (2, 1), and cell (1, 0) sits at index 1.
    /// </summary>
    class BoundaryGrid{
        public GridCell[] grid;
        public List<int> xLines;
        public List<int> yLines;
        public Vector2Int Size => new Vector2Int(xLines.Count - 1, yLines.Count - 1);

        /// <summary>
        /// Returns a reference so that callers can change the stored struct in place.
        /// </summary>
        public ref GridCell GetCell(int x, int y)
        {
            return ref grid[y * (xLines.Count - 1) + x];
        }

        public bool CheckRoom(int x, int y) => grid[y * (xLines.Count - 1) + x].roomId != -1;

        public bool CheckRooftop(int x, int y) => grid[y * (xLines.Count - 1) + x].hasRooftop;

        /// <summary>
        /// Finds the cell holding a tile coordinate by scanning the lines. Both span ends are
        /// inclusive, so a point on a shared line resolves to the lower-indexed cell. A point
        /// outside the outer lines counts as having no room.
        /// </summary>
        public bool CheckRoomAtPoint(int x, int y)
        {
            if (x < xLines[0] || x > xLines[^1]) return false;
            if (y < yLines[0] || y > yLines[^1]) return false;

            for (int i = 0; i < xLines.Count - 1; i++)
            {
                if (x >= xLines[i] && x <= xLines[i + 1])
                {
                    for (int j = 0; j < yLines.Count - 1; j++)
                    {
                        if (y >= yLines[j] && y <= yLines[j + 1])
                        {
                            return grid[j * (xLines.Count - 1) + i].roomId != -1;
                        }
                    }
                }
            }
            return false;
        }

        public BoundsInt GetCellBounds(int x, int y) => 
            new BoundsInt(
                xLines[x],
                yLines[y],
                0,
                xLines[x + 1] - xLines[x],
                yLines[y + 1] - yLines[y],
                1);

        /// <summary>
        /// A neighbour that falls off the grid counts as empty, so cells on the outer edge get
        /// walls and rooftops. Callers may pass an x that is itself off-grid; the range check still
        /// applies to the neighbour.
        /// </summary>
        public bool CheckNeighbor(int x, int y, int direction) 
        {
            Vector2Int neighborPosition = GetNeighborPosition(x, y, direction);
            if (neighborPosition.x < 0 || neighborPosition.x >= xLines.Count - 1) return false;
            if (neighborPosition.y < 0 || neighborPosition.y >= yLines.Count - 1) return false;

            return CheckRoom(neighborPosition.x, neighborPosition.y);
        }

        public bool CheckRooftopNeighbor(int x, int y, int direction)
        {
            Vector2Int neighborPosition = GetNeighborPosition(x, y, direction);
            if (neighborPosition.x < 0 || neighborPosition.x >= xLines.Count - 1) return false;
            if (neighborPosition.y < 0 || neighborPosition.y >= yLines.Count - 1) return false;

            return CheckRooftop(neighborPosition.x, neighborPosition.y);
        }

        /// <summary>
        /// Any other direction value returns the cell itself.
        /// </summary>
        private Vector2Int GetNeighborPosition(int x, int y, int direction)
        {
            int neighborX = x;
            int neighborY = y;
            if (direction == 0) // up
                neighborY++;
            else if (direction == 1) // right
                neighborX++;
            else if (direction == 2) // down
                neighborY--;
            else if (direction == 3) // left
                neighborX--;

            return new Vector2Int(neighborX, neighborY);
        }
    }

    /// <summary>
    /// Tileset regions within the prefab tilemap, with bounds, pivots and heights, that every draw
    /// method copies from.
    /// </summary>
    public ExteriorWallAssets wallAssets;
    public Tilemap entranceTilemap;
    public Tilemap exteriorTilemap;

    /// <summary>
    /// Maps a rooftop tile position to the height taken from its rooftop tileset. It is rebuilt on
    /// each DrawWalls.
    /// </summary>
    private Dictionary<Vector3Int, float> _ceilingTileOffsets = new Dictionary<Vector3Int, float>();

    /// <summary>
    /// The source tilemap for all patterns. It is null until preloading completes.
    /// </summary>
    private Tilemap _prefabTilemap;

    private AsyncOperationHandle _preloadHandle;
    private AsyncOperationHandle _atlasHandle;
    
    /// <summary>
    /// Hands the preload coroutine to the asset manager instead of starting it here.
    /// </summary>
    private void Awake()
    {
        GameManager.AssetManager.RegisterInitializer(PreloadWallTiles);
    }

    /// <summary>
    /// A handle is released only if a load was started for it.
    /// </summary>
    private void OnDestroy()
    {
        if (_preloadHandle.IsValid())
        {
            Addressables.Release(_preloadHandle);
        }
        if (_atlasHandle.IsValid())
        {
            Addressables.Release(_atlasHandle);
        }
    }

    /// <summary>
    /// Starts both loads together and yields one frame at a time until both are done.
    /// _prefabTilemap is assigned only after that. The atlas handle is kept until OnDestroy
    /// releases it.
    /// </summary>
    private IEnumerator PreloadWallTiles()
    {
        Debug.Log("PreloadWallTiles");
        _preloadHandle = Addressables.LoadAssetAsync<GameObject>("ExteriorWalls/PrefabTilemap");
        _atlasHandle = Addressables.LoadAssetAsync<SpriteAtlas>("ExteriorWalls/WallTileAtlas");

        while (!(_preloadHandle.IsDone && _atlasHandle.IsDone))
        {
            yield return null;
        }

        // The loaded prefab asset is read directly as a tile source, without being instantiated.
        var prefabInstance = (GameObject)_preloadHandle.Result;
        _prefabTilemap = prefabInstance.GetComponent<Tilemap>();
    }

    /// <summary>
    /// Returns 0 for positions that no rooftop covers, because TryGetValue leaves the default value
    /// on a miss.
    /// </summary>
    public float GetCeilingOffset(Vector3Int pos)
    {
        _ceilingTileOffsets.TryGetValue(pos, out var offset);
        return offset;
    }

    /// <summary>
    /// The wall pass must come first, because it sets hasRooftop for the rooftop pass. Entrances go
    /// onto entranceTilemap before overhangs, because DrawOverhang only places a corner where that
    /// tilemap is still empty.
    /// </summary>
    public void DrawWalls()
    {
        entranceTilemap.ClearAllTiles();
        exteriorTilemap.ClearAllTiles();
        _ceilingTileOffsets.Clear();

        var grid = CalculateBoundaryGrid();

        // Rows are visited bottom-up, so DrawVerticalWall can continue the tileset already stored
        // on the cell below.
        for (int y = 0; y < grid.Size.y; y++)
        {
            for (int x = 0; x < grid.Size.x; x++)
            {
                var cellBounds = grid.GetCellBounds(x, y);
                if (grid.CheckRoom(x, y))
                {
                    
                    if (!grid.CheckNeighbor(x, y, 1))
                    {
                        DrawVerticalWall(grid, x, y, true);
                    }
                    
                    if (!grid.CheckNeighbor(x, y, 3))
                    {
                        DrawVerticalWall(grid, x, y, false);
                    }

                    if (!grid.CheckNeighbor(x, y, 0))
                    {
                        // A room cell with no room above it is the top of its stack and carries
                        // the rooftop.
                        grid.grid[y * (grid.xLines.Count - 1) + x].hasRooftop = true;
                    }
                }
            }
        }

        DrawEntrances(grid);

        // Draw rooftops
        for (int y = 0; y < grid.Size.y; y++)
        {
            for (int x = 0; x < grid.Size.x; x++)
            {
                if (grid.CheckRooftop(x, y))
                {
                    var b = grid.GetCellBounds(x, y);
                    if (b.max.y >= 0)
                    {
                        var drawY = b.yMax;
                        var minX = b.xMin;
                        var maxX = b.xMax;
                        var neighborLeft = false;
                        var neighborRight = false;

                        // An open left end pulls in by 2 when the cell up-left holds a room, which
                        // leaves space for that room's wall. Otherwise it extends 2 past the cell
                        // to overhang the wall. For example, xMin 10 becomes 12 or 8.
                        if (!grid.CheckRooftopNeighbor(x, y, 3)) // left
                        {
                            neighborLeft = grid.CheckNeighbor(x, y + 1, 3);
                            minX += neighborLeft ? 2 : -2;
                        }
                        if (!grid.CheckRooftopNeighbor(x, y, 1)) // right
                        {
                            neighborRight = grid.CheckNeighbor(x, y + 1, 1);
                            maxX += neighborRight ? -2 : 2;
                        }

                        // An endcap is drawn only on an end that was extended outward, meaning no
                        // adjacent rooftop and no room diagonally above.
                        DrawRooftop(minX, maxX, drawY, !neighborLeft && !grid.CheckRooftopNeighbor(x, y, 3), !neighborRight && !grid.CheckRooftopNeighbor(x, y, 1));
                    }
                    
                }
            }
        }

        #region CornerPrefabs
        // Adds an overhang on each open side of a room cell. If the cell on that side has a room
        // above, the corner may be as wide as that side cell. Otherwise a corner of width 2 or
        // less is used, and only on rooftop cells.
        for (int y = 0; y < grid.Size.y; y++)
        {
            for (int x = 0; x < grid.Size.x; x++)
            {
                if (grid.GetCellBounds(x, y).yMax < 0) continue;
                if (grid.grid[y * (grid.xLines.Count - 1) + x].roomId == -1) continue;

                if (!grid.CheckNeighbor(x, y, 3) && grid.CheckNeighbor(x - 1, y, 0)) // left-up
                {
                    var n = grid.GetCell(x - 1, y);
                    DrawOverhang(grid, x, y, false, x <= 0 ? 100 : grid.GetCellBounds(x - 1, y).size.x);
                }
                if (!grid.CheckNeighbor(x, y, 1) && grid.CheckNeighbor(x + 1, y, 0)) // right-up
                {
                    var n = grid.GetCell(x + 1, y);
                    DrawOverhang(grid, x, y, true, x >= grid.xLines.Count - 1 ? 100 : grid.GetCellBounds(x + 1, y).size.x);
                }
                if (!grid.CheckNeighbor(x, y, 3) && !grid.CheckNeighbor(x - 1, y, 0) && (grid.CheckRooftop(x, y))) // left
                {
                    DrawOverhang(grid, x, y, false, 2);
                }
                if (!grid.CheckNeighbor(x, y, 1) && !grid.CheckNeighbor(x + 1, y, 0) && (grid.CheckRooftop(x, y))) // right
                {
                    DrawOverhang(grid, x, y, true, 2);
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Seeds Unity's global generator from the coordinates and draws one integer in [rangeMin,
    /// rangeMax). It then restores the prior state, so other users of UnityEngine.Random are
    /// unaffected. Equal inputs give equal picks; for example, (3, 2) uses seed 2003. Different
    /// pairs can share a seed, such as (1000, 0) and (0, 1).
    /// </summary>
    private int SeededRandom(int x, int y, int rangeMin, int rangeMax)
    {
        var state = UnityEngine.Random.state;
        var seed = y * 1000 + x;
        UnityEngine.Random.InitState(seed);
        var num = UnityEngine.Random.Range(rangeMin, rangeMax);
        UnityEngine.Random.state = state;
        return num;
    }

    /// <summary>
    /// Draws the wall strip on the left or right edge of a room cell. If the cell below already has
    /// a wall on that side, the same tileset is reused and its pattern continues, so stacked cells
    /// form one unbroken wall. Otherwise a seeded tileset is chosen at offset 0. The choice is
    /// stored on the cell for the cell above to use.
    /// </summary>
    private void DrawVerticalWall(BoundaryGrid grid, int cellX, int cellY, bool rightSide)
    {
        var bounds = grid.GetCellBounds(cellX, cellY);
        var tilesetIndex = -1;
        var tilesetOffset = 0;
        ref var gridCell = ref grid.GetCell(cellX, cellY);

        // Extend previous room's wall
        if (cellY > 0)
        {
            var lastCell = grid.GetCell(cellX, cellY - 1);
            if (rightSide && lastCell.rightWallTileset != -1)
            {
                tilesetIndex = lastCell.rightWallTileset;
                // Example: a lower offset of 3 and a lower cell 5 tall give offset 8 here.
                tilesetOffset = lastCell.rightOffset + grid.GetCellBounds(cellX, cellY - 1).size.y;
            }
            if (!rightSide && lastCell.leftWallTileset != -1)
            {
                tilesetIndex = lastCell.leftWallTileset;
                tilesetOffset = lastCell.leftOffset + grid.GetCellBounds(cellX, cellY - 1).size.y;
            }
        }

        // Use random tileset
        if (tilesetIndex == -1)
        {
            tilesetIndex = SeededRandom(cellX, cellY, 0, wallAssets.Walls.Length);
        }
        if (rightSide)
        {
            gridCell.rightWallTileset = tilesetIndex;
            gridCell.rightOffset = tilesetOffset;
        }
        else
        {
            gridCell.leftWallTileset = tilesetIndex;
            gridCell.leftOffset = tilesetOffset;
        }

        var tileset = wallAssets.Walls[tilesetIndex];

        // With a tileset 3 wide and a cell spanning x 10 to 20, the left wall covers 8..10 and the
        // right wall covers 20..22. Each shares the cell's edge column.
        var columnStartX = rightSide ? bounds.xMax : bounds.x - (tileset.Bounds.size.x - 1);
        for (int dy = bounds.y; dy < bounds.yMax; dy++)
        {
            for (int dx = 0; dx < tileset.Bounds.size.x; dx++)
            {
                // Right walls read the source columns in reverse and then flip each tile
                // horizontally, which mirrors the left-wall art. The source row wraps on the
                // tileset height, so a wall of any length repeats the pattern.
                var prefabX = rightSide ? tileset.Bounds.xMax - dx - 1 : tileset.Bounds.x + dx;
                var prefabY = dy - bounds.y + tilesetOffset;
                var tile = _prefabTilemap.GetTile(new Vector3Int(
                    prefabX,
                    tileset.Bounds.y + prefabY % tileset.Bounds.size.y,
                    0));
                exteriorTilemap.SetTile(new Vector3Int(columnStartX + dx, dy, 0), tile);
                if (rightSide)
                {
                    var pos = new Vector3Int(columnStartX + dx, dy, 0);
                    var matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(-1, 1, 1));
                    var tileMatrix = exteriorTilemap.GetTransformMatrix(pos);
                    exteriorTilemap.SetTransformMatrix(pos, tileMatrix * matrix);
                }
            }
        }
    }

    /// <summary>
    /// Fills the strip at row y by cycling the tileset's inner columns, and keeps its first and
    /// last columns for the endcaps. With a tileset 5 wide and both endcaps, srcW is 2, so the
    /// interior cycles source columns 1, 2, 1, 2. The seed is (minX, maxX), so a given strip keeps
    /// its tileset across redraws.
    /// </summary>
    private void DrawRooftop(int minX, int maxX, int y, bool endcapLeft, bool endcapRight)
    {
        var tilesetIndex = SeededRandom(minX, maxX, 0, wallAssets.Rooftops.Length);
        var tileset = wallAssets.Rooftops[tilesetIndex];

        var srcX = tileset.Bounds.x + 1;
        var dstX = endcapLeft ? minX + 1 : minX;
        var srcW = tileset.Bounds.size.x - 1;
        if (endcapRight)
        {
            srcW -= 1;
        }
        if (endcapLeft)
        {
            srcW -= 1;
        }

        for (int x = 0; x < maxX - minX; x++)
        {
            CopyColumn(srcX + (x % srcW), tileset.Bounds.y, dstX + x, y, tileset.Bounds.size.y);
            _ceilingTileOffsets[new Vector3Int(dstX + x, y, 0)] = tileset.TileHeights[1 + x % srcW];
        }

        if (endcapLeft)
        {
            CopyColumn(tileset.Bounds.x, tileset.Bounds.y, minX, y,
                       tileset.Bounds.size.y);
            _ceilingTileOffsets[new Vector3Int(minX, y, 0)] = tileset.TileHeights[0];
        }

        if (endcapRight)
        {
            CopyColumn(tileset.Bounds.xMax, tileset.Bounds.y, maxX, y, 
                       tileset.Bounds.size.y);
            _ceilingTileOffsets[new Vector3Int(maxX, y, 0)] = tileset.TileHeights[srcW];
        }
    }

    /// <summary>
    /// Stamps a seeded doorway pattern at each entry in the House entity's Entrance buffer. It
    /// returns without drawing if no House entity exists. The door position is moved down one row
    /// and 1 to the right or 2 to the left, depending on the entry side.
    /// </summary>
    private void DrawEntrances(BoundaryGrid grid)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        var house = GameManager.Singletons.GetEntity<House>();
        if (house == Entity.Null) return;

        var buffer = em.GetBuffer<House.Entrance>(house);
        foreach (var doorway in buffer)
        {
            var basePos = doorway.Position + new Vector3Int(doorway.EnterFromRight ? 1 : -2, -1, 0);
            var index = SeededRandom(basePos.x, basePos.y, 0, wallAssets.Doorways.Length);
            var asset = wallAssets.Doorways[index];

            // Aligns the pivot, measuring it from the mirrored side for right entries. For
            // example, width 6 with pivot x 2 shifts +3 for a right entry and -2 for a left one.
            basePos += new Vector3Int(doorway.EnterFromRight ? asset.Bounds.size.x - asset.Pivot.x - 1 : -asset.Pivot.x,
                                      -asset.Pivot.y,
                                      0);

            CopyPrefab(grid, asset, basePos, doorway.EnterFromRight, entranceTilemap);
        }
    }

    /// <summary>
    /// Picks a seeded corner no taller than the cell and no wider than spaceX, and sets it just
    /// outside the cell's chosen edge, level with the cell's top. Nothing is placed if no corner
    /// fits or if entranceTilemap already has a tile in that area, so doorways and earlier corners
    /// take precedence.
    /// </summary>
    private void DrawOverhang(BoundaryGrid grid, int gridX, int gridY, bool rightCorner, int spaceX)
    {
        var bounds = grid.GetCellBounds(gridX, gridY);
        var filteredCorners = wallAssets.Corners.Where(a => (a.Bounds.size.y <= bounds.size.y && a.Bounds.size.x <= spaceX)).ToList();

        if (filteredCorners.Count == 0) return;

        var index = SeededRandom(gridX, gridY, 0, filteredCorners.Count);
        var asset = filteredCorners[index];
        var placePos = new Vector3Int(rightCorner ? bounds.xMax : bounds.xMin - asset.Bounds.size.x,
                                      bounds.yMax - asset.Bounds.size.y,
                                      0);

        if (CheckRegionEmpty(entranceTilemap, new BoundsInt(placePos, asset.Bounds.size)))
        {
            CopyPrefab(grid, asset, placePos, rightCorner, entranceTilemap);
        }
    }

    /// <summary>
    /// Copies a column one tile wide. Empty source cells clear the destination.
    /// </summary>
    private void CopyColumn(int srcX, int srcY, int dstX, int dstY, int height)
    {
        var tiles = _prefabTilemap.GetTilesBlock(
            new BoundsInt(srcX, srcY, 0, 1, height, 1));

        exteriorTilemap.SetTilesBlock(
            new BoundsInt(dstX, dstY, 0, 1, height, 1),
            tiles);
    }

    /// <summary>
    /// Both upper bounds are inclusive, so the area tested reaches one tile past bounds.size in
    /// each direction.
    /// </summary>
    private bool CheckRegionEmpty(Tilemap tilemap, BoundsInt bounds)
    {
        for (int dx = bounds.xMin; dx <= bounds.xMax; dx++)
        {
            for (int dy = bounds.yMin; dy <= bounds.yMax; dy++)
            {
                if (tilemap.HasTile(new Vector3Int(dx, dy, 0)))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Copies a prefab region to basePos. Tiles that land on a room cell are skipped, and so are
    /// empty source cells, which leaves existing tiles in place. When flip is set, source columns
    /// are read right to left and each placed tile is mirrored.
    /// </summary>
    private void CopyPrefab(BoundaryGrid grid, ExteriorWallAssets.WallPrefab prefab, Vector3Int basePos, bool flip, Tilemap tilemap)
    {
        var size = flip ? prefab.Bounds.size.x : 0;
        for (int dy = 0; dy < prefab.Bounds.size.y; dy++)
        {
            for (int dx = 0; dx <= prefab.Bounds.size.x; dx++)
            {
                var prefabX = prefab.Bounds.x + (flip ? size - dx : dx);
                var gridPos = basePos + new Vector3Int(dx, dy, 0);
                if (grid.CheckRoomAtPoint(gridPos.x, gridPos.y))
                    continue;

                var tile = _prefabTilemap.GetTile(new Vector3Int(prefabX, prefab.Bounds.y + dy, 0));
                if (tile == null)
                    continue;
                
                tilemap.SetTile(gridPos, tile);
                if (flip)
                {
                    var matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(-1, 1, 1));
                    var tileMatrix = tilemap.GetTransformMatrix(gridPos);
                    tilemap.SetTransformMatrix(gridPos, tileMatrix * matrix);
                }
            }
        }
    }

    private BoundaryGrid CalculateBoundaryGrid()
    {
        var grid = new BoundaryGrid();
        var xLines = new HashSet<int>();
        var yLines = new HashSet<int>();

        var rooms = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().Rooms;
        foreach (var pair in rooms)
        {
            xLines.Add(pair.Value.Bounds.xMin);
            xLines.Add(pair.Value.Bounds.xMax - 1);
            yLines.Add(pair.Value.Bounds.yMin);
            yLines.Add(pair.Value.Bounds.yMax);
        }

        grid.xLines = new List<int>(xLines);
        grid.xLines.Sort();
        grid.yLines = new List<int>(yLines);
        grid.yLines.Sort();
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        grid.grid = new GridCell[(grid.xLines.Count - 1) * (grid.yLines.Count - 1)];
        for (int i = 0; i < grid.grid.Length; i++)
        {
            // Every cell starts with no room and no wall tileset.
            grid.grid[i].roomId = -1;
            grid.grid[i].leftWallTileset = -1;
            grid.grid[i].rightWallTileset = -1;
        }

        foreach (var pair in rooms)
        {
            for (int y = 0; y < grid.yLines.Count - 1; y++)
            {
                for (int x = 0; x < grid.xLines.Count - 1; x++)
                {
                    if (grid.xLines[x] >= pair.Value.Bounds.x && grid.xLines[x + 1] <= pair.Value.Bounds.xMax &&
                        grid.yLines[y] >= pair.Value.Bounds.y && grid.yLines[y + 1] <= pair.Value.Bounds.yMax)
                    {
                        if (em.HasComponent<RoomRendererState>(pair.Key))
                        {
                            var state = em.GetComponentData<RoomRendererState>(pair.Key);
                            if (GameManager.RoomManager.GetRoomConstructionState(state.RoomId) != RoomConstructionState.Inaccessible)
                            {
                                grid.grid[y * (grid.xLines.Count - 1) + x].roomId = state.RoomId;
                            }
                        }
                    }
                }
            }
        }

        return grid;
    }
}
