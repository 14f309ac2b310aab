/*
 * A Unity asset type that holds arrays of exterior wall, rooftop, corner, doorway and decoration
 * tile layouts, each with bounds, pivot and tile heights.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "Exterior Wall Assets", menuName = "PT/Exterior Wall Data")]
public class ExteriorWallAssets : ScriptableObject
{
    /// <summary>
    /// Serializable lets each WallPrefab's fields be stored inside the asset and edited in the
    /// inspector.
    /// </summary>
    [System.Serializable]
    public class WallPrefab
    {
        public BoundsInt Bounds;
        public Vector2Int Pivot;
        public float[] TileHeights;
    }

    public WallPrefab[] Walls;
    public WallPrefab[] Rooftops;
    public WallPrefab[] Corners;
    public WallPrefab[] Doorways;
    public WallPrefab[] Decorations;
}
