/*
 * Checks that a new game's frames apply a 25-credit transaction exactly once and delete only the
 * work order entity tagged with the Cancel component. The untagged order is left in place.
 */
using Unity.Entities;
using Xunit;

[Collection("Game")]
public class SimulationTests
{
    [Fact]
    public void ATransactionChangesCreditsOnceAndOnlyCancelledOrdersAreRemoved()
    {
        StartedGame.NewGame();
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var credits = GameManager.Instance.GetGameState().Credits;

        Ledger.CreateTransaction(new Ledger.TransactionEvent { Category = Ledger.TransactionCategory.Credits, Credits = 25 });
        var kept = manager.CreateEntity(typeof(WorkOrder));
        var cancelled = manager.CreateEntity(typeof(WorkOrder), typeof(WorkOrder.Cancel));
        // Ten frames give the systems time to handle both. A second application of the transaction
        // would show as credits + 50.
        StartedGame.Frames(10);

        Assert.Equal(credits + 25, GameManager.Instance.GetGameState().Credits);
        Assert.True(manager.Exists(kept));
        Assert.False(manager.Exists(cancelled));
    }
}
