// Stand-in for Unity's UnityEngine.ColorUtility: parses HTML colour strings (#RGB, #RRGGBB, #RRGGBBAA, names) and formats them.
using System;
using System.Globalization;

namespace UnityEngine
{
    public static partial class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0, 0, 0, 1);
            if (string.IsNullOrEmpty(htmlString))
                return false;
            if (htmlString[0] != '#')
                return TryNamed(htmlString.ToLowerInvariant(), out color);
            var hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var wide = "";
                foreach (var ch in hex)
                    wide += new string(ch, 2);
                hex = wide;
            }
            if (hex.Length != 6 && hex.Length != 8)
                return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
                return false;
            if (hex.Length == 6)
                value = (value << 8) | 0xFF;
            color = new Color(((value >> 24) & 0xFF) / 255f, ((value >> 16) & 0xFF) / 255f, ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }

        /// <summary>
        /// Only these names are known here; Unity also accepts further HTML colour names such as
        /// orange or purple.
        /// </summary>
        static bool TryNamed(string name, out Color color)
        {
            switch (name)
            {
                case "red": color = Color.red; return true;
                case "green": color = Color.green; return true;
                case "blue": color = Color.blue; return true;
                case "white": color = Color.white; return true;
                case "black": color = Color.black; return true;
                case "yellow": color = Color.yellow; return true;
                case "cyan": color = Color.cyan; return true;
                case "magenta": color = Color.magenta; return true;
                case "grey":
                case "gray": color = Color.gray; return true;
                case "clear": color = Color.clear; return true;
                default: color = new Color(0, 0, 0, 1); return false;
            }
        }

        static string Byte(float channel) => ((int)Math.Round(Mathf.Clamp01(channel) * 255f)).ToString("X2");

        public static string ToHtmlStringRGBA(Color color) => Byte(color.r) + Byte(color.g) + Byte(color.b) + Byte(color.a);
    }
}
