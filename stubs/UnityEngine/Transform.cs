// Stand-in for Unity's UnityEngine.Transform: parent, children, sibling order and position/rotation/scale as values.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        readonly List<Transform> _children = new List<Transform>();
        Transform _parent;

        [SerializeField] Vector3 m_LocalPosition;

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        [SerializeField] Quaternion m_LocalRotation = Quaternion.identity;

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value;
        }

        [SerializeField] Vector3 m_LocalScale = Vector3.one;

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        internal virtual void CopyValues(Transform source)
        {
            localPosition = source.localPosition;
            localRotation = source.localRotation;
            localScale = source.localScale;
        }

        // Takes the place of another transform of the same object: its values, its parent slot and its children.
        internal void TakeOver(Transform old)
        {
            CopyValues(old);
            _parent = old._parent;
            if (_parent != null)
                _parent._children[_parent._children.IndexOf(old)] = this;
            foreach (var child in old._children)
            {
                child._parent = this;
                _children.Add(child);
            }
            old._children.Clear();
            old._parent = null;
        }

        internal void Detach()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent)
                return;
            var pos = position;
            var rot = rotation;
            var wasActive = gameObject.activeInHierarchy;
            if (p == null && _parent != null)
                gameObject.SceneHandle = _parent.root.gameObject.SceneHandle;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            // Only world position and rotation are kept, unlike Unity, which also adjusts
            // localScale so the world scale stays the same.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            gameObject.HierarchyActivityChanged(wasActive);
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        /// <summary>
        /// The translation is added to localPosition as given, unlike Unity, whose default
        /// Space.Self moves the transform along its own rotated axes.
        /// </summary>
        public void Translate(Vector3 translation) => localPosition += translation;

        public Transform GetChild(int index) => _children[index];

        /// <summary>
        /// A root transform gives 0 here, and SetSiblingIndex leaves it in place. Unity instead
        /// gives and changes a root object's place among its scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null)
                return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == p)
                    return true;
            return false;
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t._children.Find(c => c.name == part);
                if (t == null)
                    return null;
            }
            return t;
        }

        public void DetachChildren()
        {
            foreach (var c in _children.ToArray())
                c.SetParent(null);
        }

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }
}
