// Stand-in for Unity's UnityEngine.Rendering.SortingGroup and CompareFunction: sorting values kept; nothing is drawn.
namespace UnityEngine.Rendering
{
    public enum CompareFunction
    {
        NotEqual = 6
    }

    public sealed partial class SortingGroup : Behaviour
    {
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
    }
}
