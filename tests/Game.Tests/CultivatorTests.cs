using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so they take turns on the one default world
/// and GameManager.
/// </summary>
[Collection("Game")]
public class CultivatorTests
{
    static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;
    static ConstructionManager Construction => GameManager.ConstructionManager;


    // The content picker's item clicked and put down with its bottom left on the production floor at (x - 1, -6)
    // (or on the floor below the given height).
    internal static void Place(System.Action menu, string name, float x, float y = -5.1f)
    {
        menu();
        // The menu gets two frames before its picker elements are searched.
        StartedGame.Frames(2);
        // Single throws when no title, or more than one, starts with the name, so a prefix shared
        // by two items fails here.
        Object.FindObjectsOfType<RoomContentPickerElement>().Single(e => e.title.text.StartsWith(name)).OnButtonClick();
        StartedGame.PointAt(x, y);
        Construction.roomContentBuilder.OnSelectButton();
    }

    // The herb box's panel, shown by hovering it: the ingredient shown clicked lists the seeds at hand; the Mandrake seeds
    // clicked, and the mouse leaves.
    static void PlantMandrake(Entity box)
    {
        StartedGame.Hover<CultivatorPanel>(box).OnClick();
        var selection = Object.FindObjectOfType<SelectionPanel>();
        selection.OnElementSelected(2, null); // what the choose element's click hands on (its autoHide would close the list at once)
        // The "(1)" matches the one seed the tests add, and clicking it must log no error.
        Assert.Empty(QuestTests.ErrorsLogged(selection.GetComponentsInChildren<CultivatorIngredientListElement>().Single(e => e.ingredientName.text == "Mandrake (1)").OnClick));
        StartedGame.Trigger(box).OnHover(false);
    }

    [Fact]
    public void AHerbBoxPlantedWithASeedHarvestsIntoTheWarehouse()
    {
        StartedGame.NewGame();
        Lua.Run("AddArtifact(\"Seed_Mandrake\", 1, 0) MakeIngredients(\"Toadstool\", \"\", 1)"); // the never opened ledger lists a stocked ingredient
        Lua.Run("AddWorker(\"Gail\", \"Worker Ash\", {0, 0, 0, 1, 1, 1})"); // a gardener builds, plants and harvests
        Construction.StartModify();
        Place(Construction.ShowEquipmentMenu, "Herb Box", 14.2f);
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);
        // Exactly one cultivator is expected; a second placed box would make Single throw.
        var box = Em.CreateEntityQuery(typeof(Cultivator)).ToEntityArray(Allocator.Temp).Single();
        StartedGame.FramesUntil(() => !Em.HasComponent<UnderConstruction>(box), 900);

        var mandrake = Database.GetItem<Database.Ingredient>("Mandrake").Id;
        var time = Object.FindObjectOfType<TimePanel>();
        for (int i = 0; i < 3; i++) { time.OnFastForwardButton(); StartedGame.Frames(2); } // 8X
        PlantMandrake(box);
        Assert.Equal(mandrake, Em.GetComponentData<MultiPhaseEquipment>(box).ItemId);
        Assert.Equal(0, Lua.Run("return GetArtifactAmount(\"Seed_Mandrake\")").AsInt); // planted, still owned
        var warehouse = Em.CreateEntityQuery(typeof(Inventory.WarehouseInventory)).ToEntityArray(Allocator.Temp);
        var unit = InventoryUnit.MakeIngredient(mandrake);
        // Mandrake already in the warehouses is counted first, so the wait below needs a rise over
        // it, not a fixed amount.
        var stocked = Inventory.GetNumUnitsInInventories(unit, warehouse);
        StartedGame.FramesUntil(() => Em.GetComponentData<MultiPhaseEquipment>(box).Phase == 2, 400); // planted, growing
        StartedGame.FramesUntil(() => Inventory.GetNumUnitsInInventories(unit, warehouse) > stocked, 600); // harvested, carried to the warehouse
        // Back to 1X for whatever runs next in the shared game.
        time.OnNormalSpeedButton();
    }

    [Fact]
    public void ASpeedPotionInAVaporizerShortensTheGrowingOfItsRoomsHerbBox()
    {
        StartedGame.NewGame();
        Lua.Run("AddArtifact(\"Seed_Mandrake\", 1, 0) AddArtifact(\"PotionVaporizer\", 1, 1)");
        Lua.Run("AddWorker(\"Gail\", \"Worker Ash\", {0, 0, 0, 1, 1, 1})");
        Construction.StartModify();
        Place(Construction.ShowEquipmentMenu, "Herb Box", 14.2f);
        Place(Construction.ShowArtifactsMenu, "Potion Vaporizer", 16.2f); // beside it, in the same room
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);
        var box = Em.CreateEntityQuery(typeof(Cultivator)).ToEntityArray(Allocator.Temp).Single();
        var vaporizer = Em.CreateEntityQuery(typeof(PotionVaporizer)).ToEntityArray(Allocator.Temp).Single();
        StartedGame.FramesUntil(() => !Em.HasComponent<UnderConstruction>(box), 900);

        // a speed potion designed (Puffball alone makes the Speed Potion's base)
        var view = GameManager.UIManager.alchemyView;
        GameManager.UIManager.OnAlchemyButton();
        StartedGame.Frames(2);
        var puffball = new Ingredient(Database.GetItem<Database.Ingredient>("Puffball").Id);
        // Two Puffballs, each placed as an icon, added to the cauldron and followed by a recipe
        // update.
        for (int i = 0; i < 2; i++)
        {
            view.PlaceIngredientIcon(puffball, Vector2.zero);
            view.Cauldron.AddIngredient(puffball);
            view.UpdateRecipe();
        }
        view.OnFinishRecipe();
        view.productView.potionNameInput.text = "Quick";
        view.productView.OnFinishButton();
        view.productView.confirmDialog.OnConfirmButton();
        StartedGame.Frames(2);
        // The designed potion must be the only potion that is also a player product.
        var quick = Em.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).ToComponentDataArray<Potion>(Allocator.Temp).Single();

        // the vaporizer's panel, shown by hovering it: its select button opens the potion picker; the potion clicked
        var panel = StartedGame.Hover<PotionVaporizerPanel>(vaporizer);
        panel.OnButtonClicked();
        Object.FindObjectOfType<CabinetPotionPicker>().GetComponentsInChildren<CabinetListElement>().Single(e => e.productName.text == "Quick").button.onClick.Invoke();
        StartedGame.Trigger(vaporizer).OnHover(false); // the mouse leaves it
        StartedGame.Frames(2);
        // Compared to three decimal places.
        Assert.Equal(quick.Potency * 10f, Em.GetComponentData<PotionVaporizer>(vaporizer).GrowthRateBonus, 3); // 14%

        var time = Object.FindObjectOfType<TimePanel>();
        for (int i = 0; i < 3; i++) { time.OnFastForwardButton(); StartedGame.Frames(2); } // 8X
        PlantMandrake(box);
        StartedGame.FramesUntil(() => Em.GetComponentData<MultiPhaseEquipment>(box).Phase == 1, 400);
        // 4 blocks less 14% is 3.44, which leaves 3 whole blocks.
        Assert.Equal(3, Em.GetBuffer<Equipment.ProcessingBlock>(box).Length); // growing: 4 blocks less 14%
        time.OnNormalSpeedButton();
    }
}
