// Stand-in for Unity's UnityEngine.Canvas and CanvasGroup: render settings and group alpha kept as values; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public sealed partial class Canvas : Behaviour
    {
        [field: SerializeField]
        public RenderMode renderMode { get; set; }
        [field: SerializeField]
        public Camera worldCamera { get; set; }
        [field: SerializeField]
        public bool overrideSorting { get; set; }
        [field: SerializeField]
        public int sortingOrder { get; set; }

        // Canvases are not drawn, so there is no pending geometry to bring up to date.
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        [SerializeField]
        float _alpha = 1f;

        public float alpha
        {
            get => _alpha;
            set => _alpha = Mathf.Clamp01(value);
        }
    }
}
