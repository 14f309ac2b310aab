// Stand-in for Unity's UnityEngine.GameObject: active state, tag, layer, components and finding objects by name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> ComponentList = new List<Component>();
        bool _activeSelf = true;

        // The scene a root object belongs to (children go with their root).
        internal int SceneHandle;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, true)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var type in components)
                AddComponent(type);
        }

        internal GameObject(string name, bool live)
        {
            this.name = name;
            SceneHandle = SceneManagement.SceneManager.ActiveHandle;
            All.Add(this);
            AddComponentSilently(typeof(Transform));
        }

        public Transform transform => (Transform)ComponentList[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// No range check here; Unity only accepts layers 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed || !_activeSelf)
                    return false;
                var parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public bool CompareTag(string value) => tag == value;

        internal void SetActiveFlag(bool value) => _activeSelf = value;

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
                return;
            var wasActive = activeInHierarchy;
            _activeSelf = value;
            HierarchyActivityChanged(wasActive);
        }

        // Runs OnEnable/OnDisable (and a first Awake) down the hierarchy when its active state in the hierarchy flipped.
        internal void HierarchyActivityChanged(bool wasActive)
        {
            var isActive = activeInHierarchy;
            if (wasActive == isActive)
                return;
            foreach (var go in SelfAndDescendants().ToList())
            {
                if (isActive && go.activeInHierarchy)
                    go.RunAwakeAndEnable();
                else if (!isActive && go.activeSelf)
                    foreach (var b in go.ComponentList.OfType<MonoBehaviour>().ToList())
                        b.SetLiveEnabled(false);
            }
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in transform)
            foreach (var go in child.gameObject.SelfAndDescendants())
                yield return go;
        }

        internal void RunAwakeAndEnable()
        {
            foreach (var b in ComponentList.OfType<MonoBehaviour>().ToList())
            {
                b.RunAwake();
                if (b.enabled && activeInHierarchy)
                    b.SetLiveEnabled(true);
            }
        }

        // Adds the component without running its Awake/OnEnable and without its required components.
        internal Component AddComponentRaw(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
                return ReplaceTransform(type);
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            SerializedFields.FillDefaults(component);
            ComponentList.Add(component);
            return component;
        }

        // An object has one transform: adding a RectTransform takes the plain one's place in the hierarchy.
        Transform ReplaceTransform(Type type)
        {
            var old = ComponentList.Count > 0 ? (Transform)ComponentList[0] : null;
            if (old != null && type.IsInstanceOfType(old))
                return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.gameObject = this;
            if (old == null)
            {
                ComponentList.Add(t);
                return t;
            }
            t.TakeOver(old);
            ComponentList[0] = t;
            old._destroyed = true;
            return t;
        }

        internal Component AddComponentSilently(Type type)
        {
            var component = AddComponentRaw(type);
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (needed != null && GetComponent(needed) == null)
                        AddComponentSilently(needed);
            return component;
        }

        public Component AddComponent(Type componentType)
        {
            // Components added for RequireComponent get no Awake or OnEnable here; in Unity they
            // start like any other added component.
            var component = AddComponentSilently(componentType);
            if (component is MonoBehaviour b && activeInHierarchy)
            {
                b.RunAwake();
                if (b.enabled)
                    b.SetLiveEnabled(true);
            }
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => ComponentList.FirstOrDefault(c => type.IsInstanceOfType(c) && c);

        public T GetComponent<T>() => ComponentList.OfType<T>().FirstOrDefault(c => (c as Component));

        public Component GetComponent(string type) => ComponentList.FirstOrDefault(c => c.GetType().Name == type && c);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => ComponentList.OfType<T>().Where(c => (c as Component)).ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public Component[] GetComponents(Type type) => ComponentList.Where(c => type.IsInstanceOfType(c) && c).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            GetComponentsInChildren<Component>(includeInactive).FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        // Without includeInactive, the objects that are inactive themselves or under an inactive one of the searched tree are
        // left out; the state of the tree's parents doesn't count (the game reaches the texts of list elements that it makes
        // under a hidden panel this way).
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            SelfAndDescendants().Where(g => includeInactive || g.ActiveUpTo(this)).SelectMany(g => g.GetComponents<T>()).ToArray();

        bool ActiveUpTo(GameObject top)
        {
            for (var go = this; ; go = go.transform.parent.gameObject)
                if (!go.activeSelf)
                    return false;
                else if (go == top)
                    return true;
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T GetComponentInParent<T>() => GetComponentsInParent<T>(false).FirstOrDefault();

        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                var parts = name.Trim('/').Split('/');
                foreach (var root in All.Where(g => g && g.activeInHierarchy && g.transform.parent == null && g.name == parts[0]))
                {
                    var found = root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (parts.Length == 1)
                        return root;
                    if (found != null && found.gameObject.activeInHierarchy)
                        return found.gameObject;
                }
                return null;
            }
            return All.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        /// <summary>
        /// A tag that is not defined just finds nothing here; Unity throws for an undefined tag.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => All.FirstOrDefault(g => g && g.activeInHierarchy && g.tag == tag);

        public static GameObject[] FindGameObjectsWithTag(string tag) => All.Where(g => g && g.activeInHierarchy && g.tag == tag).ToArray();

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);

        /// <summary>
        /// The options are ignored and a missing receiver goes unreported here; with
        /// RequireReceiver Unity logs an error when no component has the method.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (var b in ComponentList.OfType<MonoBehaviour>().ToList())
                b.CallByName(methodName, value);
        }

        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var go in SelfAndDescendants().ToList())
                go.SendMessage(methodName, parameter, options);
        }

        internal override void DestroyNow()
        {
            if (_destroyed)
                return;
            foreach (Transform child in transform.Cast<Transform>().ToList())
                child.gameObject.DestroyNow();
            foreach (var c in ComponentList.Skip(1).Reverse().ToList())
                c.DestroyNow();
            transform.Detach();
            transform._destroyed = true;
            base.DestroyNow();
            All.Remove(this);
        }
    }

    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;

        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;

        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
    }
}
