// Stand-in for Unity's UnityEngine.EventSystems.EventSystem: the enabled event systems and the current one; no pointer is over anything and raycasts find nothing.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> Enabled = new List<EventSystem>();

        public static EventSystem current
        {
            get => Enabled.Count > 0 ? Enabled[0] : null;
            set
            {
                if (value == null || !Enabled.Remove(value))
                    return;
                Enabled.Insert(0, value);
            }
        }

        [field: SerializeField]
        public bool sendNavigationEvents { get; set; } = true;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!Enabled.Contains(this))
                Enabled.Add(this);
        }

        protected override void OnDisable()
        {
            Enabled.Remove(this);
            base.OnDisable();
        }

        // Nothing is drawn, so the pointer is over no UI object.
        public bool IsPointerOverGameObject() => false;

        // Nothing is drawn, so a raycast hits nothing: the list is left empty.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();
    }
}
