// Stand-in for Unity.Collections' FixedList64/128/512<T>: a list of unmanaged values kept inline in a fixed-size struct.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    // The list work shared by the sizes: the values lie in the struct's fixed buffer, the length beside it.
    static unsafe class FixedListData
    {
        public static int Capacity<T>(int bufferBytes) where T : unmanaged => bufferBytes / sizeof(T);

        public static void CheckIndex(string name, int index, int length)
        {
            if ((uint)index >= length)
                throw new IndexOutOfRangeException($"Index {index} is out of range of a {name} of length {length}.");
        }

        public static void SetLength<T>(string name, byte* buffer, int bufferBytes, ref ushort length, int value) where T : unmanaged
        {
            if (value < 0 || value > Capacity<T>(bufferBytes))
                throw new IndexOutOfRangeException($"Length {value} is out of range of a {name} of capacity {Capacity<T>(bufferBytes)}.");
            for (int i = length; i < value; i++)
                ((T*)buffer)[i] = default;
            length = (ushort)value;
        }

        public static void Add<T>(string name, byte* buffer, int bufferBytes, ref ushort length, T item) where T : unmanaged
        {
            if (length >= Capacity<T>(bufferBytes))
                throw new IndexOutOfRangeException($"A {name} of capacity {Capacity<T>(bufferBytes)} is full.");
            ((T*)buffer)[length++] = item;
        }

        public static int IndexOf<T>(byte* buffer, int length, T item) where T : unmanaged
        {
            // Any unmanaged T is compared here through EqualityComparer<T>.Default, whereas
            // Unity's Contains, IndexOf and Remove accept only element types that implement
            // IEquatable<T>.
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < length; i++)
                if (comparer.Equals(((T*)buffer)[i], item))
                    return i;
            return -1;
        }

        public static bool Remove<T>(byte* buffer, ref ushort length, T item) where T : unmanaged
        {
            int index = IndexOf(buffer, length, item);
            if (index < 0)
                return false;
            for (int i = index; i < length - 1; i++)
                ((T*)buffer)[i] = ((T*)buffer)[i + 1];
            length--;
            return true;
        }
    }

    [Serializable]
    public unsafe struct FixedList64<T> where T : unmanaged
    {
        const int BufferBytes = 62;
        const string Name = "FixedList64";
        ushort length;
        fixed byte buffer[BufferBytes];

        public int Length
        {
            get => length;
            set
            {
                fixed (byte* p = buffer)
                    FixedListData.SetLength<T>(Name, p, BufferBytes, ref length, value);
            }
        }

        public T this[int index]
        {
            get
            {
                FixedListData.CheckIndex(Name, index, length);
                fixed (byte* p = buffer)
                    return ((T*)p)[index];
            }
            set
            {
                FixedListData.CheckIndex(Name, index, length);
                fixed (byte* p = buffer)
                    ((T*)p)[index] = value;
            }
        }

        public void Add(T item)
        {
            fixed (byte* p = buffer)
                FixedListData.Add(Name, p, BufferBytes, ref length, item);
        }

        public void Add(ref T item) => Add(item);

        public void Clear() => length = 0;

        public bool Contains(T item)
        {
            fixed (byte* p = buffer)
                return FixedListData.IndexOf(p, length, item) >= 0;
        }

        public bool Remove(T item)
        {
            fixed (byte* p = buffer)
                return FixedListData.Remove(p, ref length, item);
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        public struct Enumerator
        {
            readonly FixedList64<T> list;
            int index;

            public Enumerator(FixedList64<T> list)
            {
                this.list = list;
                index = -1;
            }

            public T Current => list[index];

            public bool MoveNext() => ++index < list.Length;
        }
    }

    [Serializable]
    public unsafe struct FixedList128<T> where T : unmanaged
    {
        const int BufferBytes = 126;
        const string Name = "FixedList128";
        ushort length;
        fixed byte buffer[BufferBytes];

        public int Length
        {
            get => length;
            set
            {
                fixed (byte* p = buffer)
                    FixedListData.SetLength<T>(Name, p, BufferBytes, ref length, value);
            }
        }

        public T this[int index]
        {
            get
            {
                FixedListData.CheckIndex(Name, index, length);
                fixed (byte* p = buffer)
                    return ((T*)p)[index];
            }
            set
            {
                FixedListData.CheckIndex(Name, index, length);
                fixed (byte* p = buffer)
                    ((T*)p)[index] = value;
            }
        }

        public void Add(T item)
        {
            fixed (byte* p = buffer)
                FixedListData.Add(Name, p, BufferBytes, ref length, item);
        }

        public void Add(ref T item) => Add(item);

        public void Clear() => length = 0;

        public bool Contains(T item)
        {
            fixed (byte* p = buffer)
                return FixedListData.IndexOf(p, length, item) >= 0;
        }

        public bool Remove(T item)
        {
            fixed (byte* p = buffer)
                return FixedListData.Remove(p, ref length, item);
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        public struct Enumerator
        {
            readonly FixedList128<T> list;
            int index;

            public Enumerator(FixedList128<T> list)
            {
                this.list = list;
                index = -1;
            }

            public T Current => list[index];

            public bool MoveNext() => ++index < list.Length;
        }
    }

    [Serializable]
    public unsafe struct FixedList512<T> where T : unmanaged
    {
        const int BufferBytes = 510;
        const string Name = "FixedList512";
        ushort length;
        fixed byte buffer[BufferBytes];

        public int Length
        {
            get => length;
            set
            {
                fixed (byte* p = buffer)
                    FixedListData.SetLength<T>(Name, p, BufferBytes, ref length, value);
            }
        }

        public T this[int index]
        {
            get
            {
                FixedListData.CheckIndex(Name, index, length);
                fixed (byte* p = buffer)
                    return ((T*)p)[index];
            }
            set
            {
                FixedListData.CheckIndex(Name, index, length);
                fixed (byte* p = buffer)
                    ((T*)p)[index] = value;
            }
        }

        public void Add(T item)
        {
            fixed (byte* p = buffer)
                FixedListData.Add(Name, p, BufferBytes, ref length, item);
        }

        public void Add(ref T item) => Add(item);

        public void Clear() => length = 0;

        public bool Contains(T item)
        {
            fixed (byte* p = buffer)
                return FixedListData.IndexOf(p, length, item) >= 0;
        }

        public bool Remove(T item)
        {
            fixed (byte* p = buffer)
                return FixedListData.Remove(p, ref length, item);
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        public struct Enumerator
        {
            readonly FixedList512<T> list;
            int index;

            public Enumerator(FixedList512<T> list)
            {
                this.list = list;
                index = -1;
            }

            public T Current => list[index];

            public bool MoveNext() => ++index < list.Length;
        }
    }
}
