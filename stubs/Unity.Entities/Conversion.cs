// Stand-in for Unity.Entities' GameObject conversion: ConvertToEntity turns a GameObject hierarchy and the prefabs it declares into entities by running their IConvertGameObjectToEntity components.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Entities
{
    public interface IConvertGameObjectToEntity
    {
        void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem);
    }

    public interface IDeclareReferencedPrefabs
    {
        void DeclareReferencedPrefabs(List<GameObject> referencedPrefabs);
    }

    // Knows the entity made for each converted GameObject.
    public class GameObjectConversionSystem
    {
        readonly Dictionary<GameObject, Entity> _primary = new Dictionary<GameObject, Entity>();

        internal GameObjectConversionSystem(World dstWorld) => DstEntityManager = dstWorld.EntityManager;

        public EntityManager DstEntityManager { get; }

        public Entity GetPrimaryEntity(UnityEngine.Object uobject)
        {
            var go = uobject as GameObject ?? (uobject as Component)?.gameObject;
            return go != null && _primary.TryGetValue(go, out var entity) ? entity : Entity.Null;
        }

        static IEnumerable<GameObject> Hierarchy(GameObject root)
        {
            yield return root;
            var transform = root.transform;
            for (int i = 0; i < transform.childCount; i++)
                foreach (var child in Hierarchy(transform.GetChild(i).gameObject))
                    yield return child;
        }

        // Makes the entities of the root's hierarchy and of every prefab declared (also by prefabs), then converts them.
        internal void Convert(GameObject root)
        {
            var order = new List<GameObject>();
            var prefabRoots = new List<GameObject>();
            var pending = new Queue<(GameObject go, bool prefab)>();
            pending.Enqueue((root, false));
            while (pending.Count > 0)
            {
                var (next, isPrefab) = pending.Dequeue();
                if (next == null || _primary.ContainsKey(next))
                    continue;
                var members = Hierarchy(next).ToList();
                foreach (var go in members)
                {
                    var entity = DstEntityManager.CreateEntity();
                    if (isPrefab)
                        DstEntityManager.AddComponent<Prefab>(entity);
                    _primary[go] = entity;
                    order.Add(go);
                }
                if (isPrefab)
                {
                    var group = DstEntityManager.AddBuffer<LinkedEntityGroup>(_primary[next]);
                    foreach (var go in members)
                        group.Add(_primary[go]);
                    prefabRoots.Add(next);
                }
                var declared = new List<GameObject>();
                foreach (var go in members)
                    foreach (var declarer in go.GetComponents<IDeclareReferencedPrefabs>())
                        declarer.DeclareReferencedPrefabs(declared);
                foreach (var prefab in declared)
                    pending.Enqueue((prefab, true));
            }

            foreach (var go in order)
            {
                foreach (var authoring in go.GetComponents<IConvertGameObjectToEntity>())
                {
                    try
                    {
                        authoring.Convert(_primary[go], DstEntityManager, this);
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogException(e);
                    }
                }
            }
        }
    }

    // Converts its GameObject into entities of the default world when it starts, then destroys the GameObject or keeps it.
    public class ConvertToEntity : MonoBehaviour
    {
        public enum Mode
        {
            ConvertAndDestroy,
            ConvertAndInjectGameObject
        }

        public Mode ConversionMode;

        /// <summary>
        /// Conversion runs from Start in this stub; Unity's ConvertToEntity starts it from Awake.
        /// </summary>
        void Start()
        {
            var world = World.DefaultGameObjectInjectionWorld;
            if (world == null || !world.IsCreated)
            {
                UnityEngine.Debug.LogWarning($"{name}: ConvertToEntity found no default world to convert into.");
                return;
            }
            new GameObjectConversionSystem(world).Convert(gameObject);
            // ConvertAndInjectGameObject only removes this component here and keeps the
            // GameObject; in Unity that mode also adds the GameObject's components to its entity.
            if (ConversionMode == Mode.ConvertAndDestroy)
                Destroy(gameObject);
            else
                Destroy(this);
        }
    }
}
