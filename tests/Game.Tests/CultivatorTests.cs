using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("Game")]
public class CultivatorTests
{
    static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;
    static ConstructionManager Construction => GameManager.ConstructionManager;

    static void PointAt(float x, float y)
    {
        var screen = Camera.main.WorldToScreenPoint(new Vector3(x, y, 0));
        typeof(InputControl<Vector2>).GetField("State", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(Mouse.current.position, new Vector2(screen.x, screen.y));
        StartedGame.Frames(2);
    }

    [Fact]
    public void AHerbBoxPlantedWithASeedHarvestsIntoTheWarehouse()
    {
        StartedGame.NewGame();
        Lua.Run("AddArtifact(\"Seed_Mandrake\", 1, 0)");
        Lua.Run("AddWorker(\"Gail\", \"Worker Ash\", {0, 0, 0, 1, 1, 1})"); // a gardener builds, plants and harvests
        Construction.StartModify();
        Construction.ShowEquipmentMenu();
        Object.FindObjectsOfType<RoomContentPickerElement>().Single(e => e.title.text.StartsWith("Herb Box")).OnButtonClick();
        PointAt(14.2f, -5.1f); // its bottom left on the production floor at (13, -6)
        Construction.roomContentBuilder.OnSelectButton();
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);
        var box = Em.CreateEntityQuery(typeof(Cultivator)).ToEntityArray(Allocator.Temp).Single();
        StartedGame.FramesUntil(() => !Em.HasComponent<UnderConstruction>(box), 900);

        var seed = Em.CreateEntityQuery(typeof(SeedArtifact), typeof(EntityPrefab), typeof(Prefab)).ToComponentDataArray<EntityPrefab>(Allocator.Temp)[0].Id;
        var mandrake = Database.GetItem<Database.Ingredient>("Mandrake").Id;
        var time = Object.FindObjectOfType<TimePanel>();
        for (int i = 0; i < 3; i++) { time.OnFastForwardButton(); StartedGame.Frames(2); } // 8X
        Cultivator.ChangeIngredient(box, mandrake, seed);
        Assert.Equal(0, Lua.Run("return GetArtifactAmount(\"Seed_Mandrake\")").AsInt); // planted, still owned
        var warehouse = Em.CreateEntityQuery(typeof(Inventory.WarehouseInventory)).ToEntityArray(Allocator.Temp);
        var unit = InventoryUnit.MakeIngredient(mandrake);
        var stocked = Inventory.GetNumUnitsInInventories(unit, warehouse);
        StartedGame.FramesUntil(() => Em.GetComponentData<MultiPhaseEquipment>(box).Phase == 2, 400); // planted, growing
        StartedGame.FramesUntil(() => Inventory.GetNumUnitsInInventories(unit, warehouse) > stocked, 600); // harvested, carried to the warehouse
        time.OnNormalSpeedButton();
    }
}
