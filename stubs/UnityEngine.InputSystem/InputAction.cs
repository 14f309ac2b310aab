// Stand-in for the Input System's UnityEngine.InputSystem.InputAction: an action with its callbacks, enabled state and bindings; no input arrives, so it reads its default value.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled
    }

    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public sealed partial class InputAction
    {
        public partial struct CallbackContext
        {
            readonly InputAction _action;

            internal CallbackContext(InputAction action) => _action = action;

            public InputActionPhase phase => _action?.phase ?? InputActionPhase.Disabled;
            public bool performed => phase == InputActionPhase.Performed;
            public InputControl control => null;

            public TValue ReadValue<TValue>() where TValue : struct => _action != null ? _action.ReadValue<TValue>() : default;
        }

        readonly List<InputBinding> _bindings = new List<InputBinding>();
        bool _enabled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding))
                AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings.ToArray());
        public bool enabled => _enabled;
        public InputActionPhase phase => _enabled ? InputActionPhase.Waiting : InputActionPhase.Disabled;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void AddBinding(string path) => _bindings.Add(new InputBinding { path = path });

        public void Enable() => _enabled = true;

        public void Disable() => _enabled = false;

        // Nothing is pressed: the value is the control's resting value.
        public TValue ReadValue<TValue>() where TValue : struct => default;

        // Nothing is pressed, so the action was not performed this frame.
        public bool WasPerformedThisFrame() => false;

        // A press of the action's bound control, as a test makes it: the performed callbacks run while the action is enabled.
        public void Perform()
        {
            if (_enabled)
                performed?.Invoke(new CallbackContext(this));
        }

        public string GetBindingDisplayString() =>
            string.Join(" | ", _bindings.Select(b => InputControlPath.ToHumanReadableString(b.effectivePath)));
    }

    [Serializable]
    public partial struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public static partial class InputControlPath
    {
        // "<Keyboard>/leftShift" reads "Left Shift": the last part of the path, split into words.
        public static string ToHumanReadableString(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";
            var last = path.Substring(path.LastIndexOf('/') + 1).Trim('<', '>');
            var words = new System.Text.StringBuilder();
            for (var i = 0; i < last.Length; i++)
            {
                var c = last[i];
                if (i == 0)
                    c = char.ToUpperInvariant(c);
                else if (char.IsUpper(c) || (char.IsDigit(c) && !char.IsDigit(last[i - 1])))
                    words.Append(' ');
                words.Append(c);
            }
            return words.ToString();
        }
    }
}
