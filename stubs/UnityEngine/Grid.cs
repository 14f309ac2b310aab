// Stand-in for Unity's UnityEngine.Grid: the cell size that the tilemaps under it lay their cells out by.
namespace UnityEngine
{
    public sealed partial class Grid : Behaviour
    {
        public Vector3 cellSize { get; set; } = new Vector3(1, 1, 0);
    }
}
