// Stand-in for Unity's Addressables IResourceLocator: a catalogue file of the data folder mapping addresses and labels to asset files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    /// <summary>
    /// Only Locate is declared in this stub; Unity's IResourceLocator also has LocatorId and Keys.
    /// </summary>
    public interface IResourceLocator
    {
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }
}

namespace UnityEngine.AddressableAssets
{
    // Where one catalogue entry's asset is: its file (null for a blank placeholder), labels and asset type.
    internal sealed class DataLocation : ResourceLocationBase
    {
        public readonly string FilePath;
        public readonly string[] Labels;
        public readonly string SubObject;
        public readonly DataLocation Main;

        public DataLocation(string address, string id, string filePath, string[] labels, Type type)
            : base(address, id, type)
        {
            FilePath = filePath;
            Labels = labels ?? new string[0];
        }

        public DataLocation(DataLocation main, string subObject)
            : base($"{main.PrimaryKey}[{subObject}]", main.InternalId, null)
        {
            Main = main;
            SubObject = subObject;
            Labels = new string[0];
        }

        // Whether this location can give an asset of the asked type (unknown types give whatever is asked).
        public bool Provides(Type asked)
        {
            // Unity's lookup keeps a location when the asked type is null or can be assigned from
            // the location's resource type. This stub also accepts locations whose type is
            // unknown, serves a TextAsset from any entry that has a file, and matches prefabs and
            // components with each other in either direction.
            if (asked == null || ResourceType == null || asked.IsAssignableFrom(ResourceType))
                return true;
            if (asked == typeof(TextAsset))
                return FilePath != null;
            // a prefab named by its root component gives its object too
            return (ResourceType == typeof(GameObject) && typeof(Component).IsAssignableFrom(asked))
                   || (asked == typeof(GameObject) && typeof(Component).IsAssignableFrom(ResourceType));
        }
    }

    // A catalogue file: {"address": {"file": "path relative to the catalogue", "labels": [...], "type": "optional type name"}}.
    internal sealed class DataCatalog : ResourceLocators.IResourceLocator
    {
        sealed class Entry
        {
            public string file;
            public string[] labels;
            public string type;
        }

        readonly Dictionary<string, DataLocation> _byAddress = new Dictionary<string, DataLocation>();

        public DataCatalog()
        {
        }

        public DataCatalog(string path)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            var entries = JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(path)) ?? new Dictionary<string, Entry>();
            foreach (var pair in entries)
            {
                var entry = pair.Value ?? new Entry();
                var file = entry.file == null ? null : Path.Combine(folder, entry.file);
                var type = entry.type != null ? AssetBuilder.FindType(entry.type) : TypeOfFile(file);
                _byAddress[pair.Key] = new DataLocation(pair.Key, entry.file ?? pair.Key, file, entry.labels, type);
            }
        }

        static Type TypeOfFile(string file)
        {
            if (file == null || AssetBuilder.IsImage(file))
                return null;
            if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                return typeof(TextAsset);
            try
            {
                var type = (JToken.Parse(File.ReadAllText(file)) as JObject)?["type"]?.ToString();
                if (type == null)
                    return typeof(TextAsset);
                return type == "Scene" ? typeof(SceneInstance) : AssetBuilder.FindType(type);
            }
            catch (JsonException)
            {
                return typeof(TextAsset);
            }
        }

        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            var k = Addressables.KeyString(key);
            var found = new List<IResourceLocation>();
            if (k != null)
            {
                foreach (var location in _byAddress.Values)
                    if ((location.PrimaryKey == k || location.Labels.Contains(k)) && location.Provides(type))
                        found.Add(location);
                int open = k.IndexOf('[');
                if (found.Count == 0 && open > 0 && k.EndsWith("]") && _byAddress.TryGetValue(k.Substring(0, open), out var main))
                    found.Add(new DataLocation(main, k.Substring(open + 1, k.Length - open - 2)));
            }
            locations = found.Count > 0 ? found : null;
            return found.Count > 0;
        }
    }
}
