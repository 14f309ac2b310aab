// Stand-in for Unity.Collections' memory: the managed element stores that native containers and buffers view.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Unity.Collections
{
    // A run of elements that a container reads and writes in place.
    internal abstract class Slots<T>
    {
        public abstract int Length { get; }
        public abstract ref T At(int index);

        public T[] ToArray()
        {
            var result = new T[Length];
            for (int i = 0; i < result.Length; i++)
                result[i] = At(i);
            return result;
        }
    }

    // Slots that can grow and shrink.
    internal abstract class ResizableSlots<T> : Slots<T>
    {
        public abstract int Capacity { get; set; }
        public abstract void Resize(int length);
        public abstract void Insert(int index, T value);
        public abstract void RemoveRange(int index, int count);

        public void Add(T value)
        {
            Resize(Length + 1);
            At(Length - 1) = value;
        }

        public void RemoveAtSwapBack(int index)
        {
            At(index) = At(Length - 1);
            Resize(Length - 1);
        }
    }

    // A growable array: the storage of NativeArray, NativeList and DynamicBuffer.
    internal sealed class GrowList<T> : ResizableSlots<T>
    {
        public T[] Items;
        public int Count;

        public GrowList(int capacity) => Items = new T[Math.Max(capacity, 1)];

        public GrowList(IEnumerable<T> items)
        {
            var list = new List<T>(items);
            Items = list.Count == 0 ? new T[1] : list.ToArray();
            Count = list.Count;
        }

        public override int Length => Count;

        public override ref T At(int index)
        {
            // Every access checks the index here, whereas Unity.Collections checks it only when
            // its collection safety checks are compiled in, as in the editor.
            if ((uint)index >= (uint)Count)
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{Count}' Length.");
            return ref Items[index];
        }

        public override int Capacity
        {
            get => Items.Length;
            set
            {
                if (value > Items.Length)
                    Array.Resize(ref Items, value);
            }
        }

        public override void Resize(int length)
        {
            if (length > Items.Length)
                Array.Resize(ref Items, Math.Max(length, Items.Length * 2));
            if (length < Count)
                Array.Clear(Items, length, Count - length);
            Count = length;
        }

        public override void Insert(int index, T value)
        {
            if ((uint)index > (uint)Count)
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{Count}' Length.");
            Resize(Count + 1);
            Array.Copy(Items, index, Items, index + 1, Count - 1 - index);
            Items[index] = value;
        }

        public override void RemoveRange(int index, int count)
        {
            if (index < 0 || count < 0 || index + count > Count)
                throw new IndexOutOfRangeException($"Range {index}+{count} is out of range of '{Count}' Length.");
            Array.Copy(Items, index + count, Items, index, Count - index - count);
            Resize(Count - count);
        }

        public GrowList<T> Clone()
        {
            var copy = new GrowList<T>(Items.Length);
            Array.Copy(Items, copy.Items, Count);
            copy.Count = Count;
            return copy;
        }
    }

    // A window onto part of other slots.
    internal sealed class SliceSlots<T> : Slots<T>
    {
        readonly Slots<T> _source;
        readonly int _start;
        readonly int _length;

        public SliceSlots(Slots<T> source, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > source.Length)
                throw new ArgumentOutOfRangeException(nameof(start), $"Slice {start}+{length} is out of range of '{source.Length}' Length.");
            _source = source;
            _start = start;
            _length = length;
        }

        public override int Length => _length;

        public override ref T At(int index)
        {
            if ((uint)index >= (uint)_length)
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{_length}' Length.");
            return ref _source.At(_start + index);
        }
    }

    // A growable list seen as elements of another type of the same size (DynamicBuffer.Reinterpret).
    internal sealed class ReinterpretedSlots<TFrom, TTo> : ResizableSlots<TTo>
    {
        readonly ResizableSlots<TFrom> _source;

        public ReinterpretedSlots(ResizableSlots<TFrom> source)
        {
            if (Unsafe.SizeOf<TFrom>() != Unsafe.SizeOf<TTo>())
                throw new InvalidOperationException($"{typeof(TFrom).Name} and {typeof(TTo).Name} differ in size.");
            _source = source;
        }

        public override int Length => _source.Length;
        public override ref TTo At(int index) => ref Unsafe.As<TFrom, TTo>(ref _source.At(index));

        public override int Capacity
        {
            get => _source.Capacity;
            set => _source.Capacity = value;
        }

        public override void Resize(int length) => _source.Resize(length);
        public override void Insert(int index, TTo value) => _source.Insert(index, Unsafe.As<TTo, TFrom>(ref value));
        public override void RemoveRange(int index, int count) => _source.RemoveRange(index, count);
    }
}
