using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("Game")]
public class RoomContentTests
{
    static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;
    static ConstructionManager Construction => GameManager.ConstructionManager;
    static int Credits => GameManager.Instance.GetGameState().Credits;


    static Entity[] Contents(string name) => Em.CreateEntityQuery(typeof(RoomContent), typeof(EntityPrefab)).ToEntityArray(Allocator.Temp).ToArray()
        .Where(e => Em.GetComponentData<EntityPrefab>(e).PrefabName.ToString() == name).ToArray();

    static int Contents() => Em.CreateEntityQuery(typeof(RoomContent)).CalculateEntityCount();

    // The construction button, a menu of the content picker, the item's element clicked.
    internal static void Pick(System.Action menu, string name)
    {
        Construction.StartModify();
        menu();
        Object.FindObjectsOfType<RoomContentPickerElement>().Single(e => e.title.text.StartsWith(name)).OnButtonClick();
    }

    [Fact]
    public void AShopCabinetIsPlacedPaidForBuiltByAWorkerAndRemovedWithItsRefund()
    {
        StartedGame.NewGame();
        var credits = Credits;
        var shop = Em.GetComponentData<RoomContent>(Contents("CashRegister")[0]).Room;

        Pick(Construction.ShowShopMenu, "Shop Cabinet");
        Assert.True(Construction.roomContentBuilder.IsBuilding);
        var contents = Contents();
        StartedGame.PointAt(2.2f, 1.2f); // its bottom left on the shop's floor at (1, 0)
        Construction.roomContentBuilder.OnSelectButton();
        Assert.Equal(contents + 1, Contents());
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);

        var cabinet = Contents("ShopCabinet").Single(e => Em.GetComponentData<RoomContent>(e).WorldBounds.min.x == 1);
        Assert.Equal(shop, Em.GetComponentData<RoomContent>(cabinet).Room);
        Assert.True(Em.HasComponent<PrefabInstanceId>(cabinet));
        Assert.True(Em.HasComponent<UnderConstruction>(cabinet));
        Assert.Equal(credits - 200, Credits);
        PixelCrushers.DialogueSystem.Lua.Run("AddWorker(\"Bob\")"); // a worker builds it
        StartedGame.FramesUntil(() => !Em.HasComponent<UnderConstruction>(cabinet), 900);

        Construction.StartModify();
        StartedGame.Frames(2);
        Construction.roomContentBuilder.OnRemoveButton(cabinet);
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(5);
        Assert.False(Em.Exists(cabinet));
        Assert.Equal(credits - 100, Credits);
    }

    [Fact]
    public void EquipmentAboveGroundAndContentOverContentAreRefused()
    {
        StartedGame.NewGame();
        var contents = Contents();

        Pick(Construction.ShowEquipmentMenu, "Cauldron");
        StartedGame.PointAt(2.2f, 1.2f); // the shop's floor, above ground
        Construction.roomContentBuilder.OnSelectButton();
        Assert.Equal(contents, Contents());
        Construction.CancelBuild();

        Pick(Construction.ShowShopMenu, "Shop Cabinet");
        StartedGame.PointAt(0.2f, 1.2f); // on the starting cabinet
        Construction.roomContentBuilder.OnSelectButton();
        Assert.Equal(contents, Contents());
        Construction.CancelBuild();

        StartedGame.Frames(2);
        Assert.Equal(contents, Contents());
    }
}
