// Stand-in for Unity.Entities' chunk storage: one packed store a component type, the entities' values kept in place with their change versions.
using System;

namespace Unity.Entities
{
    internal interface IComponentStore
    {
        bool Has(int entityIndex);
        void AddDefault(int entityIndex, uint version);
        void Remove(int entityIndex);
        void CopyTo(int entityIndex, IComponentStore destination, int destinationIndex, uint version, Func<Entity, Entity> remap);
        object GetBoxed(int entityIndex);
        void SetBoxed(int entityIndex, object value, uint version);
        uint Version(int entityIndex);
    }

    internal sealed class ComponentStore<T> : IComponentStore
    {
        readonly Func<T> _make;
        readonly Func<T, T> _clone;
        int[] _slotOf = new int[64]; // entity index -> slot + 1
        T[] _values = new T[16];
        int[] _owners = new int[16];
        /// <summary>
        /// Each entity has its own version here, while Entities keeps change versions per chunk, so
        /// its change filters pass whole chunks.
        /// </summary>
        uint[] _versions = new uint[16];
        int _count;

        public ComponentStore(Func<T> make, Func<T, T> clone)
        {
            _make = make;
            _clone = clone;
        }

        public bool Has(int entityIndex) => entityIndex >= 0 && entityIndex < _slotOf.Length && _slotOf[entityIndex] != 0;

        int Slot(int entityIndex)
        {
            if (!Has(entityIndex))
                throw new ArgumentException($"The entity does not have a component of type {typeof(T).Name}.");
            return _slotOf[entityIndex] - 1;
        }

        public ref T Ref(int entityIndex) => ref _values[Slot(entityIndex)];

        public ref T Ref(int entityIndex, uint version)
        {
            int slot = Slot(entityIndex);
            _versions[slot] = version;
            return ref _values[slot];
        }

        public T Get(int entityIndex) => _values[Slot(entityIndex)];

        public void Set(int entityIndex, T value, uint version)
        {
            if (!Has(entityIndex))
                Add(entityIndex, value, version);
            int slot = Slot(entityIndex);
            _values[slot] = value;
            _versions[slot] = version;
        }

        public void Add(int entityIndex, T value, uint version)
        {
            if (Has(entityIndex))
            {
                Set(entityIndex, value, version);
                return;
            }
            if (entityIndex >= _slotOf.Length)
                Array.Resize(ref _slotOf, Math.Max(entityIndex + 1, _slotOf.Length * 2));
            if (_count == _values.Length)
            {
                Array.Resize(ref _values, _count * 2);
                Array.Resize(ref _owners, _count * 2);
                Array.Resize(ref _versions, _count * 2);
            }
            _values[_count] = value;
            _owners[_count] = entityIndex;
            _versions[_count] = version;
            _count++;
            _slotOf[entityIndex] = _count;
        }

        public void AddDefault(int entityIndex, uint version)
        {
            if (!Has(entityIndex))
                Add(entityIndex, _make(), version);
        }

        public void Remove(int entityIndex)
        {
            if (!Has(entityIndex))
                return;
            int slot = _slotOf[entityIndex] - 1;
            int last = _count - 1;
            if (slot != last)
            {
                _values[slot] = _values[last];
                _owners[slot] = _owners[last];
                _versions[slot] = _versions[last];
                _slotOf[_owners[slot]] = slot + 1;
            }
            _values[last] = default;
            _count--;
            _slotOf[entityIndex] = 0;
        }

        public void CopyTo(int entityIndex, IComponentStore destination, int destinationIndex, uint version, Func<Entity, Entity> remap)
        {
            var value = _clone(Get(entityIndex));
            if (remap != null)
                value = EntityRemapping.Remap(value, remap);
            ((ComponentStore<T>)destination).Set(destinationIndex, value, version);
        }

        public object GetBoxed(int entityIndex) => Get(entityIndex);

        public void SetBoxed(int entityIndex, object value, uint version) => Set(entityIndex, (T)value, version);

        public uint Version(int entityIndex) => Has(entityIndex) ? _versions[_slotOf[entityIndex] - 1] : 0;
    }
}
