using System.Collections.Generic;
using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[Collection("Game")]
public class CustomerTests
{
    static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;

    /// <summary>
    /// GetSingletonEntity throws unless exactly one Ledger exists; the buffer is copied to a
    /// managed array for LINQ.
    /// </summary>
    static CustomerRecord[] Records() =>
        Manager.GetBuffer<CustomerRecord>(Manager.CreateEntityQuery(typeof(Ledger)).GetSingletonEntity()).AsNativeArray().ToArray();

    static Entity[] Customers() =>
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<Customer.CustomerActionPlanner>().customerQuery.ToEntityArray(Unity.Collections.Allocator.Temp).ToArray();

    // The scene's customer group spawns at an entrance of the new game's shop (it has a register), walks its rooms and leaves.
    [Fact]
    public void ACustomerOfTheScenesGroupSpawnsVisitsTheRoomsAndLeaves()
    {
        StartedGame.NewGame();
        var townsfolk = Database.GetItem<Database.CustomerGroup>("Townsfolk").Id;
        // Up to 2000 frames for the first spawn; Single then demands exactly one spawn record.
        StartedGame.FramesUntil(() => Records().Any(r => r.Type == CustomerRecord.EventType.Spawn), 2000);
        var spawn = Records().Single(r => r.Type == CustomerRecord.EventType.Spawn);
        Assert.Equal(townsfolk, spawn.CustomerGroupId);
        // Only the one customer may be alive at that point.
        var customer = Assert.Single(Customers());
        Assert.Equal($"Townsfolk {spawn.CustomerProfile} 1", Manager.GetComponentData<AnimationSkin>(customer).DefaultSkinName.ToString());

        StartedGame.FramesUntil(() => Records().Any(r => r.Type == CustomerRecord.EventType.Exit), 3000);
        Assert.Equal(townsfolk, Records().First(r => r.Type == CustomerRecord.EventType.Exit).CustomerGroupId);
    }

    // Each spawn draws the next from ClientGroup.CalculateInterval (log 1/0.50001 to log 100000 over the group's rate a game
    // second) and the customer comes then, or at the minimum interval if that is later: ten spawns, one after more than the minimum.
    [Fact]
    public void CustomersComeAtTheIntervalsTheSpawnFormulaDraws()
    {
        StartedGame.NewGame();
        var time = UnityEngine.Object.FindObjectOfType<TimePanel>();
        for (int i = 0; i < 4; i++) { time.OnFastForwardButton(); StartedGame.Frames(2); } // 16X
        var state = Manager.CreateEntityQuery(typeof(GameState)).GetSingletonEntity();
        var least = GameManager.Config.customers.minimumCustomerSpawnInterval;
        var last = Manager.GetBuffer<ClientGroup>(state)[0];
        var spawns = 0;
        bool longer = false;
        StartedGame.FramesUntil(() =>
        {
            var group = Manager.GetBuffer<ClientGroup>(state)[0];
            // An unchanged LastSpawnTime means no spawn this frame.
            if (group.LastSpawnTime == last.LastSpawnTime)
                return longer && spawns >= 10;
            // The first spawn seen is not timed. From the second on, each must come within 0.05 s
            // after the later of its planned time and the last spawn plus the minimum.
            if (spawns++ > 0)
                Assert.InRange(group.LastSpawnTime - System.Math.Max(last.NextSpawnTime, last.LastSpawnTime + least), 0, 0.05f);
            // Customers per game second over a 24-hour day: 12 customers at 60 s an hour gives 12
            // / 1440 ≈ 0.00833.
            var rate = group.NumCustomersCurrent / (24 * GameManager.Config.time.secondsPerGameHour);
            // At that rate the bounds are 0.693 / 0.00833 ≈ 83 s and 11.51 / 0.00833 ≈ 1382 s.
            Assert.InRange(group.NextSpawnTime - group.LastSpawnTime, System.MathF.Log(1 / 0.50001f) / rate - 0.001f, System.MathF.Log(100000) / rate + 0.001f); // its draws, give or take the float times' rounding
            // Set only when a planned interval beat the minimum, so at least one spawn must be
            // timed by the formula, not the floor.
            longer |= spawns > 1 && last.NextSpawnTime > last.LastSpawnTime + least;
            last = group;
            return longer && spawns >= 10;
        }, 4000);
        time.OnNormalSpeedButton();
    }

    // A group that names a customer prefab that doesn't exist gets no customer (the game logs the missing prefab).
    [Fact]
    public void AMissingCustomerPrefabSpawnsNothing()
    {
        StartedGame.NewGame();
        var group = Database.GetItem<Database.CustomerGroup>("Townsfolk");
        var data = new CustomerSpawnData();
        var entrance = Manager.GetBuffer<House.Entrance>(Manager.CreateEntityQuery(typeof(House)).GetSingletonEntity())[0];
        var before = Customers().Length;
        // A default CustomerSpawnData is passed by ref; the missing prefab must give Entity.Null.
        Assert.Equal(Entity.Null, SpawnCustomers.SpawnCustomer(Manager, group, Customer.ProfileType.Regular, ref data, "Customer_Missing", entrance));
        Assert.Equal(before, Customers().Length);
    }

    // A new game's shop at work, run fast from the time panel: two workers stock the cabinet, customers come, buy and leave,
    // for 3,000 frames at 4X and at 8X (fast-forward pressed twice, then three times), and nothing logs an error.
    [Fact]
    public void AStockedShopWithTwoWorkersRunsAt4XAnd8XWithNoError()
    {
        var errors = new List<string>();
        // Only errors and exceptions are collected; warnings pass.
        void Log(string text, string trace, LogType type) { if (type == LogType.Error || type == LogType.Exception) errors.Add(text); }
        foreach (var presses in new[] { 2, 3 })
        {
            StartedGame.NewGame();
            StorageTests.Designed("Vigor");
            Lua.Run("MakePotions(\"Vigor\", 40) AddWorker(\"Bob\") AddWorker(\"Sue\", \"Worker Ash\", {1, 1, 5, 1, 1, 1})");
            SellingTests.ChoosePotion(SellingTests.Cabinet(), "Vigor").Hide();
            var timePanel = Object.FindObjectOfType<TimePanel>();
            for (int i = 0; i < presses; i++)
            {
                timePanel.OnFastForwardButton();
                StartedGame.Frames(2);
            }
            // Each press doubles the speed: 2 presses give 4X, 3 give 8X.
            Assert.Equal(1 << presses, GameManager.Singletons.Get<GameTime>().CurrentGameSpeed);
            // The handler listens only over the 3000 frames, and finally detaches it and restores
            // 1X even if a frame throws.
            Debug.LogMessageReceived += Log;
            try
            {
                StartedGame.Frames(3000);
            }
            finally
            {
                Debug.LogMessageReceived -= Log;
                timePanel.OnNormalSpeedButton();
            }
            Assert.Contains(Records(), r => r.Type == CustomerRecord.EventType.Purchase);
        }
        // Errors are checked after both runs, so an error at 4X still lets the 8X run happen
        // first.
        Assert.Empty(errors);
    }
}
