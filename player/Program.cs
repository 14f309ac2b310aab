// The player: starts the game as Unity starts it (PlayerStart), runs N frames and reports the world.
using System;
using System.Linq;
using Unity.Entities;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : 600;
        PlayerStart.Start();
        StandInEngine.RunFrames(frames);

        var world = World.DefaultGameObjectInjectionWorld;
        Console.WriteLine($"World: {world.Name}, systems: {world.Systems.Count()}, frames run: {StandInEngine.FramesRun}");
        return 0;
    }
}
