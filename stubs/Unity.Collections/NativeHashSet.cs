// Stand-in for Unity.Collections' NativeHashSet, NativeQueue and NativeSlice: managed collections shared by their copies.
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
        public int Capacity
        {
            get => Math.Max(Set.EnsureCapacity(0), Set.Count);
            set => Set.EnsureCapacity(value);
        }

        public int Count() => Set.Count;
        public bool Add(T item) => Set.Add(item);
        public bool Remove(T item) => Set.Remove(item);
        public bool Contains(T item) => Set.Contains(item);
        public void Clear() => Set.Clear();

        public NativeArray<T> ToNativeArray(Allocator allocator) => new NativeArray<T>(Set.ToArray(), allocator);

        public ParallelWriter AsParallelWriter() => new ParallelWriter(this);

        public void Dispose()
        {
        }

        public JobHandle Dispose(JobHandle inputDeps) => inputDeps;

        public IEnumerator<T> GetEnumerator() => Set.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public struct ParallelWriter
        {
            readonly NativeHashSet<T> _set;

            internal ParallelWriter(NativeHashSet<T> set) => _set = set;

            public bool Add(T item)
            {
                lock (_set._set)
                    return _set.Add(item);
            }
        }
    }

    public struct NativeQueue<T> : IDisposable where T : struct
    {
        internal Queue<T> _queue;

        public NativeQueue(Allocator allocator) => _queue = new Queue<T>();

        Queue<T> Queue => _queue ?? throw new ObjectDisposedException("The NativeQueue has not been allocated.");

        public bool IsCreated => _queue != null;
        public int Count => Queue.Count;
        public bool IsEmpty() => _queue == null || _queue.Count == 0;

        public void Enqueue(T value) => Queue.Enqueue(value);
        public T Dequeue() => Queue.Dequeue();
        public bool TryDequeue(out T item) => Queue.TryDequeue(out item);
        public T Peek() => Queue.Peek();
        public void Clear() => Queue.Clear();
        public NativeArray<T> ToArray(Allocator allocator) => new NativeArray<T>(Queue.ToArray(), allocator);

        public ParallelWriter AsParallelWriter() => new ParallelWriter(this);

        public void Dispose()
        {
        }

        public JobHandle Dispose(JobHandle inputDeps) => inputDeps;

        public struct ParallelWriter
        {
            readonly NativeQueue<T> _queue;

            internal ParallelWriter(NativeQueue<T> queue) => _queue = queue;

            public void Enqueue(T value)
            {
                lock (_queue._queue)
                    _queue.Enqueue(value);
            }
        }
    }

    public struct NativeSlice<T> : IEnumerable<T> where T : struct
    {
        internal Slots<T> _slots;

        public NativeSlice(NativeArray<T> array) : this(array, 0, array.Length)
        {
        }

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

        public T[] ToArray() => _slots == null ? new T[0] : _slots.ToArray();

        public void CopyFrom(NativeSlice<T> slice) => CopyFrom(slice.ToArray());

        public void CopyFrom(T[] array)
        {
            for (int i = 0; i < array.Length; i++)
                this[i] = array[i];
        }

        public void CopyTo(NativeArray<T> array) => array.CopyFrom(ToArray());

        public static implicit operator NativeSlice<T>(NativeArray<T> array) => new NativeSlice<T>(array);

        public NativeArray<T>.Enumerator GetEnumerator() => new NativeArray<T>.Enumerator(new NativeArray<T>(_slots));

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
