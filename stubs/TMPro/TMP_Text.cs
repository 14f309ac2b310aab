// Stand-in for TextMeshPro's TMPro.TMP_Text and TextMeshProUGUI: text, font and style kept as values, sizes as plain estimates; nothing is drawn.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract partial class TMP_Text : MaskableGraphic
    {
        static readonly Regex Tags = new Regex("<[^>]*>");

        [SerializeField]
        string _text = "";

        public virtual string text
        {
            get => _text;
            set
            {
                if (value == _text)
                    return;
                _text = value;
                TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
            }
        }

        [field: SerializeField]
        public TMP_FontAsset font { get; set; }
        [field: SerializeField]
        public float fontSize { get; set; } = 36f;
        [field: SerializeField]
        public FontStyles fontStyle { get; set; }
        [field: SerializeField]
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public void SetText(string sourceText) => text = sourceText;

        public void SetText(System.Text.StringBuilder sourceText) => text = sourceText.ToString();

        // No mesh is built (nothing is drawn); the update is announced as TextMeshPro does.
        public void ForceMeshUpdate() => TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);

        // A plain estimate: half the font size a character, 1.2 times the font size a line, tags not counted.
        public Vector2 GetPreferredValues()
        {
            var lines = Tags.Replace(text ?? "", "").Split('\n');
            var longest = 0;
            foreach (var line in lines)
                longest = System.Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
