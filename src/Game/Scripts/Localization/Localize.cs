using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

// The game's text: the "Strings" table of the selected locale, and the game's number, unit and font helpers.
public static class Localize
{
    public const string TableName = "Strings";

    private static StringTable _table;
    private static readonly Dictionary<string, TMP_FontAsset> _fonts = new Dictionary<string, TMP_FontAsset>();

    private static CultureInfo Culture
    {
        get
        {
            try
            {
                return new CultureInfo(GetLoadedTableCode());
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }
    }

    public static IEnumerator Initialize()
    {
        yield return LocalizationSettings.InitializationOperation;

        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
        OnLocaleChanged(LocalizationSettings.SelectedLocale);
    }

    public static void Shutdown()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
        _table = null;
        _fonts.Clear();
    }

    public static void OnLocaleChanged(Locale locale)
    {
        _table = locale != null ? LocalizationSettings.StringDatabase.GetTable(TableName, locale) : null;
        _fonts.Clear();
    }

    public static StringTable GetTable()
    {
        return _table;
    }

    // The table of another locale, by its code ("en"); null when that locale is not available.
    public static StringTable GetTable(string localeCode)
    {
        var locale = LocalizationSettings.AvailableLocales.GetLocale(localeCode);
        return locale != null ? LocalizationSettings.StringDatabase.GetTable(TableName, locale) : null;
    }

    public static string GetLoadedTableCode()
    {
        return _table != null ? _table.LocaleIdentifier.Code : "";
    }

    public static string GetCurrentLocaleCode()
    {
        var locale = LocalizationSettings.SelectedLocale;
        return locale != null ? locale.Identifier.Code : "";
    }

    public static string GetLanguageName(string localeCode)
    {
        try
        {
            var name = new CultureInfo(localeCode).NativeName;
            return name.Length > 0 ? char.ToUpper(name[0]) + name.Substring(1) : localeCode;
        }
        catch (CultureNotFoundException)
        {
            return localeCode;
        }
    }

    public static bool ContainsKey(string key)
    {
        return !string.IsNullOrEmpty(key) && _table != null && _table.GetEntry(key) != null;
    }

    // The entry as written, with no arguments placed; a missing entry answers as the string database does.
    public static string GetTextRaw(string key)
    {
        var entry = _table != null && !string.IsNullOrEmpty(key) ? _table.GetEntry(key) : null;
        if (entry == null)
            return LocalizationSettings.StringDatabase.GetLocalizedString(TableName, key ?? "", LocalizationSettings.SelectedLocale);
        return entry.Value;
    }

    // The entry with its smart-format arguments ({0}, {name}) placed.
    public static string GetText(string key, params object[] args)
    {
        if (string.IsNullOrEmpty(key))
            return ""; // no key, no text: RoomAssignmentOverlay then shows the room's own name
        var entry = _table != null && !string.IsNullOrEmpty(key) ? _table.GetEntry(key) : null;
        if (entry == null)
            return LocalizationSettings.StringDatabase.GetLocalizedString(TableName, key ?? "", LocalizationSettings.SelectedLocale, args);
        return entry.GetLocalizedString(args);
    }

    // The entry as a composite format string (string.Format) in the locale's culture.
    public static string FormatText(string key, params object[] args)
    {
        var text = GetTextRaw(key);
        try
        {
            return string.Format(Culture, text, args);
        }
        catch (FormatException)
        {
            Debug.LogWarning($"Localize: '{key}' is not a format for {args.Length} arguments");
            return text;
        }
    }

    // "<amount> <unit>": the entry "<unit>" holds the singular, "<unit>/Plural" the plural (the singular when missing);
    // an entry that places the amount itself ({0}) is formatted with it.
    public static string Pluralize(int amount, string unit, bool capitalize = true)
    {
        var key = amount != 1 && ContainsKey(unit + "/Plural") ? unit + "/Plural" : unit;
        var word = ContainsKey(key) ? GetTextRaw(key) : unit;
        if (capitalize && word.Length > 0)
            word = char.ToUpper(word[0], Culture) + word.Substring(1);
        return word.Contains("{0") ? string.Format(Culture, word, amount) : $"{amount} {word}";
    }

    public static string FormatCredits(int credits)
    {
        return string.Format(Culture, "{0:N0}¢", credits);
    }

    public static string FormatDuration(int days)
    {
        return FormatText("UI/DurationDaysShort", days.ToString(Culture));
    }

    public static string GetPercentSign()
    {
        var format = Culture.NumberFormat;
        return format.PercentPositivePattern == 0 ? "\u00a0" + format.PercentSymbol : format.PercentSymbol;
    }

    // French sets a (no-break) space before the high punctuation marks.
    public static string GetColon()
    {
        return GetLoadedTableCode().StartsWith("fr") ? "\u00a0:" : ":";
    }

    public static string GetSemiColon()
    {
        return GetLoadedTableCode().StartsWith("fr") ? "\u00a0;" : ";";
    }

    public static string GetHouseName(int playerIndex)
    {
        if (playerIndex == 0)
            return GameManager.Instance.GetHouseName();
        return GetText(GameState.GetPlayerInfo(playerIndex).HouseNameKey.ToString());
    }

    // The font assets are named after their styles ("Default", "Default Bold") and loaded from "Fonts/<name>".
    public static string GetFontName(string style)
    {
        return style;
    }

    public static TMP_FontAsset GetFont(string style)
    {
        var name = GetFontName(style);
        if (!_fonts.TryGetValue(name, out var font))
            _fonts[name] = font = Addressables.LoadAssetAsync<TMP_FontAsset>("Fonts/" + name).WaitForCompletion();
        return font;
    }
}
