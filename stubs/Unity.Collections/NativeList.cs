// Stand-in for Unity.Collections' NativeList: a growable list of managed elements shared by its copies.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Jobs;

namespace Unity.Collections
{
    public struct NativeList<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal GrowList<T> _list;

        public NativeList(Allocator allocator) : this(1, allocator)
        {
        }

        public NativeList(int initialCapacity, Allocator allocator) => _list = new GrowList<T>(initialCapacity);

        GrowList<T> List => _list ?? throw new ObjectDisposedException("The NativeList has not been allocated.");

        public bool IsCreated => _list != null;
        public int Length
        {
            get => _list?.Count ?? 0;
            set => List.Resize(value);
        }
        public bool IsEmpty => Length == 0;

        public int Capacity
        {
            get => _list?.Capacity ?? 0;
            set => List.Capacity = value;
        }

        public T this[int index]
        {
            get => List.At(index);
            set => List.At(index) = value;
        }

        public void Add(T value) => List.Add(value);

        public void AddRange(NativeArray<T> array)
        {
            foreach (var value in array.ToArray())
                List.Add(value);
        }

        public void Insert(int index, T value) => List.Insert(index, value);

        public void RemoveAt(int index) => List.RemoveRange(index, 1);

        public void RemoveRange(int index, int count) => List.RemoveRange(index, count);

        public void Clear() => List.Resize(0);

        public NativeArray<T> AsArray() => new NativeArray<T>(new SliceSlots<T>(List, 0, List.Count));

        public NativeArray<T> ToArray(Allocator allocator) => new NativeArray<T>(List.ToArray(), allocator);

        public T[] ToArray() => List.ToArray();

        public void CopyFrom(NativeArray<T> array)
        {
            List.Resize(0);
            AddRange(array);
        }

        /// <summary>
        /// Empty in this stub, so the list keeps its elements and IsCreated stays true; Unity's
        /// Dispose frees the list's memory.
        /// </summary>
        public void Dispose()
        {
        }

        public JobHandle Dispose(JobHandle inputDeps) => inputDeps;

        public static implicit operator NativeArray<T>(NativeList<T> list) => list.AsArray();

        public NativeArray<T>.Enumerator GetEnumerator() => new NativeArray<T>.Enumerator(AsArray());

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
