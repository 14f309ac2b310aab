// Stand-in for Unity's UnityEngine.Rendering.SortingGroup and CompareFunction: sorting values kept; nothing is drawn.
namespace UnityEngine.Rendering
{
    public enum CompareFunction
    {
        /// <summary>
        /// Only NotEqual here; Unity's CompareFunction also has the other comparisons.
        /// </summary>
        NotEqual = 6
    }

    public sealed partial class SortingGroup : Behaviour
    {
        [SerializeField] int m_SortingOrder;

        public int sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        [SerializeField] string m_SortingLayerName = "Default";

        public string sortingLayerName
        {
            get => m_SortingLayerName;
            set => m_SortingLayerName = value;
        }
    }
}
