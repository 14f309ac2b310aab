// Stand-in for Unity.Entities' EntityCommandBufferSystem: plays back the command buffers made from it (and those handed over for the next sync point) when it updates.
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public abstract partial class EntityCommandBufferSystem : ComponentSystemBase
    {
        internal override void UpdateInternal() => OnUpdate();

        protected virtual void OnUpdate()
        {
            FlushPendingBuffers();
        }

        public override bool ShouldRunSystem() => true;

        public EntityCommandBuffer CreateCommandBuffer()
        {
            var buffer = new EntityCommandBuffer(Allocator.TempJob);
            World.PendingPlayback.Add((this, buffer));
            return buffer;
        }

        // Jobs run at once here, so the producer's work is already recorded.
        public void AddJobHandleForProducer(JobHandle producerJob)
        {
        }

        // Its own buffers and those handed over with no system (CreateJobHandleForPlayback), in the order they came.
        protected void FlushPendingBuffers()
        {
            // Buffers made during playback wait for the next update.
            var pending = World.PendingPlayback;
            var buffers = pending.Where(p => p.System == this || p.System == null).ToArray();
            pending.RemoveAll(p => p.System == this || p.System == null);
            foreach (var (_, buffer) in buffers)
                buffer.Playback(EntityManager);
        }
    }
}
