/*
 * Exercises the alchemy view end to end: dropped ingredients pick a recipe, the product view names
 * and launches it as a player potion entity, and later edits update, relaunch or refuse it. Drop
 * replays the steps a drag performs, so the view's recipe state matches what the player would see.
 * Each test reads its results back from the ECS world and the game state, and checks tycoon point
 * costs against the config values.
 */
using System.Linq;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class AlchemyTests
{
    /// <summary>
    /// Looks the ingredient up by its database name and wraps its item id; each call makes a new
    /// value, so the comparisons below go by Id.
    /// </summary>
    static Ingredient Named(string name) => new Ingredient(Database.GetItem<Database.Ingredient>(name).Id);

    // What a drop into the cauldron does (AlchemyView.AcceptDrag): the icon placed, the ingredient added, the recipe updated.
    internal static void Drop(AlchemyView view, string name)
    {
        // The cauldron must accept the ingredient first; a refused drop fails the test here
        // instead of being added anyway.
        Assert.True(view.Cauldron.CheckDragDrop(Named(name), out _));
        view.PlaceIngredientIcon(Named(name), Vector2.zero);
        view.Cauldron.AddIngredient(Named(name));
        view.UpdateRecipe();
    }

    [Fact]
    public void ADesignedPotionBecomesAPlayerProductWithItsRecipe()
    {
        StartedGame.NewGame();
        var view = GameManager.UIManager.alchemyView;
        GameManager.UIManager.OnAlchemyButton();
        StartedGame.Frames(2);
        Assert.True(view.IsVisible);

        Drop(view, "Mandrake");
        Drop(view, "Toadstool");
        Assert.Equal(Database.GetItem<Database.PotionRecipe>("PotionOfVitality").Id, view.Cauldron.Recipe.RecipeId);
        Assert.True(view.finishButton.interactable);

        // Points are read before finishing so that the finalize cost can be checked against the
        // difference.
        var points = GameManager.Instance.GetGameState().GetTycoonPoints();
        view.OnFinishRecipe();
        var product = view.productView;
        Assert.True(product.IsVisible);
        product.potionNameInput.text = "Vigor";
        product.OnFinishButton();
        product.confirmDialog.OnConfirmButton();
        StartedGame.Frames(2);

        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = manager.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct));
        var potions = query.ToEntityArray(Unity.Collections.Allocator.Temp);
        Assert.Single(potions);
        var potion = manager.GetComponentData<Potion>(potions[0]);
        Assert.Equal("Vigor", potion.Name.ToString());
        // The recipe's unit entity holds one inventory entry per ingredient: two for Mandrake and
        // Toadstool here, three after Sage is added below.
        Assert.Equal(2, manager.GetBuffer<InventoryUnit>(Inventory.Database.GetUnit(potion.RecipeId).entity).Length);
        Assert.Equal(points - GameManager.Config.alchemy.finalizeProductTPCost, GameManager.Instance.GetGameState().GetTycoonPoints());
        Assert.False(view.IsVisible);

        // loaded again (what the potion picker's choice calls), a third ingredient added, and updated
        StartedGame.Frames(30);
        GameManager.UIManager.OnAlchemyButton();
        StartedGame.Frames(2);
        // The earlier potion is loaded by its id, so the following drop and finish edit it instead
        // of designing a new one.
        view.LoadPotion(potion.Id);
        Drop(view, "Sage");
        view.OnFinishRecipe();
        product.OnFinishButton();
        product.confirmDialog.OnConfirmButton();
        StartedGame.Frames(2);
        // There is still a single player potion, because the update changed the existing entity;
        // that is why potions[0] is read again.
        Assert.Single(query.ToEntityArray(Unity.Collections.Allocator.Temp));
        potion = manager.GetComponentData<Potion>(potions[0]);
        Assert.Equal(3, manager.GetBuffer<InventoryUnit>(Inventory.Database.GetUnit(potion.RecipeId).entity).Length);
        // Both charges stack: with, say, 100 points, a finalize cost of 10 and an update cost of
        // 5, the player ends at 85.
        Assert.Equal(points - GameManager.Config.alchemy.finalizeProductTPCost - GameManager.Config.alchemy.productUpdateTPCost, GameManager.Instance.GetGameState().GetTycoonPoints());
    }

    [Fact]
    public void ARecipePickedInTheCollectionFillsTheCauldronWithIngredientsInStock()
    {
        StartedGame.NewGame();
        // One Mandrake and one Toadstool are put in stock, the ingredients the Vitality recipe is
        // matched with in the first test.
        PixelCrushers.DialogueSystem.Lua.Run("MakeIngredients(\"Mandrake\", \"\", 1) MakeIngredients(\"Toadstool\", \"\", 1)");
        var view = GameManager.UIManager.alchemyView;
        GameManager.UIManager.OnAlchemyButton();
        StartedGame.Frames(2);
        view.OnRecipeCollectionButton();
        var panel = GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<AlchemyRecipeCollectionPanel>();
        var vitality = Database.GetItem<Database.PotionRecipe>("PotionOfVitality");
        // Single fails unless exactly one element's name contains the localized recipe name.
        var element = panel.layout.GetComponentsInChildren<AlchemyRecipeCollectionElement>().Single(e => e.recipeName.text.Contains(vitality.LocalizedName));
        Assert.True(element.button.interactable); // its effect and element are in stock
        element.button.onClick.Invoke(); // AutoAlchemist finds the ingredients
        StartedGame.Frames(2);

        Assert.Equal(vitality.Id, view.Cauldron.Recipe.RecipeId);
        // Both id lists are sorted, so the check ignores the order in which the ingredients were
        // placed.
        Assert.Equal(new[] { Named("Mandrake").Id, Named("Toadstool").Id }.OrderBy(id => id), view.Cauldron.Recipe.Ingredients.Select(i => i.ItemId).OrderBy(id => id)); // one of each
        // Picking a recipe closes the collection panel.
        Assert.Null(GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<AlchemyRecipeCollectionPanel>());
        view.Hide();
    }

    [Fact]
    public void APotionUpdatedAtAnotherPriceSegmentIsRelaunchedForItsCratesInStock()
    {
        StartedGame.NewGame();
        var potion = StorageTests.Designed("Vigor");
        PixelCrushers.DialogueSystem.Lua.Run("MakePotions(\"Vigor\", 5)"); // a full warehouse would start the storage tutorial (TM_12A)
        StartedGame.Frames(2);
        var view = GameManager.UIManager.alchemyView;
        GameManager.UIManager.OnAlchemyButton();
        StartedGame.Frames(2);
        view.LoadPotion(potion.Id);
        view.OnFinishRecipe();
        var product = view.productView;
        // The slider is set directly on its Slider component; points are read after it so that
        // only the relaunch charge is measured.
        product.priceSlider.GetComponent<UnityEngine.UI.Slider>().value = 3; // from Bulk to Regular
        var points = GameManager.Instance.GetGameState().GetTycoonPoints();
        product.OnFinishButton();
        // The relaunch cost is the per-crate cost times the five crates made above, rounded: 4 per
        // crate would give 20.
        var cost = Utils.RoundToInt(GameManager.Config.alchemy.productRelaunchTPCostPerCrate * 5);
        // The confirmation text carries both the per-crate cost and the total, formatted from the
        // same localization key.
        Assert.Equal(Localize.FormatText("UI/ProductCreation/Confirm/RelaunchProduct", GameManager.Config.alchemy.productRelaunchTPCostPerCrate, cost), product.confirmDialog.Details);
        product.confirmDialog.OnConfirmButton();
        StartedGame.Frames(2);

        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // The potion is read from the entity of its inventory unit, found by its id.
        var relaunched = manager.GetComponentData<Potion>(Inventory.Database.GetUnit(potion.Id).entity);
        Assert.Equal(PriceSegment.Regular, relaunched.PriceRange);
        Assert.Equal(Potion.UpdateType.Relaunch, relaunched.ProductUpdateType);
        Assert.Equal(points - cost, GameManager.Instance.GetGameState().GetTycoonPoints());
    }

    // A second potion on a recipe the player already sells: the launch asks first, in its own words; Yes launches it too.
    [Fact]
    public void ASecondPotionOfARecipeAlreadySoldIsLaunchedAfterItsQuestion()
    {
        StartedGame.NewGame();
        StorageTests.Designed("Vigor");
        var view = GameManager.UIManager.alchemyView;
        GameManager.UIManager.OnAlchemyButton();
        StartedGame.Frames(2);
        Drop(view, "Mandrake");
        Drop(view, "Toadstool");
        Drop(view, "Sage");
        view.OnFinishRecipe();
        var product = view.productView;
        product.potionNameInput.text = "Vigor Plus";
        product.OnFinishButton();
        // The expected text is the English wording, so this check depends on the loaded language.
        Assert.Equal("You already sell a potion of this recipe. Launch another one?", product.confirmDialog.Details);
        // This first confirmation answers the question; the dialog then asks about the launch
        // cost.
        product.confirmDialog.OnConfirmButton();
        product.confirmDialog.OnConfirmButton(); // the launch's cost
        StartedGame.Frames(2);
        // Two player potions: the first design and the new one.
        Assert.Equal(2, PlayerPotions());
    }

    /// <summary>
    /// Requiring PlayerProduct keeps potions such as the bare rival entity below out of the count.
    /// </summary>
    static int PlayerPotions() => World.DefaultGameObjectInjectionWorld.EntityManager.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).CalculateEntityCount();

    [Fact]
    public void TheCauldronAndTheProductViewRefuseWhatTheRulesForbid()
    {
        StartedGame.NewGame();
        var view = GameManager.UIManager.alchemyView;
        PixelCrushers.DialogueSystem.Lua.Run("OpenAlchemy(2)"); // the game's Lua command
        StartedGame.Frames(2);

        Drop(view, "Mandrake");
        // A second Mandrake is refused, and the reason given is the localized duplicate-ingredient
        // text.
        Assert.False(view.Cauldron.CheckDragDrop(Named("Mandrake"), out var reason));
        Assert.Equal(Localize.GetText("UI/Alchemy/IngredientExists"), reason);
        Assert.False(view.finishButton.interactable); // fewer than minRecipeIngredients
        Drop(view, "Toadstool");
        Drop(view, "Sage");
        // With three ingredients in, a fourth is refused for lack of AP.
        Assert.False(view.Cauldron.CheckDragDrop(Named("Puffball"), out reason));
        Assert.Equal(Localize.GetText("UI/Alchemy/NotEnoughAP"), reason);

        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var rival = manager.CreateEntity(typeof(Potion)); // a rival's potion by its name alone
        manager.SetComponentData(rival, new Potion { Name = "Rival Brew" });
        var before = PlayerPotions();
        view.OnFinishRecipe();
        var product = view.productView;
        // An empty name is refused without a prompt, so the confirm canvas stays closed.
        product.potionNameInput.text = "";
        product.OnFinishButton();
        Assert.False(product.confirmCanvas.activeSelf);
        // A name already held by another Potion entity asks for a change, and confirming that
        // message creates nothing.
        product.potionNameInput.text = "Rival Brew";
        product.OnFinishButton();
        Assert.Equal(Localize.GetText("UI/ProductCreation/ChangeName"), product.confirmDialog.Details);
        product.confirmDialog.OnConfirmButton();
        Assert.Equal(before, PlayerPotions());
        product.OnCancelButton();

        var state = GameManager.Instance.GetGameState();
        // Taking away every point leaves zero, and the state is set back with SetGameState before
        // the view is finished again.
        state.ChangeTycoonPoints(-state.GetTycoonPoints());
        GameManager.Instance.SetGameState(state);
        view.OnFinishRecipe();
        // With no points, the product view's finish button is disabled.
        Assert.False(product.finishButton.interactable);
        product.OnCancelButton();
        view.Hide();
        manager.DestroyEntity(rival); // before the shop's next frame ranks it
    }
}
