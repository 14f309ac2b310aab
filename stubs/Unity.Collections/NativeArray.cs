// Stand-in for Unity.Collections' NativeArray: a fixed-length view onto managed elements; writes land in the viewed storage.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Jobs;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal Slots<T> _slots;

        internal NativeArray(Slots<T> slots) => _slots = slots;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            var list = new GrowList<T>(length);
            list.Resize(length);
            _slots = list;
        }

        public NativeArray(T[] array, Allocator allocator) => _slots = new GrowList<T>(array);

        public NativeArray(NativeArray<T> array, Allocator allocator) => _slots = new GrowList<T>(array._slots.ToArray());

        public int Length => _slots?.Length ?? 0;
        public bool IsCreated => _slots != null;

        public T this[int index]
        {
            get => Slots.At(index);
            set => Slots.At(index) = value;
        }

        Slots<T> Slots => _slots ?? throw new ObjectDisposedException("The NativeArray has not been allocated.");

        /// <summary>
        /// Does nothing in this stub, so IsCreated stays true and the elements stay readable
        /// afterwards; Unity's Dispose frees the memory and leaves IsCreated false.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Hands back inputDeps unchanged and frees nothing, while Unity schedules a job that
        /// disposes the array and returns that job's handle.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps) => inputDeps;

        public T[] ToArray() => _slots == null ? new T[0] : _slots.ToArray();

        public void CopyFrom(T[] array)
        {
            if (array.Length != Length)
                throw new ArgumentException($"Source length {array.Length} differs from the NativeArray's length {Length}.");
            for (int i = 0; i < array.Length; i++)
                Slots.At(i) = array[i];
        }

        public void CopyFrom(NativeArray<T> array) => CopyFrom(array.ToArray());

        public Enumerator GetEnumerator() => new Enumerator(this);

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(_slots, other._slots);
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => _slots == null ? 0 : _slots.GetHashCode();
        public static bool operator ==(NativeArray<T> a, NativeArray<T> b) => a.Equals(b);
        public static bool operator !=(NativeArray<T> a, NativeArray<T> b) => !a.Equals(b);

        public struct Enumerator : IEnumerator<T>
        {
            readonly NativeArray<T> _array;
            int _index;

            public Enumerator(NativeArray<T> array)
            {
                _array = array;
                _index = -1;
            }

            public T Current => _array[_index];
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++_index < _array.Length;
            public void Reset() => _index = -1;

            public void Dispose()
            {
            }
        }
    }

    public static class NativeArrayExtensions
    {
        public static bool Contains<T, U>(this NativeArray<T> array, U value) where T : struct, IEquatable<U> => IndexOf(array, value) >= 0;

        public static int IndexOf<T, U>(this NativeArray<T> array, U value) where T : struct, IEquatable<U>
        {
            for (int i = 0; i < array.Length; i++)
                if (array[i].Equals(value))
                    return i;
            return -1;
        }

        public static bool Contains<T, U>(this NativeList<T> list, U value) where T : struct, IEquatable<U> => IndexOf(list, value) >= 0;

        public static int IndexOf<T, U>(this NativeList<T> list, U value) where T : struct, IEquatable<U>
        {
            for (int i = 0; i < list.Length; i++)
                if (list[i].Equals(value))
                    return i;
            return -1;
        }
    }

    public static class NativeSortExtension
    {
        internal static void SortSlots<T>(Slots<T> slots, IComparer<T> comparer)
        {
            if (slots == null)
                return;
            var values = slots.ToArray();
            // A stable sort, so that equal elements keep their order.
            var sorted = new List<T>(values);
            var order = new List<int>();
            for (int i = 0; i < values.Length; i++)
                order.Add(i);
            // Ties are broken by original position, so equal elements keep their order; Unity's
            // sort of a NativeArray or NativeList gives no such guarantee.
            order.Sort((a, b) =>
            {
                int c = comparer.Compare(values[a], values[b]);
                return c != 0 ? c : a.CompareTo(b);
            });
            for (int i = 0; i < values.Length; i++)
                slots.At(i) = values[order[i]];
        }

        public static void Sort<T>(this NativeArray<T> array) where T : struct, IComparable<T> =>
            SortSlots(array._slots, Comparer<T>.Default);

        public static void Sort<T, U>(this NativeArray<T> array, U comparer) where T : struct where U : IComparer<T> =>
            SortSlots(array._slots, comparer);

        public static void Sort<T>(this NativeList<T> list) where T : struct, IComparable<T> =>
            SortSlots(list._list, Comparer<T>.Default);

        public static void Sort<T, U>(this NativeList<T> list, U comparer) where T : struct where U : IComparer<T> =>
            SortSlots(list._list, comparer);
    }
}
