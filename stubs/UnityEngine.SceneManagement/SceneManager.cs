// Stand-in for Unity's UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode): scenes own root objects; loads complete at once and raise sceneLoaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public partial struct Scene : IEquatable<Scene>
    {
        internal readonly int Handle;

        internal Scene(int handle) => Handle = handle;

        SceneManager.Record Record => SceneManager.Find(Handle);

        public string name => Record?.Name;
        public bool isLoaded => Record != null && Record.Loaded;

        internal GameObject[] RootGameObjects()
        {
            int handle = Handle;
            return GameObject.All.Where(g => g && g.transform.parent == null && g.SceneHandle == handle).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.Handle == b.Handle;
        public static bool operator !=(Scene a, Scene b) => a.Handle != b.Handle;
        public bool Equals(Scene other) => Handle == other.Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => Handle;
    }

    public static partial class SceneManager
    {
        internal sealed class Record
        {
            public int Handle;
            public string Name;
            public string Path;
            public bool Loaded;
        }

        internal const int DontDestroyOnLoadHandle = -1;
        static readonly List<Record> Scenes = new List<Record> { new Record { Handle = 1, Name = "", Path = "", Loaded = true } };
        static int _nextHandle = 2;
        static int _active = 1;

        internal static int ActiveHandle => _active;

        internal static Record Find(int handle) => Scenes.FirstOrDefault(r => r.Handle == handle);

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static int sceneCount => Scenes.Count;

        public static Scene GetActiveScene() => new Scene(_active);

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded)
                return false;
            _active = scene.Handle;
            return true;
        }

        public static Scene GetSceneByName(string name)
        {
            var r = Scenes.FirstOrDefault(s => s.Name == name || s.Path == name);
            return new Scene(r?.Handle ?? 0);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var r in Scenes.ToArray())
                    Unload(r);
            var record = new Record { Handle = _nextHandle++, Name = System.IO.Path.GetFileNameWithoutExtension(sceneName), Path = sceneName, Loaded = true };
            Scenes.Add(record);
            if (mode == LoadSceneMode.Single || Scenes.Count == 1)
                _active = record.Handle;
            // sceneLoaded fires before LoadScene returns, whereas Unity finishes a LoadScene call
            // on the next frame and raises sceneLoaded then.
            sceneLoaded?.Invoke(new Scene(record.Handle), mode);
        }

        // A scene loaded through Addressables: registered under its file name, owning the given roots.
        internal static Scene AddScene(string path, IEnumerable<GameObject> roots)
        {
            var record = new Record { Handle = _nextHandle++, Name = System.IO.Path.GetFileNameWithoutExtension(path), Path = path, Loaded = true };
            Scenes.Add(record);
            foreach (var root in roots)
                root.SceneHandle = record.Handle;
            var scene = new Scene(record.Handle);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Additive);
            return scene;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            // The scene is fully loaded before the AsyncOperation is made, while Unity's
            // LoadSceneAsync loads over later frames.
            LoadScene(sceneName, mode);
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var r = Scenes.FirstOrDefault(s => s.Name == sceneName || s.Path == sceneName);
            if (r == null)
                return null;
            Unload(r);
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var r = Find(scene.Handle);
            if (r == null)
                return null;
            Unload(r);
            return new AsyncOperation();
        }

        static void Unload(Record r)
        {
            foreach (var go in new Scene(r.Handle).RootGameObjects())
                Object.DestroyImmediate(go);
            r.Loaded = false;
            Scenes.Remove(r);
            if (_active == r.Handle)
                _active = Scenes.Count > 0 ? Scenes[0].Handle : 0;
            sceneUnloaded?.Invoke(new Scene(r.Handle));
        }
    }
}
