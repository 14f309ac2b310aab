// Stand-in for Unity.Entities' ComponentDataFromEntity and BufferFromEntity: lookups by entity into the world's storage; a write through the indexer lands there.
using System;

namespace Unity.Entities
{
    public struct ComponentDataFromEntity<T> where T : struct, IComponentData
    {
        readonly EntityManager _manager;
        readonly bool _isReadOnly;

        internal ComponentDataFromEntity(EntityManager manager, bool isReadOnly)
        {
            _manager = manager;
            _isReadOnly = isReadOnly;
        }

        public bool HasComponent(Entity entity) => _manager.HasComponent<T>(entity);

        public bool Exists(Entity entity) => HasComponent(entity);

        public T this[Entity entity]
        {
            get => _manager.GetComponentData<T>(entity);
            set
            {
                // Every write is checked here, while Entities checks writes to a read-only lookup
                // only when collection safety checks are on.
                if (_isReadOnly)
                    throw new InvalidOperationException($"The ComponentDataFromEntity<{typeof(T).Name}> is read-only.");
                _manager.SetComponentData(entity, value);
            }
        }
    }

    public struct BufferFromEntity<T> where T : struct, IBufferElementData
    {
        readonly EntityManager _manager;
        readonly bool _isReadOnly;

        internal BufferFromEntity(EntityManager manager, bool isReadOnly)
        {
            _manager = manager;
            _isReadOnly = isReadOnly;
        }

        public bool HasComponent(Entity entity) => _manager.HasComponent<T>(entity);

        public DynamicBuffer<T> this[Entity entity] => _manager.GetBuffer<T>(entity, _isReadOnly);
    }
}
