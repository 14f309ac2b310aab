// Stand-in for Unity.Entities' EntityCommandBufferSystem: plays back the command buffers made from it when it updates.
namespace Unity.Entities
{
    public abstract partial class EntityCommandBufferSystem : ComponentSystemBase
    {
        internal override void UpdateInternal() => OnUpdate();

        protected virtual void OnUpdate()
        {
        }

        public override bool ShouldRunSystem() => true;
    }
}
