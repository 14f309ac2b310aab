// Stand-in for TextMeshPro's TMPro.TMPro_EventManager and FastAction: the text-changed event, raised when a text's content changes or its mesh is updated.
using System;
using System.Collections.Generic;

namespace TMPro
{
    public static partial class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }

    public partial class FastAction<A>
    {
        readonly List<Action<A>> _listeners = new List<Action<A>>();

        public void Add(Action<A> rhs)
        {
            if (!_listeners.Contains(rhs))
                _listeners.Add(rhs);
        }

        public void Remove(Action<A> rhs) => _listeners.Remove(rhs);

        internal void Call(A a)
        {
            foreach (var listener in _listeners.ToArray())
                listener(a);
        }
    }
}
