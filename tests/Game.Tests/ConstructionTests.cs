using System.Linq;
using PixelCrushers.DialogueSystem;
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

    // The player points the mouse at a tile (the stand-in mouse's position, as a device would write it).
    static void PointAt(int x, int y)
    {
        var screen = Camera.main.WorldToScreenPoint(new Vector3(x + 0.5f, y + 0.5f, 0));
        var state = typeof(InputControl<Vector2>).GetField("State", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        state.SetValue(Mouse.current.position, new Vector2(screen.x, screen.y));
        StartedGame.Frames(2);
    }

    static Entity[] Rooms() => Em.CreateEntityQuery(typeof(Room)).ToEntityArray(Allocator.Temp).ToArray();

    [Fact]
    public void Explore()
    {
        StartedGame.NewGame();
        System.Console.WriteLine("CREDITSA " + GameManager.Instance.GetGameState().Credits);
        StartedGame.Frames(5);
        System.Console.WriteLine("CREDITSB " + GameManager.Instance.GetGameState().Credits);
        var before = Rooms().Length;
        var credits = GameManager.Instance.GetGameState().Credits;
        Construction.BuildRoom(GameManager.RoomManager.GetRoomStyle("RoomStyle_Grotto"));
        Assert.True(Construction.IsActive);
        PointAt(3, 1);
        Construction.roomBuilder.OnSelectButton();
        StartedGame.Frames(2);
        System.Console.WriteLine("CREDITS0 " + GameManager.Instance.GetGameState().Credits);
        Construction.statusPanel.OnOkButton();
        System.Console.WriteLine("CREDITS1 " + GameManager.Instance.GetGameState().Credits);
        StartedGame.Frames(1);
        System.Console.WriteLine("CREDITS2 " + GameManager.Instance.GetGameState().Credits);
        StartedGame.Frames(10);
        Assert.Equal(before + 1, Rooms().Length);
        Assert.Equal(credits - 1940, GameManager.Instance.GetGameState().Credits);
    }
}
