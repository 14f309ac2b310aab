// The start: does the Unity player's part and no more. It starts the stand-in engine, runs the game's
// [RuntimeInitializeOnLoadMethod] methods, lets Entities find the game's ICustomBootstrap (WorldBootstrap),
// creates the systems as GameManager.Bootstrap does, runs N frames and reports the world.
using System;
using System.IO;
using System.Linq;
using Unity.Entities;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : 600;
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "PotionShopStandIn", "save");
        Directory.CreateDirectory(Application.persistentDataPath);

        StandInEngine.RunRuntimeInitializeMethods(typeof(WorldBootstrap).Assembly);
        DefaultWorldInitialization.Initialize("Default World");
        WorldBootstrap.CreateSystems();

        StandInEngine.RunFrames(frames);

        var world = World.DefaultGameObjectInjectionWorld;
        Console.WriteLine($"World: {world.Name}, systems: {world.Systems.Count()}, frames run: {StandInEngine.FramesRun}");
        return 0;
    }
}
