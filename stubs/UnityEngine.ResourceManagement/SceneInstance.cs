// Stand-in for Unity's ResourceManagement SceneInstance: the objects of a scene loaded from the data folder or built by the player's code, put into play on activation.
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        sealed class Objects
        {
            public List<GameObject> Roots;
            public bool Active;
            public Scene Scene;
        }

        readonly Objects _objects;

        internal SceneInstance(string path, List<GameObject> roots) =>
            _objects = new Objects { Roots = roots, Scene = SceneManager.AddScene(path, roots) };

        public Scene Scene => _objects?.Scene ?? default;

        // A scene from the data folder goes into play; one built in code is under an inactive root, activated once.
        public AsyncOperation ActivateAsync()
        {
            if (_objects != null && !_objects.Active)
            {
                _objects.Active = true;
                if (_objects.Roots.TrueForAll(GameObject.All.Contains))
                    _objects.Roots.ForEach(root => root.SetActive(true));
                else
                    AssetBuilder.Activate(_objects.Roots);
            }
            return new AsyncOperation();
        }

        internal void Unload()
        {
            if (_objects != null)
                SceneManager.UnloadSceneAsync(_objects.Scene);
        }
    }
}
