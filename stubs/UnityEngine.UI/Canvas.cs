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
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }

        // Canvases are not drawn, so there is no pending geometry to bring up to date.
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        float _alpha = 1f;

        public float alpha
        {
            get => _alpha;
            set => _alpha = Mathf.Clamp01(value);
        }
    }
}
