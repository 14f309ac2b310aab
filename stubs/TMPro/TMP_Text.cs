// Stand-in for TextMeshPro's TMPro.TMP_Text and TextMeshProUGUI: text, font and style kept as values, SetText's {0}/{0:2} formatting, sizes as plain estimates; nothing is drawn.
using System.Globalization;
using System.Text;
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

        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);

        // Writes {n} as the n-th argument and {n:d} with d decimals, as TextMeshPro's SetText does.
        static string Format(string source, params float[] args)
        {
            if (source == null)
                return "";
            var result = new StringBuilder();
            for (var i = 0; i < source.Length; i++)
            {
                var close = source[i] == '{' ? source.IndexOf('}', i) : -1;
                var parts = close > i ? source.Substring(i + 1, close - i - 1).Split(':') : null;
                if (parts != null && int.TryParse(parts[0], out var index) && index >= 0 && index < args.Length)
                {
                    var decimals = parts.Length > 1 && int.TryParse(parts[1], out var d) ? d : -1;
                    result.Append(decimals >= 0 ? args[index].ToString("F" + decimals, CultureInfo.InvariantCulture) : args[index].ToString(CultureInfo.InvariantCulture));
                    i = close;
                }
                else
                    result.Append(source[i]);
            }
            return result.ToString();
        }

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
