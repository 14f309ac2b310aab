// Stand-in for the Input System's devices (Keyboard, Mouse) and controls: devices with nothing pressed, their pointer values reading zero.
namespace UnityEngine.InputSystem
{
    public abstract partial class InputControl
    {
        public InputDevice device { get; internal set; }
    }

    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        // The state a device would write; no device writes here, so it stays at rest.
        internal TValue State;

        public TValue ReadValue() => State;
    }

    public abstract partial class InputDevice : InputControl
    {
        protected T Control<T>() where T : InputControl, new() => new T { device = this };
    }

    public partial class Keyboard : InputDevice
    {
        /// <summary>
        /// This is never null in this stub, unlike Unity, where Keyboard.current is null while no
        /// keyboard device is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>
        /// Only space, escape, shift and the ten digit keys exist in this stub; Unity's Keyboard
        /// has a control for every key.
        /// </summary>
        Keyboard()
        {
            spaceKey = Control<Controls.KeyControl>();
            escapeKey = Control<Controls.KeyControl>();
            shiftKey = Control<Controls.ButtonControl>();
            digit0Key = Control<Controls.KeyControl>();
            digit1Key = Control<Controls.KeyControl>();
            digit2Key = Control<Controls.KeyControl>();
            digit3Key = Control<Controls.KeyControl>();
            digit4Key = Control<Controls.KeyControl>();
            digit5Key = Control<Controls.KeyControl>();
            digit6Key = Control<Controls.KeyControl>();
            digit7Key = Control<Controls.KeyControl>();
            digit8Key = Control<Controls.KeyControl>();
            digit9Key = Control<Controls.KeyControl>();
        }

        public Controls.KeyControl spaceKey { get; }
        public Controls.KeyControl escapeKey { get; }
        public Controls.ButtonControl shiftKey { get; }
        public Controls.KeyControl digit0Key { get; }
        public Controls.KeyControl digit1Key { get; }
        public Controls.KeyControl digit2Key { get; }
        public Controls.KeyControl digit3Key { get; }
        public Controls.KeyControl digit4Key { get; }
        public Controls.KeyControl digit5Key { get; }
        public Controls.KeyControl digit6Key { get; }
        public Controls.KeyControl digit7Key { get; }
        public Controls.KeyControl digit8Key { get; }
        public Controls.KeyControl digit9Key { get; }
    }

    public partial class Mouse : InputDevice
    {
        /// <summary>
        /// This is likewise never null in this stub, whereas Unity gives null when no mouse is
        /// present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        Mouse()
        {
            position = Control<Controls.Vector2Control>();
            delta = Control<Controls.Vector2Control>();
            scroll = Control<Controls.Vector2Control>();
            leftButton = Control<Controls.ButtonControl>();
            rightButton = Control<Controls.ButtonControl>();
            middleButton = Control<Controls.ButtonControl>();
        }

        public Controls.Vector2Control position { get; }
        public Controls.Vector2Control delta { get; }
        public Controls.Vector2Control scroll { get; }
        public Controls.ButtonControl leftButton { get; }
        public Controls.ButtonControl rightButton { get; }
        public Controls.ButtonControl middleButton { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl : InputControl<float>
    {
        // Frames on which the button last went down and up; no device presses it.
        internal int PressedFrame = -1;
        internal int ReleasedFrame = -1;

        public bool isPressed => State > 0.5f;
        public bool wasPressedThisFrame => PressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => ReleasedFrame == Time.frameCount;
    }

    public partial class KeyControl : ButtonControl
    {
    }

    public partial class Vector2Control : InputControl<Vector2>
    {
    }
}
