// Stand-in for TextMeshPro's TMPro.TMP_Dropdown: options and the chosen index kept as values, with a value-changed event that calls its listeners.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [field: SerializeField]
            public string text { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField]
        int _value;

        [field: SerializeField]
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public int value
        {
            get => _value;
            // Only the clamped index is stored and the listeners called; TextMeshPro's dropdown
            // also refreshes the caption it shows.
            set
            {
                var v = Mathf.Clamp(value, 0, Math.Max(0, options.Count - 1));
                if (v == _value)
                    return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            _value = 0;
        }
    }
}
