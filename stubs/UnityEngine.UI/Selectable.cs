// Stand-in for Unity's UnityEngine.UI.Selectable, Button, Toggle and ToggleGroup: interactable state and transitions as values, click and value events that call their listeners, a group keeping one toggle on.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        [field: SerializeField]
        public bool interactable { get; set; } = true;
        [field: SerializeField]
        public Transition transition { get; set; } = Transition.ColorTint;
        [field: SerializeField]
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        [field: SerializeField]
        public SpriteState spriteState { get; set; }
        [field: SerializeField]
        public Graphic targetGraphic { get; set; }
        public Image image => targetGraphic as Image;
    }

    [Serializable]
    public partial struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }

        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f)
        };
    }

    [Serializable]
    public partial struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public partial class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public partial class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField]
        bool _isOn;
        [SerializeField]
        ToggleGroup _group;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set => Set(value, true);
        }

        public ToggleGroup group
        {
            get => _group;
            set
            {
                if (_group != null)
                    _group.Toggles.Remove(this);
                _group = value;
                if (_group == null)
                    return;
                // The toggle joins the group's list even while it is disabled, whereas Unity
                // registers only an active toggle. The Contains check in OnEnable keeps it from
                // being listed twice.
                _group.Toggles.Add(this);
                if (_isOn && _group.isActiveAndEnabled)
                    _group.TurnOthersOff(this, true);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        protected override void OnEnable()
        {
            base.OnEnable();
            if (_group != null && !_group.Toggles.Contains(this))
                _group.Toggles.Add(this);
        }

        protected override void OnDisable()
        {
            if (_group != null)
                _group.Toggles.Remove(this);
            base.OnDisable();
        }

        void Set(bool value, bool notify)
        {
            if (_isOn == value)
                return;
            // Only the group's state is checked here. Unity's Toggle also requires the toggle
            // itself to be active before group rules apply.
            var grouped = _group != null && _group.isActiveAndEnabled;
            // In a group that may not be switched off, the one toggle that is on stays on.
            if (!value && grouped && !_group.allowSwitchOff && !_group.Toggles.Exists(t => t != this && t.isOn))
                return;
            _isOn = value;
            if (value && grouped)
                _group.TurnOthersOff(this, notify);
            if (notify)
                onValueChanged.Invoke(value);
        }
    }

    public partial class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> Toggles = new List<Toggle>();

        [field: SerializeField]
        public bool allowSwitchOff { get; set; }

        internal void TurnOthersOff(Toggle on, bool notify)
        {
            foreach (var toggle in Toggles.ToArray())
                if (toggle != on && toggle.isOn)
                {
                    if (notify)
                        toggle.isOn = false;
                    else
                        toggle.SetIsOnWithoutNotify(false);
                }
        }
    }
}
