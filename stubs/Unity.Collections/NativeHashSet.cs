// Stand-in for Unity.Collections' NativeHashSet and NativeSlice: managed collections shared by their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Jobs;

namespace Unity.Collections
{
    public struct NativeHashSet<T> : IDisposable, IEnumerable<T> where T : struct, IEquatable<T>
    {
        internal HashSet<T> _set;

        public NativeHashSet(int capacity, Allocator allocator) => _set = new HashSet<T>(capacity);

        HashSet<T> Set => _set ?? throw new ObjectDisposedException("The NativeHashSet has not been allocated.");

        public bool IsCreated => _set != null;
        public bool IsEmpty => _set == null || _set.Count == 0;
        public int Count() => Set.Count;
        public bool Add(T item) => Set.Add(item);
        public bool Remove(T item) => Set.Remove(item);
        public bool Contains(T item) => Set.Contains(item);
        public void Clear() => Set.Clear();
        public void ExceptWith(NativeHashSet<T> other) => Set.ExceptWith(other.Set);

        public NativeArray<T> ToNativeArray(Allocator allocator) => new NativeArray<T>(Set.ToArray(), allocator);

        /// <summary>
        /// Does nothing here, so the set and IsCreated survive Dispose; Unity frees the set's
        /// memory.
        /// </summary>
        public void Dispose()
        {
        }

        public JobHandle Dispose(JobHandle inputDeps) => inputDeps;

        public IEnumerator<T> GetEnumerator() => Set.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct NativeSlice<T> : IEnumerable<T> where T : struct
    {
        readonly Slots<T> _slots;

        public NativeSlice(NativeArray<T> array, int start) : this(array, start, array.Length - start)
        {
        }

        public NativeSlice(NativeArray<T> array, int start, int length) => _slots = new SliceSlots<T>(array._slots, start, length);

        public int Length => _slots?.Length ?? 0;

        public T this[int index]
        {
            get => _slots.At(index);
            set => _slots.At(index) = value;
        }

        public NativeArray<T>.Enumerator GetEnumerator() => new NativeArray<T>.Enumerator(new NativeArray<T>(_slots));

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
