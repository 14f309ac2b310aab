// Stand-in for Unity's Localization tables (TableReference, TableEntryReference, StringTable, StringTableEntry, SharedTableData): the strings of one table in one locale, read from the data folder, with their shared keys.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    [JsonConverter(typeof(TableReferenceConverter))]
    public struct TableReference : IEquatable<TableReference>
    {
        [SerializeField] string m_TableCollectionName;

        /// <summary>
        /// Only a collection name is kept, while Unity's TableReference can also refer to a table
        /// collection by its Guid.
        /// </summary>
        public TableReference(string tableCollectionName) => m_TableCollectionName = tableCollectionName ?? "";

        public string TableCollectionName => m_TableCollectionName ?? "";

        public static implicit operator TableReference(string tableCollectionName) => new TableReference(tableCollectionName);

        public bool Equals(TableReference other) => TableCollectionName == other.TableCollectionName;
        public override bool Equals(object obj) => obj is TableReference other && Equals(other);
        public override int GetHashCode() => TableCollectionName.GetHashCode();
        public override string ToString() => TableCollectionName;
    }

    [Serializable]
    [JsonConverter(typeof(TableReferenceConverter))]
    public struct TableEntryReference : IEquatable<TableEntryReference>
    {
        [SerializeField] string m_Key;
        [SerializeField] long m_KeyId;

        public TableEntryReference(string key)
        {
            m_Key = key ?? "";
            m_KeyId = 0;
        }

        public TableEntryReference(long keyId)
        {
            m_Key = "";
            m_KeyId = keyId;
        }

        public string Key => m_Key ?? "";
        public long KeyId => m_KeyId;

        public static implicit operator TableEntryReference(string key) => new TableEntryReference(key);
        public static implicit operator TableEntryReference(long keyId) => new TableEntryReference(keyId);

        public bool Equals(TableEntryReference other) => Key == other.Key && KeyId == other.KeyId;
        public override bool Equals(object obj) => obj is TableEntryReference other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Key, KeyId);
        public override string ToString() => Key != "" ? Key : KeyId.ToString();
    }

    // In data a table is written by its name and an entry by its key (or id).
    sealed class TableReferenceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(TableReference) || objectType == typeof(TableEntryReference);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (objectType == typeof(TableReference))
                return new TableReference(reader.Value?.ToString());
            return reader.Value is long id ? new TableEntryReference(id) : new TableEntryReference(reader.Value?.ToString());
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
    }

    public class SharedTableData : ScriptableObject
    {
        public class SharedTableEntry
        {
            public long Id { get; internal set; }
            public string Key { get; internal set; }
        }

        readonly List<SharedTableEntry> _entries = new List<SharedTableEntry>();

        public string TableCollectionName { get; internal set; }
        public List<SharedTableEntry> Entries => _entries;

        public SharedTableEntry GetEntry(string key) => _entries.FirstOrDefault(e => e.Key == key);

        internal SharedTableEntry AddKey(string key)
        {
            var entry = GetEntry(key);
            if (entry == null)
                _entries.Add(entry = new SharedTableEntry { Id = _entries.Count + 1, Key = key });
            return entry;
        }
    }

    public class StringTableEntry
    {
        public string Key { get; internal set; }
        public long KeyId { get; internal set; }
        public string Value { get; set; }

        /// <summary>
        /// Every entry is formatted as a smart string here, whereas Unity formats an entry as a
        /// smart string only when its IsSmart flag is set.
        /// </summary>
        public string GetLocalizedString(params object[] args) => SmartText.Format(Value, args);
    }

    public class StringTable : ScriptableObject
    {
        readonly Dictionary<long, StringTableEntry> _entries = new Dictionary<long, StringTableEntry>();

        public LocaleIdentifier LocaleIdentifier { get; internal set; }
        public string TableCollectionName => SharedData?.TableCollectionName;
        public SharedTableData SharedData { get; internal set; }

        public StringTableEntry GetEntry(string key)
        {
            var shared = SharedData?.GetEntry(key);
            return shared == null ? null : GetEntry(shared.Id);
        }

        public StringTableEntry GetEntry(long keyId) => _entries.TryGetValue(keyId, out var entry) ? entry : null;

        internal StringTableEntry GetEntryFromReference(TableEntryReference entryReference) =>
            entryReference.Key != "" ? GetEntry(entryReference.Key) : GetEntry(entryReference.KeyId);

        internal void Add(SharedTableData.SharedTableEntry shared, string value) =>
            _entries[shared.Id] = new StringTableEntry { Key = shared.Key, KeyId = shared.Id, Value = value };
    }
}
