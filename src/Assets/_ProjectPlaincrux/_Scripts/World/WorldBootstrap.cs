/*
 * Replaces Unity's default world setup with one empty "Game World" set as the default world.
 * Systems are added later, when CreateSystems is called.
 */
using Unity.Entities;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;

public class WorldBootstrap : ICustomBootstrap
{
    public bool Initialize(string defaultWorldName)
    {
        Debug.Log("World bootstrap");

        World world = new World("Game World", WorldFlags.Live | WorldFlags.Simulation);
        World.DefaultGameObjectInjectionWorld = world;

        // Returning true tells Entities the world is handled here, so no default systems are
        // created until CreateSystems.
        return true;
    }

    public static void CreateSystems()
    {
        var systemTypeList = DefaultWorldInitialization.GetAllSystems(WorldSystemFilterFlags.Default);
        Debug.Log($"Create systems: {systemTypeList.Count}");

        var world = World.DefaultGameObjectInjectionWorld;

        DefaultWorldInitialization.AddSystemsToRootLevelSystemGroups(world, systemTypeList);
        ScriptBehaviourUpdateOrder.AddWorldToCurrentPlayerLoop(world);
    }
}
