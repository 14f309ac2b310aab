// Stand-in for Unity's UnityEngine.EventSystems.EventTrigger: a component that is switched on and off; its entries are set in scenes, which are not loaded.
namespace UnityEngine.EventSystems
{
    public partial class EventTrigger : MonoBehaviour
    {
    }
}
