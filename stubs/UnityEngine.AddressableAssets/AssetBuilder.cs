// Stand-in for Unity's Addressables asset providers: builds the assets of the data folder (ScriptableObjects and prefabs from JSON, TextAssets from text files, blank placeholders for art) and keeps each loaded asset for later loads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine.AddressableAssets
{
    internal static class AssetBuilder
    {
        static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>();
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
        static readonly UnityFieldsResolver Resolver = new UnityFieldsResolver();

        internal static void Forget() => Loaded.Clear();

        internal static bool IsImage(string file) =>
            new[] { ".png", ".jpg", ".jpeg", ".psd", ".tga", ".spriteatlas" }.Contains(Path.GetExtension(file).ToLowerInvariant());

        // A type by its full name, or by its short name when no full name matches.
        internal static Type FindType(string name)
        {
            if (Types.TryGetValue(name, out var type))
                return type;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            type = assemblies.Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
                   ?? assemblies.SelectMany(SafeTypes).FirstOrDefault(t => t.Name == name);
            if (type == null)
                throw new InvalidOperationException($"Asset data names the type '{name}', which does not exist");
            return Types[name] = type;
        }

        static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        // The asset at a location as the asked type; built once, then the same object is given again.
        internal static Object Load(DataLocation location, Type asked)
        {
            var placeholder = location.SubObject != null || location.FilePath == null || IsImage(location.FilePath);
            var asText = !placeholder && (asked == typeof(TextAsset) || location.ResourceType == typeof(TextAsset));
            var cacheKey = $"{location.PrimaryKey}|{location.FilePath}|{(placeholder || asText ? asked.FullName : "")}";
            if (!Loaded.TryGetValue(cacheKey, out var asset) || !asset)
            {
                var name = location.SubObject ?? Path.GetFileNameWithoutExtension(location.InternalId);
                if (placeholder)
                    asset = Loaded[cacheKey] = Placeholder(location.ResourceType ?? asked, name);
                else if (asText)
                    asset = Loaded[cacheKey] = new TextAsset(File.ReadAllText(location.FilePath)) { name = name };
                else
                    asset = BuildFromJson(JObject.Parse(File.ReadAllText(location.FilePath)), name, o => Loaded[cacheKey] = o);
            }
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(asked))
                asset = go.GetComponent(asked);
            if (asset == null || !asked.IsInstanceOfType(asset))
                throw new InvalidCastException($"The asset at '{location.PrimaryKey}' is not a {asked.Name}");
            return asset;
        }

        static Object Placeholder(Type type, string name)
        {
            Object asset;
            if (type == typeof(Sprite))
                asset = Sprite.Create(new Texture2D(1, 1) { name = name }, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            else if (type == typeof(GameObject))
                asset = NewPrefabObject(name);
            else if (typeof(Component).IsAssignableFrom(type))
            {
                asset = NewPrefabObject(name).AddComponentSilently(type).gameObject;
                SerializedFields.WireReferences((GameObject)asset);
            }
            else
            {
                asset = (Object)Activator.CreateInstance(type, true);
                SerializedFields.FillDefaults(asset);
            }
            asset.name = name;
            if (asset is ScriptableObject)
                SendMessages(asset);
            return asset;
        }

        static void SendMessages(Object asset)
        {
            foreach (var message in new[] { "Awake", "OnEnable" })
                asset.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(asset, null);
        }

        // {"type": "GameObject", ...} is a prefab; {"type": "Some.Type", "name": ..., "fields": {...}} is a ScriptableObject
        // (or other asset object) whose fields are set from "fields" before its Awake and OnEnable run.
        static Object BuildFromJson(JObject json, string name, Action<Object> register)
        {
            var typeName = (string)json["type"] ?? throw new InvalidOperationException($"Asset '{name}' has no \"type\"");
            if (typeName == "GameObject")
            {
                var pending = new List<(Object, JToken)>();
                var root = BuildTree(json, null, name, pending);
                register(root);
                Populate(Serializer(path => Find(root.transform, path)), pending);
                SerializedFields.WireReferences(root);
                return root;
            }
            var asset = (Object)Activator.CreateInstance(FindType(typeName), true);
            asset.name = (string)json["name"] ?? name;
            register(asset);
            if (json["fields"] is JObject assetFields)
                using (var reader = assetFields.CreateReader())
                    Serializer(null).Populate(reader, asset);
            SerializedFields.FillDefaults(asset);
            if (asset is ScriptableObject)
                SendMessages(asset);
            return asset;
        }

        static GameObject NewPrefabObject(string name)
        {
            var go = new GameObject(name, false);
            GameObject.All.Remove(go);
            return go;
        }

        // A GameObject tree kept out of the scene: {"name", "active", "components": [{"type", "fields"}], "children": [...]}.
        static GameObject BuildTree(JObject json, Transform parent, string name, List<(Object, JToken)> pending)
        {
            var go = NewPrefabObject((string)json["name"] ?? name);
            go.SetActiveFlag((bool?)json["active"] ?? true);
            foreach (var entry in json["components"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var type = FindType((string)entry["type"]);
                Component component;
                if (typeof(Transform).IsAssignableFrom(type))
                {
                    component = go.transform;
                    if (!type.IsInstanceOfType(component))
                    {
                        component = (Component)Activator.CreateInstance(type, true);
                        component.gameObject = go;
                        go.ComponentList[0] = component;
                    }
                }
                else
                    component = go.AddComponentSilently(type);
                if (entry["fields"] is JObject fields)
                    pending.Add((component, fields));
            }
            go.transform.SetParent(parent, false);
            foreach (var child in json["children"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
                BuildTree(child, go.transform, "GameObject", pending);
            return go;
        }

        static Transform Find(Transform root, string path) => string.IsNullOrEmpty(path) ? root : root.Find(path);

        // A scene file: {"type": "Scene", "roots": [GameObject trees]}; its objects stay out of the scene until activated.
        internal static List<GameObject> BuildScene(string file)
        {
            var json = JObject.Parse(File.ReadAllText(file));
            var pending = new List<(Object, JToken)>();
            var roots = (json["roots"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
                .Select(root => BuildTree(root, null, "GameObject", pending)).ToList();
            var serializer = Serializer(path =>
            {
                var parts = path.Split(new[] { '/' }, 2);
                var root = roots.FirstOrDefault(r => r.name == parts[0]);
                return root == null ? null : Find(root.transform, parts.Length > 1 ? parts[1] : null);
            });
            Populate(serializer, pending);
            return roots;
        }

        // Sets the components' fields from their data; what the data leaves null is given Unity's serialized defaults.
        static void Populate(JsonSerializer serializer, List<(Object, JToken)> pending)
        {
            foreach (var (target, fields) in pending)
            {
                using (var reader = fields.CreateReader())
                    serializer.Populate(reader, target);
                SerializedFields.FillDefaults(target);
            }
        }

        internal static void Activate(List<GameObject> roots)
        {
            var all = roots.SelectMany(r => r.SelfAndDescendants()).ToList();
            GameObject.All.AddRange(all);
            foreach (var go in all)
                if (go.activeInHierarchy)
                    go.RunAwakeAndEnable();
        }

        static JsonSerializer Serializer(Func<string, Transform> findInside)
        {
            var serializer = new JsonSerializer { ContractResolver = Resolver };
            serializer.Converters.Add(new ObjectReferenceConverter(findInside));
            serializer.Converters.Add(new AssetReferenceConverter());
            return serializer;
        }

        // Unity's serialized fields: public or [SerializeField], not static, readonly or [NonSerialized]; no properties.
        sealed class UnityFieldsResolver : DefaultContractResolver
        {
            // A class with no parameterless constructor is made without one, as Unity's serializer does.
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                if (!objectType.IsValueType && objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                {
                    contract.OverrideCreator = null;
                    contract.DefaultCreator = () => SerializedFields.New(objectType);
                    contract.DefaultCreatorNonPublic = false;
                }
                return contract;
            }

            /// <summary>
            /// Unlike Unity, which skips fields whose type it cannot serialize (for example a class
            /// without [Serializable], or a Dictionary), this resolver takes every public or
            /// [SerializeField] instance field, whatever its type, and Newtonsoft fills it from the
            /// data.
            /// </summary>
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = new List<JsonProperty>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsInitOnly || field.GetCustomAttribute<NonSerializedAttribute>() != null || (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null))
                            continue;
                        if (properties.Any(p => p.PropertyName == field.Name))
                            continue;
                        var property = CreateProperty(field, memberSerialization);
                        property.Readable = true;
                        property.Writable = true;
                        properties.Add(property);
                    }
                }
                return properties;
            }
        }

        // A reference to another asset is its key (string); one to an object of the same prefab or scene is {"path": "Child/Grandchild"}.
        sealed class ObjectReferenceConverter : JsonConverter
        {
            readonly Func<string, Transform> _findInside;

            public ObjectReferenceConverter(Func<string, Transform> findInside) => _findInside = findInside;

            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var token = JToken.Load(reader);
                if (token.Type == JTokenType.Null)
                    return null;
                if (token.Type == JTokenType.String)
                    return Addressables.LoadReference((string)token, objectType);
                var path = (string)token["path"];
                var found = path == null || _findInside == null ? null : _findInside(path);
                if (found == null)
                {
                    Debug.LogError($"Asset data refers to '{token}', which is not found");
                    return null;
                }
                return objectType == typeof(GameObject) ? found.gameObject : (object)found.GetComponent(objectType);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
                writer.WriteValue((value as Object)?.name);
        }

        // An AssetReference is written as its key: "address", or "address[subObjectName]".
        sealed class AssetReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(AssetReference).IsAssignableFrom(objectType);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var token = JToken.Load(reader);
                return token.Type == JTokenType.String ? Activator.CreateInstance(objectType, (string)token) : null;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
                writer.WriteValue(((AssetReference)value).RuntimeKey?.ToString());
        }
    }
}
