// Stand-in for Unity's UnityEngine.Tilemaps (Tilemap, TileBase, TileData, ITilemap): cells keep tiles, matrices and refreshed tile data; cells map to world by the grid.
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
    public partial struct TileData
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public partial class TileBase : ScriptableObject
    {
        public virtual void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
        }
    }

    public partial class ITilemap
    {
        internal readonly Tilemap Map;

        internal ITilemap(Tilemap map) => Map = map;
    }

    public sealed partial class Tilemap : Behaviour
    {
        readonly Dictionary<Vector3Int, TileBase> _tiles = new Dictionary<Vector3Int, TileBase>();
        readonly Dictionary<Vector3Int, Matrix4x4> _matrices = new Dictionary<Vector3Int, Matrix4x4>();
        internal readonly Dictionary<Vector3Int, TileData> Data = new Dictionary<Vector3Int, TileData>();
        ITilemap _view;

        public Grid layoutGrid => GetComponentInParent<Grid>();

        public Vector3 cellSize => layoutGrid != null ? layoutGrid.cellSize : new Vector3(1, 1, 0);

        public TileBase GetTile(Vector3Int position) => _tiles.TryGetValue(position, out var tile) ? tile : null;

        public bool HasTile(Vector3Int position) => _tiles.ContainsKey(position);

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null)
            {
                _tiles.Remove(position);
                _matrices.Remove(position);
                Data.Remove(position);
                return;
            }
            _tiles[position] = tile;
            RefreshTile(position);
        }

        public void SetTiles(Vector3Int[] positionArray, TileBase[] tileArray)
        {
            for (int i = 0; i < positionArray.Length; i++)
                SetTile(positionArray[i], tileArray[i]);
        }

        // Cells in x, then y, then z order.
        public TileBase[] GetTilesBlock(BoundsInt bounds)
        {
            var result = new List<TileBase>();
            foreach (var p in bounds.allPositionsWithin)
                result.Add(GetTile(p));
            return result.ToArray();
        }

        public void SetTilesBlock(BoundsInt position, TileBase[] tileArray)
        {
            int i = 0;
            foreach (var p in position.allPositionsWithin)
            {
                if (i >= tileArray.Length)
                    break;
                SetTile(p, tileArray[i++]);
            }
        }

        public Matrix4x4 GetTransformMatrix(Vector3Int position) =>
            _matrices.TryGetValue(position, out var m) ? m : Matrix4x4.identity;

        public void SetTransformMatrix(Vector3Int position, Matrix4x4 transform)
        {
            if (_tiles.ContainsKey(position))
                _matrices[position] = transform;
        }

        // Asks the cell's tile for its data again, as Unity does before drawing it.
        public void RefreshTile(Vector3Int position)
        {
            if (!_tiles.TryGetValue(position, out var tile))
                return;
            var data = new TileData { color = Color.white, transform = Matrix4x4.identity };
            tile.GetTileData(position, _view ??= new ITilemap(this), ref data);
            Data[position] = data;
        }

        public void ClearAllTiles()
        {
            _tiles.Clear();
            _matrices.Clear();
            Data.Clear();
        }

        public Vector3 CellToWorld(Vector3Int cellPosition)
        {
            var size = cellSize;
            // Cells are treated as plain rectangles with no gap. Unity also adds the Grid's
            // cellGap to each step and follows its cell layout and swizzle, so with a gap a cell
            // lands further out there than here.
            return transform.TransformPoint(new Vector3(cellPosition.x * size.x, cellPosition.y * size.y, cellPosition.z * size.z));
        }

        public Vector3 GetCellCenterWorld(Vector3Int position)
        {
            var size = cellSize;
            return transform.TransformPoint(new Vector3((position.x + 0.5f) * size.x, (position.y + 0.5f) * size.y, position.z * size.z));
        }
    }
}
