/*
 * Runs Localize against a temporary Addressables data folder, filled by the constructor with
 * English and French tables. Initialize returns an enumerator, which is drained synchronously,
 * with no frame loop. Dispose shuts Localize down, restores the previous folder, deletes the
 * temporary one and initializes again, so later tests read the game's own text. xUnit builds a new
 * instance per test, so each test gets its own folder.
 */
using System;
using System.IO;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization.Settings;
using Xunit;

public class LocalizeTests : IDisposable
{
    readonly string _previousFolder = Addressables.DataFolder;
    /// <summary>
    /// A new Guid per instance keeps runs from sharing a folder.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "LocalizeTests-" + Guid.NewGuid().ToString("N"));

    public LocalizeTests()
    {
        var localization = Path.Combine(_folder, "Localization");
        Directory.CreateDirectory(localization);
        File.WriteAllText(Path.Combine(localization, "locales.json"), "[{\"code\": \"en\", \"name\": \"English\"}, {\"code\": \"fr\", \"name\": \"Français\"}]");
        File.WriteAllText(Path.Combine(localization, "Strings.en.json"), "{\"Ledger/Greeting\": \"Hello {0}\", \"barrel\": \"barrel\", \"barrel/Plural\": \"barrels\"}");
        File.WriteAllText(Path.Combine(localization, "Strings.fr.json"), "{\"Ledger/Greeting\": \"Bonjour {0}\", \"barrel\": \"tonneau\", \"barrel/Plural\": \"tonneaux\"}");
        Addressables.DataFolder = _folder;

        var initialize = Localize.Initialize();
        while (initialize.MoveNext())
        {
        }
    }

    public void Dispose()
    {
        Localize.Shutdown();
        Addressables.DataFolder = _previousFolder;
        Directory.Delete(_folder, true);
        // the started game's text comes back
        var initialize = Localize.Initialize();
        while (initialize.MoveNext())
        {
        }
    }

    [Fact]
    public void TextComesFromTheSelectedLocaleAndFollowsItsChanges()
    {
        Assert.Equal("en", Localize.GetLoadedTableCode());
        Assert.Equal("Hello Ann", Localize.GetText("Ledger/Greeting", "Ann"));
        // By default Pluralize capitalizes ("3 Barrels"); with false the word stays as written ("1
        // barrel").
        Assert.Equal("3 Barrels", Localize.Pluralize(3, "barrel"));
        Assert.Equal("1 barrel", Localize.Pluralize(1, "barrel", false));
        Assert.Equal("1,250¢", Localize.FormatCredits(1250));
        Assert.Equal(":", Localize.GetColon());

        LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.GetLocale("fr");

        Assert.Equal("fr", Localize.GetLoadedTableCode());
        Assert.Equal("Bonjour Ann", Localize.FormatText("Ledger/Greeting", "Ann"));
        Assert.Equal("2 tonneaux", Localize.Pluralize(2, "barrel", false));
        // The French colon carries a no-break space before it.
        Assert.Equal("\u00a0:", Localize.GetColon());
    }

    [Fact]
    public void AMissingEntryIsReportedNotInvented()
    {
        Assert.False(Localize.ContainsKey("UI/Nowhere"));
        Assert.Contains("UI/Nowhere", Localize.GetText("UI/Nowhere"));
        // With no entry, GetText returns text holding the key, and Pluralize keeps the word
        // unchanged: "2 crate".
        Assert.Equal("2 crate", Localize.Pluralize(2, "crate", false));
    }
}
