// Stand-in for Unity.Transforms' transform components: plain data on entities (a position, the hybrid copy-back tag).
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    public struct Translation : IComponentData
    {
        public float3 Value;
    }

    public struct CopyTransformToGameObject : IComponentData
    {
    }
}
