/*
 * Tests rival players through the game's ECS world and its Lua scripting. After a new game, rivals
 * exist, and after some frames they launch potions and take market segments and leaderboard
 * places. A Lua rival update that throws leaves the rival idle. Helpers read singleton dynamic
 * buffers from the default world's EntityManager. The second test swaps the Lua RivalUpdate
 * function and restores it in a finally block, so later tests in the shared "Game" collection run
 * the original.
 */
using System.Linq;
using Unity.Entities;
using Xunit;

[Collection("Game")]
public class RivalTests
{
    static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;

    /// <summary>
    /// Finds the one entity holding a buffer of T (GetSingletonEntity throws unless exactly one
    /// matches) and copies its elements into a managed array so the tests can query it with LINQ.
    /// </summary>
    static T[] Buffer<T>() where T : struct, IBufferElementData =>
        Manager.GetBuffer<T>(Manager.CreateEntityQuery(typeof(T)).GetSingletonEntity()).AsNativeArray().ToArray();

    /// <summary>
    /// Single throws unless exactly one leader entry has the category; returns that entry's player
    /// index.
    /// </summary>
    static int Leader(PotionCategory category) => Buffer<MarketSegmentLeader>().Single(l => l.Segment.Category == category).PlayerIndex;

    [Fact]
    public void RivalsLaunchPotionsLeadTheirSegmentsAndRankOnTheLeaderboard()
    {
        StartedGame.NewGame();
        Assert.Equal(3, GameState.GetNumPlayers());
        Assert.Equal("RivalBlackroot", GameState.GetPlayerInfo(2).ActorName.ToString());
        Assert.Contains(Buffer<AIEvent>(), e => e.PlayerId == 2 && e.Name.ToString() == "Opened its doors");
        Assert.Equal(3, Buffer<ProductDemand>().Length);

        StartedGame.Frames(70);
        var query = Manager.CreateEntityQuery(typeof(Potion), typeof(Owner), typeof(Potion.Superior));
        var owners = query.ToComponentDataArray<Owner>(Unity.Collections.Allocator.Temp).Select(o => o.PlayerIndex).OrderBy(i => i);
        // After 70 frames three superior potions exist, two owned by player 1 and one by player 2;
        // sorting first makes the check independent of query order.
        Assert.Equal(new[] { 1, 1, 2 }, owners);
        Assert.Equal(3, Buffer<AIEvent>().Count(e => e.Type == AIEventType.LaunchPotion));
        Assert.Equal((1, 1, 2), (Leader(PotionCategory.Health), Leader(PotionCategory.Provisions), Leader(PotionCategory.Sorcery)));
        // Only players 1 and 2 appear in the ranking buffer, in that order.
        Assert.Equal(new[] { 1, 2 }, Buffer<LeaderboardRanking>().Select(r => r.PlayerIndex));

        // A trend modifier added through Lua sets the recipe's demand to Trend_Hot, which
        // GetRecipeDemand reads back by the recipe's database id.
        PixelCrushers.DialogueSystem.Lua.Run("AddPotionTrendModifier(\"WardingPotion\", \"Trend_Hot\", 1)");
        Assert.Equal(PotionTag.Trend_Hot, PotionDemand.GetRecipeDemand(Database.GetItem<Database.PotionRecipe>("WardingPotion").Id));
    }

    // A rival's update function that upgrades to the next phase, asks for a phase past the last and then fails.
    [Fact]
    public void AFailingRivalIdlesAndAPhasePastTheLastIsIgnored()
    {
        StartedGame.NewGame();
        // The original function is kept in a Lua global, then RivalUpdate is redefined to upgrade
        // to phase 1, request phase 9 and raise a Lua error on every call.
        PixelCrushers.DialogueSystem.Lua.Run("KeptRivalUpdate = RivalUpdate function RivalUpdate(rival) rival:UpgradeDevelopmentPhase(1) rival:UpgradeDevelopmentPhase(9) error('broken') end");
        try
        {
            GameManager.Rivals.GetState(1).NextUpdateTime = GameManager.Rivals.GetState(2).NextUpdateTime = 0; // their next update is due
            // Two frames are enough for both rivals, whose updates are now due, to run the
            // replaced function once.
            StartedGame.Frames(2);
        }
        finally
        {
            PixelCrushers.DialogueSystem.Lua.Run("RivalUpdate = KeptRivalUpdate");
        }
        // Both rivals reach phase 1: the request for phase 9 had no effect, and the error raised
        // afterwards did not undo the first upgrade.
        Assert.Equal((1, 1), (GameState.GetPlayerInfo(1).DevelopmentPhase, GameState.GetPlayerInfo(2).DevelopmentPhase));
        // Each failing rival logs one debug event, so there are two in all.
        Assert.Equal(2, Buffer<AIEvent>().Count(e => e.Type == AIEventType.Debug && e.Name.ToString() == "Rival update failed (see console log)"));
        // After the failure, the rival's next update is scheduled later than the current game time
        // instead of staying due.
        Assert.True(GameManager.Rivals.GetState(1).NextUpdateTime > GameManager.Singletons.Get<GameTime>().Time);
    }
}
