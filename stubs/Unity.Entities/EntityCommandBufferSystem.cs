// Stand-in for Unity.Entities' EntityCommandBufferSystem: plays back the command buffers made from it when it updates.
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public abstract partial class EntityCommandBufferSystem : ComponentSystemBase
    {
        readonly List<EntityCommandBuffer> _pending = new List<EntityCommandBuffer>();

        internal override void UpdateInternal() => OnUpdate();

        protected virtual void OnUpdate()
        {
            FlushPendingBuffers();
        }

        public override bool ShouldRunSystem() => true;

        public EntityCommandBuffer CreateCommandBuffer()
        {
            var buffer = new EntityCommandBuffer(Allocator.TempJob);
            _pending.Add(buffer);
            return buffer;
        }

        // Jobs run at once here, so the producer's work is already recorded.
        public void AddJobHandleForProducer(JobHandle producerJob)
        {
        }

        protected void FlushPendingBuffers()
        {
            // Buffers made during playback wait for the next update.
            var buffers = _pending.ToArray();
            _pending.Clear();
            foreach (var buffer in buffers)
                buffer.Playback(EntityManager);
        }
    }
}
