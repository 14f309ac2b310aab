// Stand-in for Unity.Transforms' TransformSystemGroup: the group where transform systems run.
using Unity.Entities;

namespace Unity.Transforms
{
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public class TransformSystemGroup : ComponentSystemGroup
    {
    }
}
