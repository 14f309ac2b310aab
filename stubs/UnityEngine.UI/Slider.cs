// Stand-in for Unity's UnityEngine.UI.Slider, Scrollbar and ScrollRect: values kept and clamped, a slider's value event that calls its listeners, scrolling that moves the normalized position.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField]
        float _minValue;
        [SerializeField]
        float _maxValue = 1f;
        [SerializeField]
        bool _wholeNumbers;
        [SerializeField]
        float _value;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue
        {
            get => _minValue;
            set
            {
                _minValue = value;
                Set(_value, true);
            }
        }

        public float maxValue
        {
            get => _maxValue;
            set
            {
                _maxValue = value;
                Set(_value, true);
            }
        }

        public bool wholeNumbers
        {
            get => _wholeNumbers;
            set
            {
                _wholeNumbers = value;
                Set(_value, true);
            }
        }

        public float value
        {
            get => _value;
            set => Set(value, true);
        }

        void Set(float input, bool notify)
        {
            var v = Mathf.Clamp(input, Math.Min(_minValue, _maxValue), Math.Max(_minValue, _maxValue));
            if (_wholeNumbers)
                v = Mathf.Round(v);
            if (v == _value)
                return;
            _value = v;
            if (notify)
                onValueChanged.Invoke(v);
        }
    }

    public partial class Scrollbar : Selectable
    {
    }

    public partial class ScrollRect : UIBehaviour, IScrollHandler
    {
        [SerializeField]
        Vector2 _normalizedPosition;

        [field: SerializeField]
        public RectTransform content { get; set; }
        [field: SerializeField]
        public RectTransform viewport { get; set; }
        [field: SerializeField]
        public bool horizontal { get; set; } = true;
        [field: SerializeField]
        public bool vertical { get; set; } = true;

        public Vector2 normalizedPosition
        {
            get => _normalizedPosition;
            // The position is clamped to 0..1 here. Unity places the content from the value as
            // given and leaves the limits to the movement type.
            set => _normalizedPosition = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
        }

        public float horizontalNormalizedPosition
        {
            get => _normalizedPosition.x;
            set => normalizedPosition = new Vector2(value, _normalizedPosition.y);
        }

        public float verticalNormalizedPosition
        {
            get => _normalizedPosition.y;
            set => normalizedPosition = new Vector2(_normalizedPosition.x, value);
        }

        // Moves by the wheel delta, in pixels of the part of the content that lies outside the view; content that fits doesn't move.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive())
                return;
            var delta = data.scrollDelta;
            var view = viewport != null ? viewport.rect.size : transform is RectTransform own ? own.rect.size : Vector2.zero;
            var size = content != null ? content.rect.size : view;
            // Each axis moves only by its own wheel delta, with no sensitivity factor. Unity
            // scales the delta by scrollSensitivity, and when only one axis scrolls it feeds that
            // axis the larger of the two deltas.
            if (horizontal && size.x > view.x)
                horizontalNormalizedPosition -= delta.x / (size.x - view.x);
            if (vertical && size.y > view.y)
                verticalNormalizedPosition += delta.y / (size.y - view.y);
        }
    }
}
