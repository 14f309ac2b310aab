using System.Linq;
using Unity.Entities;
using Xunit;

[Collection("Game")]
public class CustomerTests
{
    static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;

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
        StartedGame.FramesUntil(() => Records().Any(r => r.Type == CustomerRecord.EventType.Spawn), 2000);
        var spawn = Records().Single(r => r.Type == CustomerRecord.EventType.Spawn);
        Assert.Equal(townsfolk, spawn.CustomerGroupId);
        var customer = Assert.Single(Customers());
        Assert.Equal($"Townsfolk {spawn.CustomerProfile} 1", Manager.GetComponentData<AnimationSkin>(customer).DefaultSkinName.ToString());

        StartedGame.FramesUntil(() => Records().Any(r => r.Type == CustomerRecord.EventType.Exit), 3000);
        Assert.Equal(townsfolk, Records().First(r => r.Type == CustomerRecord.EventType.Exit).CustomerGroupId);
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
        Assert.Equal(Entity.Null, SpawnCustomers.SpawnCustomer(Manager, group, Customer.ProfileType.Regular, ref data, "Customer_Missing", entrance));
        Assert.Equal(before, Customers().Length);
    }
}
