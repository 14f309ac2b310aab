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

        public int Capacity => 62 / sizeof(T);

        public int Length
        {
            get => length;
            set
            {
                if (value < 0 || value > Capacity)
                    throw new IndexOutOfRangeException($"Length {value} is out of range of a FixedList64 of capacity {Capacity}.");
                length = (ushort)value;
            }
        }

        public bool IsEmpty => length == 0;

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
                fixed (byte* p = buffer)
                    ((T*)p)[index] = value;
            }
        }

        public void Add(T item)
        {
            if (length >= Capacity)
                throw new IndexOutOfRangeException($"A FixedList64 of capacity {Capacity} is full.");
            length++;
            this[length - 1] = item;
        }

        public void Add(ref T item) => Add(item);

        public void Clear() => length = 0;

        public int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < length; i++)
                if (comparer.Equals(this[i], item))
                    return i;
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < length - 1; i++)
                this[i] = this[i + 1];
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
    }

    [Serializable]
    public unsafe struct FixedList128<T> where T : unmanaged
    {
        ushort length;
        fixed byte buffer[126];

        public int Capacity => 126 / sizeof(T);

        public int Length
        {
            get => length;
            set
            {
                if (value < 0 || value > Capacity)
                    throw new IndexOutOfRangeException($"Length {value} is out of range of a FixedList128 of capacity {Capacity}.");
                length = (ushort)value;
            }
        }

        public bool IsEmpty => length == 0;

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
                fixed (byte* p = buffer)
                    ((T*)p)[index] = value;
            }
        }

        public void Add(T item)
        {
            if (length >= Capacity)
                throw new IndexOutOfRangeException($"A FixedList128 of capacity {Capacity} is full.");
            length++;
            this[length - 1] = item;
        }

        public void Add(ref T item) => Add(item);

        public void Clear() => length = 0;

        public int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < length; i++)
                if (comparer.Equals(this[i], item))
                    return i;
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < length - 1; i++)
                this[i] = this[i + 1];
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
    }

    [Serializable]
    public unsafe struct FixedList512<T> where T : unmanaged
    {
        ushort length;
        fixed byte buffer[510];

        public int Capacity => 510 / sizeof(T);

        public int Length
        {
            get => length;
            set
            {
                if (value < 0 || value > Capacity)
                    throw new IndexOutOfRangeException($"Length {value} is out of range of a FixedList512 of capacity {Capacity}.");
                length = (ushort)value;
            }
        }

        public bool IsEmpty => length == 0;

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
                fixed (byte* p = buffer)
                    ((T*)p)[index] = value;
            }
        }

        public void Add(T item)
        {
            if (length >= Capacity)
                throw new IndexOutOfRangeException($"A FixedList512 of capacity {Capacity} is full.");
            length++;
            this[length - 1] = item;
        }

        public void Add(ref T item) => Add(item);

        public void Clear() => length = 0;

        public int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < length; i++)
                if (comparer.Equals(this[i], item))
                    return i;
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < length - 1; i++)
                this[i] = this[i + 1];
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
    }
}
