// Stand-in for Unity's UnityEngine.Input (legacy) and KeyCode: a device with nothing pressed and the mouse where it was last put.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        A = 97,
        E = 101,
        N = 110,
        P = 112,
        UpArrow = 273,
        DownArrow = 274,
        LeftControl = 306
    }

    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> PressedThisFrame = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => PressedThisFrame.Contains(key);
    }
}
