using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("Game")]
public class ConstructionTests
{
    static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;
    static ConstructionManager Construction => GameManager.ConstructionManager;
    static int Credits => GameManager.Instance.GetGameState().Credits;

    // The player points the mouse at a tile: the stand-in mouse's position, written as the device would.
    static void PointAt(int x, int y)
    {
        var screen = Camera.main.WorldToScreenPoint(new Vector3(x + 0.5f, y + 0.5f, 0));
        typeof(InputControl<Vector2>).GetField("State", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(Mouse.current.position, new Vector2(screen.x, screen.y));
        StartedGame.Frames(2);
    }

    static Entity RoomAt(BoundsInt bounds) =>
        Em.CreateEntityQuery(typeof(Room)).ToEntityArray(Allocator.Temp).ToArray().FirstOrDefault(e => Em.GetComponentData<Room>(e).Bounds.Equals(bounds));

    // The Grotto's room button, then the room placed with its center at the given tile.
    static void PlaceRoom(int x, int y)
    {
        Construction.BuildRoom(GameManager.RoomManager.GetRoomStyle("RoomStyle_Grotto"));
        PointAt(x, y);
        Construction.roomBuilder.OnSelectButton();
    }

    [Fact]
    public void ARoomIsPlacedPaidForOrderedResizedAndRemovedWithItsRefund()
    {
        StartedGame.NewGame();
        var credits = Credits;
        var bounds = new BoundsInt(6, -1, 0, 12, 6, 1);

        PlaceRoom(12, 2);
        Assert.Equal(UIState.Construction, GameManager.UIManager.State);
        Assert.True(GameManager.Singletons.Get<GameTime>().IsPaused);
        Assert.Equal(860, Construction.statusPanel.TotalCost); // 500 and 10 a tile past the 6x6 least size
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);

        var room = RoomAt(bounds);
        Assert.NotEqual(Entity.Null, room);
        Assert.Equal("RoomStyle_Grotto", Em.GetComponentData<Room>(room).BaseStyleId.ToString());
        Assert.True(Em.HasComponent<UnderConstruction>(room));
        Assert.Equal(credits - 860, Credits);
        var order = Em.GetComponentData<ConstructionOrdered>(room).WorkOrder;
        Assert.Equal(WorkOrder.OrderType.Construction, Em.GetComponentData<WorkOrder>(order).Type);
        Assert.False(Construction.IsActive);

        // Its right wall dragged two tiles in: smaller costs nothing.
        Construction.StartModify();
        var roomId = Em.GetComponentData<RoomRendererState>(room).RoomId;
        var handle = Object.FindObjectsOfType<RoomResizeHandle>().Single(h => h.Bounds.Equals(bounds));
        var resizer = Construction.roomBuilder.handleManager;
        resizer.StartDrag(handle, roomId);
        bounds = new BoundsInt(6, -1, 0, 10, 6, 1);
        resizer.DragUpdated(handle, roomId, bounds);
        resizer.EndDrag(roomId, false);
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);
        Assert.Equal(room, RoomAt(bounds));
        Assert.Equal(credits - 860, Credits);

        // Removed: half of what a 10x6 room costs comes back, once.
        Construction.StartModify();
        Construction.RemoveRoom(roomId);
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(5);
        Assert.False(Em.Exists(room));
        Assert.Equal(credits - 860 + 370, Credits);
    }
}
