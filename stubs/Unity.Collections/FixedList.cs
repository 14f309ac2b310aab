// Stand-in for Unity.Collections' FixedList64/128/512<T>: a list of unmanaged values kept inline in a fixed-size struct.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    [Serializable]
    public unsafe struct FixedList64<T> where T : unmanaged
    {
        ushort length;
        fixed byte buffer[62];

        int Capacity => 62 / sizeof(T);

        public int Length
        {
            get => length;
            set
            {
                if (value < 0 || value > Capacity)
                    throw new IndexOutOfRangeException($"Length {value} is out of range of a FixedList64 of capacity {Capacity}.");
                for (int i = length; i < value; i++)
                    Set(i, default);
                length = (ushort)value;
            }
        }

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                fixed (byte* p = buffer)
                    return ((T*)p)[index];
            }
            set
            {
                CheckIndex(index);
                Set(index, value);
            }
        }

        void Set(int index, T value)
        {
            fixed (byte* p = buffer)
                ((T*)p)[index] = value;
        }

        public void Add(T item)
        {
            if (length >= Capacity)
                throw new IndexOutOfRangeException($"A FixedList64 of capacity {Capacity} is full.");
            Set(length, item);
            length++;
        }

        public void Add(ref T item) => Add(item);

        public void Clear() => length = 0;

        int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < length; i++)
                if (comparer.Equals(this[i], item))
                    return i;
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < length - 1; i++)
                Set(i, this[i + 1]);
            length--;
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        void CheckIndex(int index)
        {
            if ((uint)index >= length)
                throw new IndexOutOfRangeException($"Index {index} is out of range of a FixedList64 of length {length}.");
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
        ushort length;
        fixed byte buffer[126];

        int Capacity => 126 / sizeof(T);

        public int Length
        {
            get => length;
            set
            {
                if (value < 0 || value > Capacity)
                    throw new IndexOutOfRangeException($"Length {value} is out of range of a FixedList128 of capacity {Capacity}.");
                for (int i = length; i < value; i++)
                    Set(i, default);
                length = (ushort)value;
            }
        }

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                fixed (byte* p = buffer)
                    return ((T*)p)[index];
            }
            set
            {
                CheckIndex(index);
                Set(index, value);
            }
        }

        void Set(int index, T value)
        {
            fixed (byte* p = buffer)
                ((T*)p)[index] = value;
        }

        public void Add(T item)
        {
            if (length >= Capacity)
                throw new IndexOutOfRangeException($"A FixedList128 of capacity {Capacity} is full.");
            Set(length, item);
            length++;
        }

        public void Add(ref T item) => Add(item);

        public void Clear() => length = 0;

        int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < length; i++)
                if (comparer.Equals(this[i], item))
                    return i;
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < length - 1; i++)
                Set(i, this[i + 1]);
            length--;
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        void CheckIndex(int index)
        {
            if ((uint)index >= length)
                throw new IndexOutOfRangeException($"Index {index} is out of range of a FixedList128 of length {length}.");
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
        ushort length;
        fixed byte buffer[510];

        int Capacity => 510 / sizeof(T);

        public int Length
        {
            get => length;
            set
            {
                if (value < 0 || value > Capacity)
                    throw new IndexOutOfRangeException($"Length {value} is out of range of a FixedList512 of capacity {Capacity}.");
                for (int i = length; i < value; i++)
                    Set(i, default);
                length = (ushort)value;
            }
        }

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                fixed (byte* p = buffer)
                    return ((T*)p)[index];
            }
            set
            {
                CheckIndex(index);
                Set(index, value);
            }
        }

        void Set(int index, T value)
        {
            fixed (byte* p = buffer)
                ((T*)p)[index] = value;
        }

        public void Add(T item)
        {
            if (length >= Capacity)
                throw new IndexOutOfRangeException($"A FixedList512 of capacity {Capacity} is full.");
            Set(length, item);
            length++;
        }

        public void Add(ref T item) => Add(item);

        public void Clear() => length = 0;

        int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < length; i++)
                if (comparer.Equals(this[i], item))
                    return i;
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < length - 1; i++)
                Set(i, this[i + 1]);
            length--;
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        void CheckIndex(int index)
        {
            if ((uint)index >= length)
                throw new IndexOutOfRangeException($"Index {index} is out of range of a FixedList512 of length {length}.");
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
