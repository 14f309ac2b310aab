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

        float _minValue;
        float _maxValue = 1f;
        bool _wholeNumbers;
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
        Vector2 _normalizedPosition;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;

        public Vector2 normalizedPosition
        {
            get => _normalizedPosition;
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

        // Moves by the wheel delta, in pixels of the part of the content that lies outside the view.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive())
                return;
            var delta = data.scrollDelta;
            var view = viewport != null ? viewport.rect.size : (transform as RectTransform)?.rect.size ?? Vector2.zero;
            var size = content != null ? content.rect.size : view;
            var hidden = new Vector2(Math.Max(1f, size.x - view.x), Math.Max(1f, size.y - view.y));
            if (horizontal)
                horizontalNormalizedPosition -= delta.x / hidden.x;
            if (vertical)
                verticalNormalizedPosition += delta.y / hidden.y;
        }
    }
}
