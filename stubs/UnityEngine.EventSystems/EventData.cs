// Stand-in for Unity's UnityEngine.EventSystems event data (BaseEventData, PointerEventData, RaycastResult): values a handler reads.
namespace UnityEngine.EventSystems
{
    public partial class BaseEventData
    {
        readonly EventSystem _eventSystem;

        public BaseEventData(EventSystem eventSystem) => _eventSystem = eventSystem;
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        /// <summary>
        /// Settable here; in Unity this is read-only, the camera of the press raycast's module.
        /// </summary>
        public Camera pressEventCamera { get; set; }
    }

    public partial struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
