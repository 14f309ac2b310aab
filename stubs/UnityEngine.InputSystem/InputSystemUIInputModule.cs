// Stand-in for the Input System's UnityEngine.InputSystem.UI.InputSystemUIInputModule: the scene's UI input module; no input arrives.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public partial class InputSystemUIInputModule : BaseInputModule
    {
    }
}
