/*
 * Checks that the default injection world is the game world and that chosen systems sit in the
 * late-simulation and presentation groups in the expected relative order.
 */
using System;
using System.Linq;
using Unity.Entities;
using Xunit;

[Collection("Game")]
public class WorldBootstrapTests
{
    /// <summary>
    /// Keeps the listed types in the group's own order and drops other systems, so equality checks
    /// relative order; a missing or repeated system changes the length and fails.
    /// </summary>
    static Type[] InOrder(ComponentSystemGroup group, params Type[] expected) =>
        group.Systems.Select(s => s.GetType()).Where(expected.Contains).ToArray();

    [Fact]
    public void BootstrapMakesGameWorldAndPutsSystemsInTheirGroupsInOrder()
    {
        var world = World.DefaultGameObjectInjectionWorld;
        Assert.Equal("Game World", world.Name);

        var late = world.GetExistingSystem<LateSimulationSystemGroup>();
        // The late group must be nested inside simulation.
        Assert.Contains(late, world.GetExistingSystem<SimulationSystemGroup>().Systems);
        var lateOrder = new[] { typeof(PostSimulationGroup), typeof(PostSimulationCommandBufferSystem), typeof(EntityPrefabCommandBufferSystem), typeof(AnimationSystemGroup) };
        Assert.Equal(lateOrder, InOrder(late, lateOrder));

        var presentationOrder = new[] { typeof(UIUpdateGroup), typeof(LateUpdateGroup), typeof(EndFrameCommandBufferSystem) };
        Assert.Equal(presentationOrder, InOrder(world.GetExistingSystem<PresentationSystemGroup>(), presentationOrder));
    }
}
