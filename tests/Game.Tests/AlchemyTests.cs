using System.Linq;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class AlchemyTests
{
    static Ingredient Named(string name) => new Ingredient(Database.GetItem<Database.Ingredient>(name).Id);

    // What a drop into the cauldron does (AlchemyView.AcceptDrag): the icon placed, the ingredient added, the recipe updated.
    static void Drop(AlchemyView view, string name)
    {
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
        Assert.Equal(2, manager.GetBuffer<InventoryUnit>(Inventory.Database.GetUnit(potion.RecipeId).entity).Length);
        Assert.Equal(points - GameManager.Config.alchemy.finalizeProductTPCost, GameManager.Instance.GetGameState().GetTycoonPoints());
        Assert.False(view.IsVisible);
    }
}
