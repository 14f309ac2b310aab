// Stand-in for Unity's UnityEngine.UIElements (VisualElement, Label, UxmlFactory, events, Q): a tree of named elements with its callbacks; nothing lays out or draws.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract partial class EventBase
    {
    }

    public partial class GeometryChangedEvent : EventBase
    {
    }

    public partial class VisualElement
    {
        readonly List<VisualElement> _children = new List<VisualElement>();
        readonly Dictionary<Type, List<Delegate>> _callbacks = new Dictionary<Type, List<Delegate>>();

        public partial class UxmlTraits
        {
        }

        VisualElement _parent;

        public string name { get; set; }
        internal IReadOnlyList<VisualElement> Children => _children;

        public void Add(VisualElement child)
        {
            child._parent?._children.Remove(child);
            child._parent = this;
            _children.Add(child);
        }

        /// <summary>
        /// Callbacks are only stored; nothing here ever sends an event to them. A
        /// GeometryChangedEvent handler therefore never runs, while Unity calls it after layout.
        /// </summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
        {
            if (!_callbacks.TryGetValue(typeof(TEventType), out var list))
                _callbacks[typeof(TEventType)] = list = new List<Delegate>();
            if (!list.Contains(callback))
                list.Add(callback);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
        {
            if (_callbacks.TryGetValue(typeof(TEventType), out var list))
                list.Remove(callback);
        }
    }

    public partial class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public partial class Label : TextElement
    {
    }

    public partial class UxmlFactory<TCreatedType, TTraits> where TCreatedType : VisualElement, new() where TTraits : VisualElement.UxmlTraits, new()
    {
    }

    public static partial class UQueryExtensions
    {
        // The first element below e (depth first, e itself included) of type T with the given name (any name if null).
        public static T Q<T>(this VisualElement e, string name = null) where T : VisualElement
        {
            if (e is T match && (name == null || e.name == name))
                return match;
            foreach (var child in e.Children)
            {
                var found = child.Q<T>(name);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
