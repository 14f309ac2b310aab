// Stand-in for the Input System's UnityEngine.InputSystem.Utilities.ReadOnlyArray: a read-only view of the actions, maps or bindings.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public readonly partial struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] _array;

        public ReadOnlyArray(TValue[] array) => _array = array;

        public int Count => _array?.Length ?? 0;
        /// <summary>
        /// A bad index throws IndexOutOfRange here; the Input System throws ArgumentOutOfRange.
        /// </summary>
        public TValue this[int index] => _array[index];

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
