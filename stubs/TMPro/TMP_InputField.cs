// Stand-in for TextMeshPro's TMPro.TMP_InputField: the edited text and caret kept as values, with value-changed and submit events that call their listeners.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_InputField : Selectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField]
        string _text = "";
        bool _focused;
        int _caretPosition;

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get => _text;
            set => Set(value, true);
        }

        public void SetTextWithoutNotify(string input) => Set(input, false);

        void Set(string input, bool notify)
        {
            input ??= "";
            if (input == _text)
                return;
            _text = input;
            _caretPosition = Math.Min(_caretPosition, _text.Length);
            if (notify)
                onValueChanged.Invoke(_text);
        }

        /// <summary>
        /// Only sets a flag: no keys are read here, so typing and submitting never happen.
        /// </summary>
        public void ActivateInputField() => _focused = true;

        public void MoveTextStart(bool shift) => _caretPosition = 0;

        public void MoveTextEnd(bool shift) => _caretPosition = _text.Length;
    }
}
