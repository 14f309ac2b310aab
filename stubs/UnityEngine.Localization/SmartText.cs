// Stand-in for Unity's Localization Smart String formatting, for the plain forms: {0}, {0:N0}, {name} and {name.member} (an argument's dictionary key, property or field); a placeholder that no argument answers is left as written.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine.Localization
{
    internal static class SmartText
    {
        static readonly Regex Placeholder = new Regex(@"\{([^{}:]+)(?::([^{}]*))?\}");

        public static string Format(string text, IList<object> args)
        {
            if (text == null || args == null || args.Count == 0)
                return text;
            return Placeholder.Replace(text, match =>
            {
                if (!TryResolve(match.Groups[1].Value.Trim(), args, out var value))
                    return match.Value;
                var format = match.Groups[2].Success ? match.Groups[2].Value : null;
                // Formatting uses the thread's current culture, whereas Unity formats with the
                // formatter of the locale being shown.
                return value is IFormattable formattable && format != null
                    ? formattable.ToString(format, CultureInfo.CurrentCulture)
                    : value?.ToString() ?? "";
            });
        }

        static bool TryResolve(string selector, IList<object> args, out object value)
        {
            var parts = selector.Split('.');
            value = null;
            bool found = false;
            if (int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                found = index < args.Count;
                value = found ? args[index] : null;
            }
            else
                foreach (var arg in args)
                    if (TryMember(arg, parts[0], out value))
                    {
                        found = true;
                        break;
                    }
            for (int i = 1; found && i < parts.Length; i++)
                found = TryMember(value, parts[i], out value);
            return found;
        }

        static bool TryMember(object source, string name, out object value)
        {
            value = null;
            if (source is IDictionary dictionary)
            {
                if (!dictionary.Contains(name))
                    return false;
                value = dictionary[name];
                return true;
            }
            if (source == null)
                return false;
            var type = source.GetType();
            var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                value = property.GetValue(source);
                return true;
            }
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public);
            if (field == null)
                return false;
            value = field.GetValue(source);
            return true;
        }
    }
}
