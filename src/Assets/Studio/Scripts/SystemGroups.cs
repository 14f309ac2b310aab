using BovineLabs.Event.Systems;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

/// <summary>
/// DisableAutoCreation groups are not built by the default world bootstrap, so they must be created
/// and added to a parent group to run.
/// </summary>
[DisableAutoCreation]
public class EarlySimulationGroup : ComponentSystemGroup
{
}

/// <summary>
/// With OrderLast, commands recorded by systems in this group play back at the end of the group.
/// </summary>
[UpdateInGroup(typeof(EarlySimulationGroup), OrderLast = true)]
public class EarlySimulationCommandBufferSystem : EntityCommandBufferSystem
{
}

/// <summary>
/// UpdateAfter only orders systems that share a parent group.
/// </summary>
[UpdateAfter(typeof(EarlySimulationGroup))]
[DisableAutoCreation]
public class GameSimulationGroup : ComponentSystemGroup
{
}

[DisableAutoCreation]
public class InventorySystemGroup : ComponentSystemGroup
{
}

[DisableAutoCreation]
[UpdateAfter(typeof(InventorySystemGroup))]
public class EquipmentSystemGroup : ComponentSystemGroup
{
}

// Equipment stuff does structural changes, this seemed to workaround whatever backup it was causing, more or less
[UpdateInGroup(typeof(EquipmentSystemGroup), OrderLast = true)]
public class EquipmentCommandBufferSystem : EntityCommandBufferSystem
{
}

[UpdateAfter(typeof(EquipmentSystemGroup))]
[DisableAutoCreation]
public class NPCSystemGroup : ComponentSystemGroup
{
}

[UpdateInGroup(typeof(NPCSystemGroup), OrderLast = true)]
public class NPCCommandBufferSystem : EntityCommandBufferSystem
{
}

[UpdateAfter(typeof(NPCSystemGroup))]
[DisableAutoCreation]
public class PlanningSystemGroup : ComponentSystemGroup
{
}

[UpdateInGroup(typeof(PlanningSystemGroup), OrderLast = true)]
public class PlanningCommandBufferSystem : EntityCommandBufferSystem
{
}

[UpdateInGroup(typeof(GameSimulationGroup), OrderLast = true)]
public class EndGameSimulationCommandBufferSystem : EntityCommandBufferSystem
{
}

// This group runs last, after simulation, but before rendering
// This leaves time to do things like Disable/enable etc, and do things to the renderer
[UpdateInGroup(typeof(LateSimulationSystemGroup))]
public class PostSimulationGroup : ComponentSystemGroup
{
}

/// <summary>
/// Runs after PostSimulationGroup, so its commands are played back before
/// EntityPrefabCommandBufferSystem and AnimationSystemGroup.
/// </summary>
[UpdateInGroup(typeof(LateSimulationSystemGroup))]
[UpdateAfter(typeof(PostSimulationGroup))]
public class PostSimulationCommandBufferSystem : EntityCommandBufferSystem
{
}

/// <summary>
/// The order in LateSimulationSystemGroup is PostSimulationGroup,
/// PostSimulationCommandBufferSystem, this system, then AnimationSystemGroup.
/// </summary>
[UpdateInGroup(typeof(LateSimulationSystemGroup))]
[UpdateBefore((typeof(AnimationSystemGroup)))]
[UpdateAfter(typeof(PostSimulationCommandBufferSystem))]
public class EntityPrefabCommandBufferSystem : EntityCommandBufferSystem
{
}

// This group handles animation events. The reason this exists, is that when using entity prefab, the renderer is disabled
// Because of this fact, all animation events are regarded as dropped, since the renderer and animator are disabled
// bad, but this new system let's you use entity prefab, and then re-enable the renderer later
[UpdateInGroup(typeof(LateSimulationSystemGroup))]
[UpdateAfter(typeof(PostSimulationCommandBufferSystem))]
public class AnimationSystemGroup : ComponentSystemGroup
{
}

/// <summary>
/// UI runs before LateUpdateGroup, and EndFrameCommandBufferSystem follows it.
/// </summary>
[UpdateInGroup(typeof(PresentationSystemGroup))]
[UpdateBefore(typeof(LateUpdateGroup))]
public class UIUpdateGroup : ComponentSystemGroup
{
}

[UpdateInGroup(typeof(PresentationSystemGroup))]
public class LateUpdateGroup : ComponentSystemGroup
{
}

[UpdateInGroup(typeof(PresentationSystemGroup))]
[UpdateAfter(typeof(LateUpdateGroup))]
public class EndFrameCommandBufferSystem : EntityCommandBufferSystem
{
}
