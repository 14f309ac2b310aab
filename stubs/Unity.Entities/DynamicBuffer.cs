// Stand-in for Unity.Entities' DynamicBuffer: a view onto an entity's buffer elements; changes land in the entity's storage.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    public struct DynamicBuffer<T> : IEnumerable<T> where T : struct
    {
        internal readonly Slots<T> _slots;

        internal DynamicBuffer(Slots<T> slots) => _slots = slots;

        Slots<T> Slots => _slots ?? throw new InvalidOperationException("The DynamicBuffer has not been assigned.");

        ResizableSlots<T> List => Slots as ResizableSlots<T> ??
                            throw new InvalidOperationException("A reinterpreted DynamicBuffer of a different element size can't be resized.");

        public bool IsCreated => _slots != null;
        public int Length
        {
            get => Slots.Length;
            set => List.Resize(value);
        }
        public bool IsEmpty => Length == 0;
        public int Capacity
        {
            get => List.Capacity;
            set => List.Capacity = value;
        }

        public T this[int index]
        {
            get => Slots.At(index);
            set => Slots.At(index) = value;
        }

        public ref T ElementAt(int index) => ref Slots.At(index);

        public int Add(T element)
        {
            List.Add(element);
            return List.Length - 1;
        }

        public void AddRange(NativeArray<T> newElems)
        {
            foreach (var element in newElems.ToArray())
                List.Add(element);
        }

        public void Insert(int index, T element) => List.Insert(index, element);

        public void RemoveAt(int index) => List.RemoveRange(index, 1);

        public void RemoveRange(int index, int count) => List.RemoveRange(index, count);

        public void RemoveAtSwapBack(int index) => List.RemoveAtSwapBack(index);

        public void Clear() => List.Resize(0);

        /// <summary>
        /// New elements start at their default value here, while Unity leaves them uninitialized.
        /// </summary>
        public void ResizeUninitialized(int length) => List.Resize(length);

        public void EnsureCapacity(int length) => List.Capacity = length;

        public void CopyFrom(NativeArray<T> v)
        {
            List.Resize(0);
            AddRange(v);
        }

        public void CopyFrom(DynamicBuffer<T> v) => CopyFrom(new NativeArray<T>(v.ToArray(), Allocator.Temp));

        public void CopyFrom(T[] v) => CopyFrom(new NativeArray<T>(v, Allocator.Temp));

        public NativeArray<T> AsNativeArray() => new NativeArray<T>(Slots);

        public NativeArray<T> ToNativeArray(Allocator allocator) => new NativeArray<T>(Slots.ToArray(), allocator);

        public T[] ToArray() => Slots.ToArray();

        public DynamicBuffer<U> Reinterpret<U>() where U : struct =>
            typeof(U) == typeof(T) ? new DynamicBuffer<U>((Slots<U>)(object)Slots) : new DynamicBuffer<U>(new ReinterpretedSlots<T, U>(List));

        public Enumerator GetEnumerator() => new Enumerator(AsNativeArray());

        public struct Enumerator : IEnumerator<T>
        {
            NativeArray<T>.Enumerator _inner;

            public Enumerator(NativeArray<T> array) => _inner = new NativeArray<T>.Enumerator(array);

            public T Current => _inner.Current;
            object IEnumerator.Current => Current;
            public bool MoveNext() => _inner.MoveNext();
            public void Reset() => _inner.Reset();
            public void Dispose() => _inner.Dispose();
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
