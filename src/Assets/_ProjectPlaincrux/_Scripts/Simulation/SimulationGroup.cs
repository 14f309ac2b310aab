/*
 * Puts the game's simulation groups under Unity's SimulationSystemGroup and runs them several
 * times per frame, depending on game speed. On creation, SimulationGroup adds an early group and a
 * game group as its children. It then hangs the inventory, equipment, NPC and planning groups
 * under the game group. FixedUpdateCountManager reads the GameTime singleton each time the group
 * asks whether to run again.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Profiling;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(SimulationSystemGroup))]
public class SimulationGroup : ComponentSystemGroup
{
    private EarlySimulationGroup _earlySimulationGroup;
    private GameSimulationGroup _gameSimulationGroup;
    private EndGameSimulationCommandBufferSystem _endGameSimulationECBSystem;

    private int _iterationCount;

    protected override void OnCreate()
    {
        base.OnCreate();
        // Children are created in the default injection world, which WorldBootstrap sets, rather
        // than through this system's own World property.
        var world = World.DefaultGameObjectInjectionWorld;

        _earlySimulationGroup = world.CreateSystem<EarlySimulationGroup>();
        _gameSimulationGroup = world.CreateSystem<GameSimulationGroup>();       

        AddSystemToUpdateList(_earlySimulationGroup);
        AddSystemToUpdateList(_gameSimulationGroup);

        var inventorySystemGroup = world.CreateSystem<InventorySystemGroup>();
        var equipmentSystemGroup = world.CreateSystem<EquipmentSystemGroup>();
        var npcSystemGroup = world.CreateSystem<NPCSystemGroup>();

        _gameSimulationGroup.AddSystemToUpdateList(inventorySystemGroup);
        _gameSimulationGroup.AddSystemToUpdateList(equipmentSystemGroup);
        _gameSimulationGroup.AddSystemToUpdateList(npcSystemGroup);

        _gameSimulationGroup.AddSystemToUpdateList(world.CreateSystem<PlanningSystemGroup>());

        FixedRateManager = new FixedUpdateCountManager(GetEntityQuery(ComponentType.ReadOnly<GameTime>()));
    }
}

public class FixedUpdateCountManager : IFixedRateManager
{
    private EntityQuery _timeQuery;
    private int _iterationCount;

    public float Timestep { get; set; }

    public FixedUpdateCountManager(EntityQuery timeQuery)
    {
        _timeQuery = timeQuery;
    }

    public bool ShouldGroupUpdate(ComponentSystemGroup group)
    {
        // With no GameTime entity the group never runs.
        if (_timeQuery.IsEmpty)
            return false;

        GameTime time = _timeQuery.GetSingleton<GameTime>();

        // Max gives 8 passes; any other speed uses its enum value as the pass count, and a pause
        // still allows one pass.
        int speed = time.CurrentGameSpeed == GameTime.GameSpeed.Max ? 8 : (int) time.CurrentGameSpeed;
        int iterations = time.IsPaused ? 1 : speed;

        // The group keeps calling this until it returns false. With 3 iterations it answers true,
        // true, true, then false, and resets the counter for the next frame.
        if (_iterationCount >= iterations)
        {
            _iterationCount = 0;
            
            return false;
        }
        
        _iterationCount++;

        return true;
    }
}
