// Stand-in for Unity.Collections' NativeHashMap, NativeMultiHashMap and NativeKeyValueArrays: managed dictionaries shared by their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Jobs;

namespace Unity.Collections
{
    public struct KeyValue<TKey, TValue>
    {
        internal TKey _key;
        internal TValue _value;

        public TKey Key => _key;
        public TValue Value => _value;
    }

    public struct NativeKeyValueArrays<TKey, TValue> : IDisposable where TKey : struct where TValue : struct
    {
        public NativeArray<TKey> Keys;
        public NativeArray<TValue> Values;

        public NativeKeyValueArrays(int length, Allocator allocator, NativeArrayOptions options)
        {
            Keys = new NativeArray<TKey>(length, allocator, options);
            Values = new NativeArray<TValue>(length, allocator, options);
        }

        public int Length => Keys.Length;

        /// <summary>
        /// Empty in this stub, whereas Unity's NativeKeyValueArrays.Dispose disposes both Keys and
        /// Values.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public struct NativeHashMap<TKey, TValue> : IDisposable, IEnumerable<KeyValue<TKey, TValue>>
        where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        internal Dictionary<TKey, TValue> _map;

        public NativeHashMap(int capacity, Allocator allocator) => _map = new Dictionary<TKey, TValue>(capacity);

        Dictionary<TKey, TValue> Map => _map ?? throw new ObjectDisposedException("The NativeHashMap has not been allocated.");

        public bool IsCreated => _map != null;
        public bool IsEmpty => _map == null || _map.Count == 0;
        public int Count() => Map.Count;

        public TValue this[TKey key]
        {
            get => Map.TryGetValue(key, out var value) ? value : throw new ArgumentException($"Key: {key} is not present in the NativeHashMap.");
            set => Map[key] = value;
        }

        public bool TryAdd(TKey key, TValue value) => Map.TryAdd(key, value);

        public void Add(TKey key, TValue value)
        {
            if (!Map.TryAdd(key, value))
                throw new ArgumentException($"An item with the same key has already been added: {key}");
        }

        public bool Remove(TKey key) => Map.Remove(key);
        public bool TryGetValue(TKey key, out TValue value) => Map.TryGetValue(key, out value);
        public bool ContainsKey(TKey key) => Map.ContainsKey(key);
        public void Clear() => Map.Clear();

        public NativeArray<TKey> GetKeyArray(Allocator allocator) => new NativeArray<TKey>(Map.Keys.ToArray(), allocator);
        public NativeArray<TValue> GetValueArray(Allocator allocator) => new NativeArray<TValue>(Map.Values.ToArray(), allocator);

        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator) => new NativeKeyValueArrays<TKey, TValue>
        {
            Keys = GetKeyArray(allocator),
            Values = GetValueArray(allocator)
        };

        /// <summary>
        /// Does nothing here, so IsCreated stays true and the entries remain; Unity's Dispose frees
        /// the map's memory and IsCreated turns false.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Returns inputDeps untouched without scheduling anything, unlike Unity, which schedules a
        /// disposal job and returns its handle.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps) => inputDeps;

        public IEnumerator<KeyValue<TKey, TValue>> GetEnumerator() =>
            Map.ToList().Select(p => new KeyValue<TKey, TValue> { _key = p.Key, _value = p.Value }).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct NativeMultiHashMapIterator<TKey> where TKey : struct
    {
        internal TKey _key;
        internal int _next;
        internal object _values;

        public TKey GetKey() => _key;
    }

    public struct NativeMultiHashMap<TKey, TValue> : IDisposable, IEnumerable<KeyValue<TKey, TValue>>
        where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        internal Dictionary<TKey, List<TValue>> _map;

        public NativeMultiHashMap(int capacity, Allocator allocator) => _map = new Dictionary<TKey, List<TValue>>(capacity);

        Dictionary<TKey, List<TValue>> Map => _map ?? throw new ObjectDisposedException("The NativeMultiHashMap has not been allocated.");

        public bool IsCreated => _map != null;
        public bool IsEmpty => _map == null || _map.Count == 0;
        public int Count() => Map.Values.Sum(v => v.Count);

        public void Add(TKey key, TValue value)
        {
            if (!Map.TryGetValue(key, out var values))
                Map[key] = values = new List<TValue>();
            values.Add(value);
        }

        public int Remove(TKey key)
        {
            if (!Map.TryGetValue(key, out var values))
                return 0;
            Map.Remove(key);
            return values.Count;
        }

        // Removes the value that the iterator last returned; the iteration goes on over the values it started with.
        public void Remove(NativeMultiHashMapIterator<TKey> it)
        {
            if (it._values is TValue[] seen && it._next > 0 && Map.TryGetValue(it._key, out var values))
            {
                var index = values.IndexOf(seen[it._next - 1]);
                if (index >= 0)
                    values.RemoveAt(index);
                if (values.Count == 0)
                    Map.Remove(it._key);
            }
        }

        // Removes every pairing of the key with the value.
        public void Remove(TKey key, TValue value)
        {
            if (!Map.TryGetValue(key, out var values))
                return;
            values.RemoveAll(v => EqualityComparer<TValue>.Default.Equals(v, value));
            if (values.Count == 0)
                Map.Remove(key);
        }

        public bool ContainsKey(TKey key) => Map.ContainsKey(key);
        public void Clear() => Map.Clear();

        public bool TryGetFirstValue(TKey key, out TValue item, out NativeMultiHashMapIterator<TKey> it)
        {
            it = new NativeMultiHashMapIterator<TKey> { _key = key, _next = 0, _values = Map.TryGetValue(key, out var values) ? values.ToArray() : new TValue[0] };
            return TryGetNextValue(out item, ref it);
        }

        public bool TryGetNextValue(out TValue item, ref NativeMultiHashMapIterator<TKey> it)
        {
            if (it._values is TValue[] values && it._next < values.Length)
            {
                item = values[it._next++];
                return true;
            }
            item = default;
            return false;
        }

        public Enumerator GetValuesForKey(TKey key) =>
            new Enumerator(Map.TryGetValue(key, out var values) ? values.ToArray() : new TValue[0]);

        public NativeArray<TKey> GetKeyArray(Allocator allocator) =>
            new NativeArray<TKey>(Map.SelectMany(p => p.Value.Select(v => p.Key)).ToArray(), allocator);

        public NativeArray<TValue> GetValueArray(Allocator allocator) =>
            new NativeArray<TValue>(Map.SelectMany(p => p.Value).ToArray(), allocator);

        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator) => new NativeKeyValueArrays<TKey, TValue>
        {
            Keys = GetKeyArray(allocator),
            Values = GetValueArray(allocator)
        };

        /// <summary>
        /// Empty in this stub: the map keeps its contents and IsCreated stays true, whereas Unity
        /// frees the memory on Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Gives back inputDeps as it is and schedules no disposal job, unlike Unity.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps) => inputDeps;

        IEnumerator<KeyValue<TKey, TValue>> IEnumerable<KeyValue<TKey, TValue>>.GetEnumerator() =>
            Map.SelectMany(p => p.Value.Select(v => new KeyValue<TKey, TValue> { _key = p.Key, _value = v })).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<KeyValue<TKey, TValue>>)this).GetEnumerator();

        public struct Enumerator : IEnumerator<TValue>
        {
            readonly TValue[] _values;
            int _index;

            internal Enumerator(TValue[] values)
            {
                _values = values;
                _index = -1;
            }

            public TValue Current => _values[_index];
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++_index < _values.Length;
            public void Reset() => _index = -1;
            public Enumerator GetEnumerator() => this;

            public void Dispose()
            {
            }
        }
    }
}
