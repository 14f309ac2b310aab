// Stand-in for Unity's Addressables: loads, instantiates and releases the assets of the game's data folder (Data/Addressables/catalog.json); every operation is complete when its handle is handed out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public enum MergeMode
        {
            None = 0,
            UseFirst = 0,
            Union = 1,
            Intersection = 2
        }

        static string _dataFolder = Path.Combine(AppContext.BaseDirectory, "Data");
        static List<IResourceLocator> _locators;
        static readonly HashSet<GameObject> Instances = new HashSet<GameObject>();
        // The live operations by their result, so that releasing a result releases its operation, as Unity does.
        static readonly Dictionary<object, List<OperationState>> Holders = new Dictionary<object, List<OperationState>>(ReferenceEqualityComparer.Instance);

        // The game's data folder (the stand-in's setting): Addressables/catalog.json and the asset files are under it.
        public static string DataFolder
        {
            get => _dataFolder;
            set
            {
                _dataFolder = value;
                _locators = null;
                AssetBuilder.Forget();
            }
        }

        public static IEnumerable<IResourceLocator> ResourceLocators => Locators;

        static List<IResourceLocator> Locators
        {
            get
            {
                if (_locators == null)
                {
                    var path = Path.Combine(DataFolder, "Addressables", "catalog.json");
                    _locators = new List<IResourceLocator> { File.Exists(path) ? new DataCatalog(path) : new DataCatalog() };
                }
                return _locators;
            }
        }

        internal static string KeyString(object key)
        {
            switch (key)
            {
                case null:
                    return null;
                case AssetReference reference:
                    return reference.RuntimeKey?.ToString();
                case IResourceLocation location:
                    return location.PrimaryKey;
                default:
                    return key.ToString();
            }
        }

        static AsyncOperationHandle<T> Run<T>(string name, Func<T> work)
        {
            OperationState state;
            try
            {
                state = OperationState.Succeeded(work(), name);
            }
            catch (Exception e)
            {
                return new AsyncOperationHandle<T>(OperationState.Failed(e, name));
            }
            if (state.Result != null && !typeof(T).IsValueType)
            {
                if (!Holders.TryGetValue(state.Result, out var holders))
                    Holders[state.Result] = holders = new List<OperationState>();
                holders.Add(state);
            }
            return new AsyncOperationHandle<T>(state);
        }

        static void Forget(OperationState state)
        {
            state.Released = true;
            if (state.Result != null && Holders.TryGetValue(state.Result, out var holders))
            {
                holders.Remove(state);
                if (holders.Count == 0)
                    Holders.Remove(state.Result);
            }
        }

        static List<IResourceLocation> Locate(object key, Type type)
        {
            if (key is IResourceLocation location)
                return new List<IResourceLocation> { location };
            var found = new List<IResourceLocation>();
            foreach (var locator in Locators)
                if (locator.Locate(key, type, out var locations))
                    found.AddRange(locations);
            return found;
        }

        static List<IResourceLocation> Locate(IEnumerable keys, MergeMode mode, Type type)
        {
            List<IResourceLocation> result = null;
            foreach (var key in keys)
            {
                var found = Locate(key, type);
                if (result == null || (mode == MergeMode.UseFirst && result.Count == 0))
                    result = found;
                else if (mode == MergeMode.Union)
                    result = result.Union(found).ToList();
                else if (mode == MergeMode.Intersection)
                    result = result.Intersect(found).ToList();
            }
            return result ?? new List<IResourceLocation>();
        }

        /// <summary>
        /// Unity's Addressables reports an unknown key with an InvalidKeyException; failed handles
        /// here carry a KeyNotFoundException instead.
        /// </summary>
        static Exception NoAsset(object key, Type type) =>
            new KeyNotFoundException($"Addressables: no asset of type {type.Name} for key '{KeyString(key) ?? "null"}' in the data catalogue");

        static Object LoadAt(IResourceLocation location, Type type)
        {
            if (!(location is DataLocation data))
                throw new ArgumentException($"Addressables: the location '{location.InternalId}' is not one of the data catalogue");
            return AssetBuilder.Load(data, type);
        }

        // Loads an asset that another asset's data refers to by key; a missing one is logged and left null.
        internal static Object LoadReference(string key, Type type)
        {
            var handle = LoadAs<Object>(key, type);
            Forget(handle.State);
            return handle.Status == AsyncOperationStatus.Succeeded ? handle.Result : null;
        }

        static AsyncOperationHandle<TObject> LoadAs<TObject>(object key, Type type) =>
            Run($"LoadAssetAsync({KeyString(key)})", () =>
            {
                var location = Locate(key, type).FirstOrDefault() ?? throw NoAsset(key, type);
                return (TObject)(object)LoadAt(location, type);
            });

        /// <summary>
        /// providerSuffix is not used here, whereas Unity appends it to the provider ids of the
        /// loaded catalogue. The path is joined to DataFolder, so a relative path is read from the
        /// data folder, and an absolute one is used as it stands, because Path.Combine returns a
        /// rooted second argument unchanged.
        /// </summary>
        public static AsyncOperationHandle<IResourceLocator> LoadContentCatalogAsync(string catalogPath, string providerSuffix = null) =>
            Run($"LoadContentCatalogAsync({catalogPath})", () =>
            {
                IResourceLocator catalog = new DataCatalog(Path.Combine(DataFolder, catalogPath));
                Locators.Add(catalog);
                return catalog;
            });

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => LoadAs<TObject>(key, typeof(TObject));

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(IResourceLocation location) => LoadAs<TObject>(location, typeof(TObject));

        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(object key, Action<TObject> callback) =>
            LoadAssetsAt($"LoadAssetsAsync({KeyString(key)})", () => Locate(key, typeof(TObject)), callback);

        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(IEnumerable keys, Action<TObject> callback, MergeMode mode) =>
            LoadAssetsAt($"LoadAssetsAsync({string.Join(", ", keys.Cast<object>())})", () => Locate(keys, mode, typeof(TObject)), callback);

        static AsyncOperationHandle<IList<TObject>> LoadAssetsAt<TObject>(string name, Func<List<IResourceLocation>> locate, Action<TObject> callback) =>
            Run<IList<TObject>>(name, () =>
            {
                var locations = locate();
                if (locations.Count == 0)
                    throw new KeyNotFoundException($"Addressables: no asset of type {typeof(TObject).Name} in the data catalogue for {name}");
                var assets = new List<TObject>();
                foreach (var location in locations)
                {
                    var asset = (TObject)(object)LoadAt(location, typeof(TObject));
                    assets.Add(asset);
                    callback?.Invoke(asset);
                }
                return assets;
            });

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null) =>
            Run<IList<IResourceLocation>>($"LoadResourceLocationsAsync({KeyString(key)})", () => Locate(key, type));

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(IEnumerable keys, MergeMode mode, Type type = null) =>
            Run<IList<IResourceLocation>>($"LoadResourceLocationsAsync({string.Join(", ", keys.Cast<object>())})", () => Locate(keys, mode, type));

        /// <summary>
        /// trackHandle is ignored here: every instance is tracked and can be given to
        /// ReleaseInstance or Release. Unity tracks the request for release through its result only
        /// when trackHandle is true.
        /// </summary>
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true) =>
            Run($"InstantiateAsync({KeyString(key)})", () =>
            {
                var location = Locate(key, typeof(GameObject)).FirstOrDefault() ?? throw NoAsset(key, typeof(GameObject));
                var instance = Object.Instantiate((GameObject)LoadAt(location, typeof(GameObject)), parent, instantiateInWorldSpace);
                Instances.Add(instance);
                return instance;
            });

        /// <summary>
        /// loadMode and priority are not used here. In Unity, LoadSceneMode.Single unloads the
        /// scenes that are already loaded.
        /// </summary>
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100) =>
            Run($"LoadSceneAsync({KeyString(key)})", () =>
            {
                SceneInstance scene;
                if (StandInEngine.Scenes.TryGetValue(KeyString(key), out var build))
                    scene = new SceneInstance(KeyString(key), new List<GameObject> { build() });
                else
                {
                    var location = Locate(key, typeof(SceneInstance)).OfType<DataLocation>().FirstOrDefault(l => l.FilePath != null) ?? throw NoAsset(key, typeof(SceneInstance));
                    scene = new SceneInstance(location.PrimaryKey, AssetBuilder.BuildScene(location.FilePath));
                }
                if (activateOnLoad)
                    scene.ActivateAsync();
                return scene;
            });

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true) =>
            Run("UnloadSceneAsync", () =>
            {
                if (!handle.IsValid() || handle.Status != AsyncOperationStatus.Succeeded)
                    throw new ArgumentException("Addressables: UnloadSceneAsync was given a handle of no loaded scene");
                var scene = handle.Result;
                scene.Unload();
                if (autoReleaseHandle)
                    Release(handle);
                return scene;
            });

        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance == null || !Instances.Remove(instance))
                return false;
            if (Holders.TryGetValue(instance, out var holders))
                foreach (var state in holders.ToList())
                    Forget(state);
            Object.Destroy(instance);
            return true;
        }

        public static void Release<TObject>(TObject obj)
        {
            if (obj is GameObject instance && Instances.Contains(instance))
                ReleaseInstance(instance);
            else if (obj != null && Holders.TryGetValue(obj, out var holders))
                Forget(holders[0]);
            else
                Debug.LogError($"Addressables.Release: '{obj}' was not loaded by Addressables, so nothing is released");
        }

        public static void Release(AsyncOperationHandle handle)
        {
            if (!handle.IsValid())
                Debug.LogError("Addressables.Release: the handle is not valid (never loaded or already released)");
            else if (handle.State.Result is GameObject instance && Instances.Contains(instance))
                ReleaseInstance(instance);
            else
                Forget(handle.State);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release((AsyncOperationHandle)handle);
    }
}
