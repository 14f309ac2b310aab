/*
 * Checks the rooms and contents a new game builds. Each content's prefab name is mapped to the
 * room entity it stands in, and the room types and counts are then read from those rooms.
 */
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Xunit;

[Collection("Game")]
public class StartingLayoutTests
{
    [Fact]
    public void ANewGameStartsWithAShopAWarehouseAndAProductionRoomJoinedByStairs()
    {
        StartedGame.NewGame();
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        // ToDictionary throws on a repeated key, so each of these prefab names must appear on
        // exactly one content.
        var content = em.CreateEntityQuery(typeof(RoomContent), typeof(EntityPrefab)).ToEntityArray(Allocator.Temp).ToArray()
            .ToDictionary(e => em.GetComponentData<EntityPrefab>(e).PrefabName.ToString(), e => em.GetComponentData<RoomContent>(e).Room);
        // Ordinal ordering gives the names a fixed order to compare with the expected array.
        Assert.Equal(new[] { "CashRegister", "Cauldron", "ShopCabinet", "StoragePallet" }, content.Keys.OrderBy(n => n, System.StringComparer.Ordinal));
        Assert.Equal(content["CashRegister"], content["ShopCabinet"]);
        Assert.Equal(RoomType.Shop, em.GetComponentData<Room>(content["CashRegister"]).Type);
        Assert.Equal(RoomType.Production, em.GetComponentData<Room>(content["Cauldron"]).Type);
        Assert.True(em.GetComponentData<Room>(content["StoragePallet"]).IsUnderground());
        var rooms = em.CreateEntityQuery(typeof(Room)).ToComponentDataArray<Room>(Allocator.Temp).ToArray();
        Assert.Equal(5, rooms.Length);
        // Two of the five rooms are staircases.
        Assert.Equal(2, rooms.Count(r => r.IsStaircase));
    }
}
