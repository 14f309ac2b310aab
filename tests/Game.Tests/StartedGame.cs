using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One game started by the player's own start code for the whole test run; the tests that need it share it.
public sealed class StartedGame
{
    public StartedGame()
    {
        PlayerStart.Start();
        PlayerStart.RunUntilInitialized();
        Frames(60); // the main menu fades in
    }

    public static void Frames(int count) => StandInEngine.RunFrames(count);
}

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<StartedGame>
{
}
