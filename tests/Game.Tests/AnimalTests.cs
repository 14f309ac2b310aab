/*
 * Runs the animal spawning and the fish through real frames. Birds and moles are forced to spawn
 * every frame until their counts peak. Then spawning is pushed far out and time is sped up until
 * all have left, while each frame records the largest counts and every bird state seen. The fish
 * test compares its x position while game time runs and while it is paused.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class AnimalTests
{
    [Fact]
    public void BirdsAndMolesSpawnWithinTheirLimitsGoThroughTheirStatesAndLeave()
    {
        StartedGame.NewGame();
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var birds = manager.CreateEntityQuery(typeof(Bird));
        var moles = manager.CreateEntityQuery(typeof(Mole));
        var animals = GameManager.Singletons.GetEntity<AnimalState>();
        var states = new HashSet<Bird.BirdState>();
        int mostBirds = 0, mostMoles = 0;
        // Called once per frame; it keeps the highest bird and mole counts and collects each
        // bird's current state.
        void Watch()
        {
            mostBirds = Math.Max(mostBirds, birds.CalculateEntityCount());
            mostMoles = Math.Max(mostMoles, moles.CalculateEntityCount());
            foreach (var bird in birds.ToComponentDataArray<Bird>(Allocator.Temp))
                states.Add(bird.State);
        }

        for (int i = 0; i < 200; i++) // every spawn is due at once
        {
            // Writing the spawn times back every frame keeps a spawn due on each frame; the equal
            // peaks below show that each limit is reached and never passed.
            manager.SetComponentData(animals, new AnimalState { NextBirdSpawnTime = 0.001f, NextMoleSpawnTime = 0.001f });
            StartedGame.Frames(1);
            Watch();
        }
        Assert.Equal(GameManager.Config.animals.maxBirds, mostBirds);
        Assert.Equal(GameManager.Config.animals.maxMoles, mostMoles);

        // Spawn times far in the future stop new arrivals, so the queries can empty.
        manager.SetComponentData(animals, new AnimalState { NextBirdSpawnTime = 1e9f, NextMoleSpawnTime = 1e9f });
        var timePanel = UnityEngine.Object.FindObjectOfType<TimePanel>();
        timePanel.OnNormalSpeedButton();
        StartedGame.Frames(2);
        timePanel.OnFastForwardButton(); // 2X
        StartedGame.Frames(2);
        timePanel.OnFastForwardButton(); // 4X
        // Watch keeps running while the animals leave, for up to 1000 frames.
        StartedGame.FramesUntil(() => { Watch(); return birds.IsEmpty && moles.IsEmpty; }, 1000);
        timePanel.OnNormalSpeedButton();

        Assert.True(states.Contains(Bird.BirdState.Flyby) || states.Contains(Bird.BirdState.Approaching));
        if (states.Contains(Bird.BirdState.Approaching)) // a bird that came to land sat, took off and left
            Assert.Superset(new HashSet<Bird.BirdState> { Bird.BirdState.Landing, Bird.BirdState.Idle, Bird.BirdState.Takeoff, Bird.BirdState.Leaving }, states);
        // The peak over the whole run, leaving phase included, still equals the limit.
        Assert.Equal(GameManager.Config.animals.maxBirds, mostBirds);
    }

    [Fact]
    public void TheFishSwimsWhileGameTimeRunsAndStaysStillWhilePaused()
    {
        StartedGame.NewGame();
        var fish = UnityEngine.Object.FindObjectOfType<Fish>();
        var timePanel = UnityEngine.Object.FindObjectOfType<TimePanel>();
        var x = fish.transform.position.x;
        StartedGame.Frames(120);
        Assert.NotEqual(x, fish.transform.position.x);

        // Two frames let the pause take effect before the position is sampled.
        timePanel.OnPauseButton();
        StartedGame.Frames(2);
        x = fish.transform.position.x;
        StartedGame.Frames(60);
        // Time is resumed before the assertion, so a failure does not leave the game paused.
        timePanel.OnPauseButton();
        Assert.Equal(x, fish.transform.position.x);
    }
}
