// Stand-in for Unity's ResourceManagement SceneInstance: the objects of a scene loaded from the data folder, put into play on activation.
using System.Collections.Generic;
using UnityEngine.AddressableAssets;

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        sealed class Objects
        {
            public List<GameObject> Roots;
            public bool Active;
        }

        readonly Objects _objects;

        internal SceneInstance(List<GameObject> roots) => _objects = new Objects { Roots = roots };

        public AsyncOperation ActivateAsync()
        {
            if (_objects != null && !_objects.Active)
            {
                _objects.Active = true;
                AssetBuilder.Activate(_objects.Roots);
            }
            return new AsyncOperation();
        }

        internal void Unload()
        {
            foreach (var root in _objects?.Roots ?? new List<GameObject>())
                Object.DestroyImmediate(root);
        }
    }
}
