// Stand-in for Unity's UnityEngine.EventSystems.BaseInputModule: the base of the scene's input module component; no input arrives.
namespace UnityEngine.EventSystems
{
    public abstract partial class BaseInputModule : UIBehaviour
    {
    }
}
