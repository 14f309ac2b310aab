// Stand-in for Unity's LocalizationSettings, its locales and its string database: the locales and string tables of the data folder (Data/Localization/locales.json and <Table>.<localeCode>.json), the selected locale and its change event.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();

        public Locale GetLocale(LocaleIdentifier id) => Locales.FirstOrDefault(l => l.Identifier.Code == id.Code);
    }

    public class LocalizationSettings : ScriptableObject
    {
        sealed class LocaleData
        {
            public string code;
            public string name;
        }

        static LocalizationSettings _instance;
        static string _loadedFrom;
        static Locale _selected;
        static readonly LocalesProvider Locales = new LocalesProvider();
        static readonly LocalizedStringDatabase Strings = new LocalizedStringDatabase();

        public static event Action<Locale> SelectedLocaleChanged;

        internal static string Folder => Path.Combine(Addressables.DataFolder, "Localization");

        // Reads the locale list when the data folder is first used (or changed); the first locale listed is the project's.
        static void EnsureLoaded()
        {
            if (_loadedFrom == Folder)
                return;
            _loadedFrom = Folder;
            Locales.Locales.Clear();
            Strings.Forget();
            var path = Path.Combine(Folder, "locales.json");
            var listed = File.Exists(path) ? JsonConvert.DeserializeObject<List<LocaleData>>(File.ReadAllText(path)) : new List<LocaleData>();
            foreach (var data in listed ?? new List<LocaleData>())
            {
                var locale = CreateInstance<Locale>();
                locale.Identifier = new LocaleIdentifier(data.code);
                locale.LocaleName = data.name ?? data.code;
                locale.name = locale.LocaleName;
                Locales.Locales.Add(locale);
            }
            // The selection starts at the first listed locale, whereas Unity picks the starting
            // locale through its startup locale selectors.
            _selected = Locales.Locales.FirstOrDefault();
        }

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
        {
            get
            {
                EnsureLoaded();
                if (_instance == null)
                    _instance = CreateInstance<LocalizationSettings>();
                // The handle comes back already finished and succeeded, whereas Unity's
                // initialization operation runs asynchronously and may still be in progress when
                // first read.
                return new AsyncOperationHandle<LocalizationSettings>(OperationState.Succeeded(_instance, "Localization initialization"));
            }
        }

        public static LocalesProvider AvailableLocales
        {
            get
            {
                EnsureLoaded();
                return Locales;
            }
        }

        public static Locale ProjectLocale => AvailableLocales.Locales.FirstOrDefault();

        public static Locale SelectedLocale
        {
            get
            {
                EnsureLoaded();
                return _selected;
            }
            set
            {
                EnsureLoaded();
                if (_selected == value)
                    return;
                _selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        public static LocalizedStringDatabase StringDatabase
        {
            get
            {
                EnsureLoaded();
                return Strings;
            }
        }
    }

    public class LocalizedStringDatabase
    {
        readonly Dictionary<string, SharedTableData> _shared = new Dictionary<string, SharedTableData>();
        readonly Dictionary<(string, string), StringTable> _tables = new Dictionary<(string, string), StringTable>();

        internal void Forget()
        {
            _shared.Clear();
            _tables.Clear();
        }

        static Dictionary<string, string> Read(string table, string code)
        {
            var path = Path.Combine(LocalizationSettings.Folder, $"{table}.{code}.json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) : null;
        }

        // The keys of a table over all its locales: the project locale's first, in file order.
        SharedTableData Shared(string table)
        {
            if (_shared.TryGetValue(table, out var shared))
                return shared;
            shared = ScriptableObject.CreateInstance<SharedTableData>();
            shared.name = table + " Shared Data";
            shared.TableCollectionName = table;
            foreach (var locale in LocalizationSettings.AvailableLocales.Locales)
                foreach (var key in Read(table, locale.Identifier.Code)?.Keys ?? Enumerable.Empty<string>())
                    shared.AddKey(key);
            return _shared[table] = shared;
        }

        // The table in the locale (the selected one when none is given), or null when the data has no such table.
        public StringTable GetTable(TableReference tableReference, Locale locale = null)
        {
            locale = locale ?? LocalizationSettings.SelectedLocale;
            if (locale == null)
                return null;
            var name = tableReference.TableCollectionName;
            var code = locale.Identifier.Code;
            if (_tables.TryGetValue((name, code), out var table))
                return table;
            var strings = Read(name, code);
            if (strings == null)
                return null;
            table = ScriptableObject.CreateInstance<StringTable>();
            table.name = $"{name}_{code}";
            table.LocaleIdentifier = locale.Identifier;
            table.SharedData = Shared(name);
            foreach (var pair in strings)
                table.Add(table.SharedData.AddKey(pair.Key), pair.Value);
            return _tables[(name, code)] = table;
        }

        /// <summary>
        /// The table is read synchronously, so the handle is finished on return, whereas in Unity
        /// the table loads asynchronously through Addressables.
        /// </summary>
        public AsyncOperationHandle<StringTable> GetTableAsync(TableReference tableReference, Locale locale = null) =>
            new AsyncOperationHandle<StringTable>(OperationState.Succeeded(GetTable(tableReference, locale), $"GetTableAsync({tableReference})"));

        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, Locale locale = null, params object[] arguments) =>
            GetLocalizedString(tableReference, tableEntryReference, (IList<object>)arguments, locale);

        // The entry's text formatted with the arguments; a missing table or entry answers with a message that names it.
        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, IList<object> arguments, Locale locale = null)
        {
            locale = locale ?? LocalizationSettings.SelectedLocale;
            var table = GetTable(tableReference, locale);
            var entry = table?.GetEntryFromReference(tableEntryReference);
            if (entry == null || entry.Value == null)
                return $"No translation of '{tableEntryReference}' in {tableReference} ({locale?.Identifier.Code ?? "no locale"})";
            return SmartText.Format(entry.Value, arguments);
        }

        /// <summary>
        /// The string is resolved before the handle is made, so the handle is finished on return,
        /// unlike Unity's, which may complete later.
        /// </summary>
        public AsyncOperationHandle<string> GetLocalizedStringAsync(TableReference tableReference, TableEntryReference tableEntryReference, IList<object> arguments = null, Locale locale = null) =>
            new AsyncOperationHandle<string>(OperationState.Succeeded(GetLocalizedString(tableReference, tableEntryReference, arguments, locale), $"GetLocalizedStringAsync({tableEntryReference})"));
    }
}
