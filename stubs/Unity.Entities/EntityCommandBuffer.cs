// Stand-in for Unity.Entities' EntityCommandBuffer: records structural changes and plays them back in order; entities it creates are placeholders until then, remapped at playback.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public enum PlaybackPolicy
    {
        SinglePlayback,
        MultiPlayback
    }

    public struct EntityCommandBuffer : IDisposable
    {
        sealed class Recording
        {
            public readonly List<Action<EntityManager, Func<Entity, Entity>>> Commands = new List<Action<EntityManager, Func<Entity, Entity>>>();
            public PlaybackPolicy Policy;
            public int Deferred;
            public bool PlayedBack;
        }

        readonly Recording _recording;

        public EntityCommandBuffer(Allocator allocator) : this(allocator, PlaybackPolicy.SinglePlayback)
        {
        }

        public EntityCommandBuffer(Allocator allocator, PlaybackPolicy playbackPolicy) =>
            _recording = new Recording { Policy = playbackPolicy };

        public bool IsCreated => _recording != null;

        Recording Data => _recording ?? throw new InvalidOperationException("The EntityCommandBuffer has not been created.");

        void Record(Action<EntityManager, Func<Entity, Entity>> command)
        {
            lock (Data)
            {
                if (Data.PlayedBack && Data.Policy == PlaybackPolicy.SinglePlayback)
                    throw new InvalidOperationException("The EntityCommandBuffer has already been played back; record into a new one.");
                Data.Commands.Add(command);
            }
        }

        // A placeholder entity (negative index) that stands for the one made at playback.
        Entity Placeholder()
        {
            lock (Data)
                return new Entity { Index = -++Data.Deferred, Version = 1 };
        }

        public Entity CreateEntity()
        {
            var placeholder = Placeholder();
            Record((em, map) => map(placeholder));
            return placeholder;
        }

        public void DestroyEntity(Entity entity) => Record((em, map) => em.DestroyEntity(map(entity)));

        public void AddComponent<T>(Entity entity) => Record((em, map) => em.AddComponent<T>(map(entity)));

        public void AddComponent<T>(Entity entity, T component) where T : IComponentData =>
            Record((em, map) => em.AddComponentData(map(entity), EntityRemapping.Remap(component, map)));

        public void AddComponent(Entity entity, ComponentType componentType) => Record((em, map) => em.AddComponent(map(entity), componentType));

        public void AddComponent<T>(EntityQuery query) => Record((em, map) => em.AddComponent<T>(query));

        public void SetComponent<T>(Entity entity, T component) where T : IComponentData =>
            Record((em, map) => em.SetComponentData(map(entity), EntityRemapping.Remap(component, map)));

        public void RemoveComponent<T>(Entity entity) => Record((em, map) => em.RemoveComponent<T>(map(entity)));

        public void RemoveComponent(Entity entity, ComponentType componentType) => Record((em, map) => em.RemoveComponent(map(entity), componentType));

        public void RemoveComponent<T>(EntityQuery query) => Record((em, map) => em.RemoveComponent<T>(query));

        // The returned buffer is recorded now; its contents replace the entity's buffer at playback.
        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            var contents = new GrowList<T>(8);
            Record((em, map) => CopyBuffer(em.AddBuffer<T>(map(entity)), contents, map));
            return new DynamicBuffer<T>(contents);
        }

        static void CopyBuffer<T>(DynamicBuffer<T> buffer, GrowList<T> contents, Func<Entity, Entity> map) where T : struct
        {
            buffer.Clear();
            for (int i = 0; i < contents.Count; i++)
                buffer.Add(EntityRemapping.Remap(contents.Items[i], map));
        }

        public void AppendToBuffer<T>(Entity entity, T element) where T : struct, IBufferElementData =>
            Record((em, map) => em.GetBuffer<T>(map(entity)).Add(EntityRemapping.Remap(element, map)));

        // Runs the commands in order; a command that fails is logged and the rest still run.
        public void Playback(EntityManager entityManager)
        {
            var data = Data;
            List<Action<EntityManager, Func<Entity, Entity>>> commands;
            lock (data)
            {
                // A second playback of a SinglePlayback buffer returns silently here; Unity throws
                // InvalidOperationException.
                if (data.PlayedBack && data.Policy == PlaybackPolicy.SinglePlayback)
                    return;
                data.PlayedBack = true;
                commands = new List<Action<EntityManager, Func<Entity, Entity>>>(data.Commands);
            }
            var made = new Dictionary<int, Entity>();
            Func<Entity, Entity> map = null;
            map = e =>
            {
                if (e.Index >= 0)
                    return e;
                if (made.TryGetValue(e.Index, out var real))
                    return real;
                real = entityManager.CreateEntity();
                made[e.Index] = real;
                return real;
            };
            foreach (var command in commands)
            {
                try
                {
                    command(entityManager, map);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }

        // The jobs it waits for are done already: the buffer is handed over for playback at the default world's next
        // sync point, the next command buffer system that updates (in its turn among that system's own buffers).
        public JobHandle CreateJobHandleForPlayback(JobHandle dependency)
        {
            var world = World.DefaultGameObjectInjectionWorld;
            if (world != null && world.IsCreated)
                world.PendingPlayback.Add((null, this));
            return dependency;
        }

        /// <summary>
        /// Does nothing in this stub, so the buffer stays usable afterwards; Unity frees its
        /// memory, and any later use throws.
        /// </summary>
        public void Dispose()
        {
        }

        public JobHandle Dispose(JobHandle inputDeps) => inputDeps;
    }
}
