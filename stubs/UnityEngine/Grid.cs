// Stand-in for Unity's UnityEngine.Grid: the cell size that the tilemaps under it lay their cells out by.
namespace UnityEngine
{
    public sealed partial class Grid : Behaviour
    {
        [SerializeField] Vector3 m_CellSize = new Vector3(1, 1, 0);

        public Vector3 cellSize
        {
            get => m_CellSize;
            set => m_CellSize = value;
        }
    }
}
