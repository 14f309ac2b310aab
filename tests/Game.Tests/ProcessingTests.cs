/*
 * Each test starts a new game, drops ingredients into the cauldron through Process, opens the
 * processing page for one of them and clicks its process buttons through their Unity Button
 * events, then checks the ingredient's processes, split and effects, which buttons are available,
 * and the recipe the cauldron ends with.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

[Collection("Game")]
public class ProcessingTests
{
    /// <summary>
    /// Builds a fresh Ingredient from the database id of the named item.
    /// </summary>
    static Ingredient Named(string name) => new Ingredient(Database.GetItem<Database.Ingredient>(name).Id);

    // Opens the alchemy view, drops the ingredients in the cauldron as AlchemyView.AcceptDrag does, and clicks the first one.
    static IngredientProcessingPage Process(params string[] names)
    {
        StartedGame.NewGame();
        var view = GameManager.UIManager.alchemyView;
        GameManager.UIManager.OnAlchemyButton();
        StartedGame.Frames(2);
        foreach (var name in names)
        {
            // Per ingredient, the icon is placed, then the ingredient added and the recipe
            // updated; the placed icons become the cauldron children clicked below, in drop order.
            view.PlaceIngredientIcon(Named(name), Vector2.zero);
            view.Cauldron.AddIngredient(Named(name));
            view.UpdateRecipe();
        }
        // Child 0 is the first dropped ingredient, so the page opens for it.
        view.cauldronOrigin.GetChild(0).GetComponent<DragStarter>().OnPointerClick(new PointerEventData(EventSystem.current));
        var page = view.ingredientList.processPage;
        Assert.True(page.gameObject.activeSelf);
        return page;
    }

    static void Click(IngredientProcessButton button)
    {
        button.GetComponent<Button>().onClick.Invoke();
        // Three frames let the process's animation finish before its result is read.
        StartedGame.Frames(3); // the process's animation
    }

    [Fact]
    public void ProcessingAnIngredientInTheCauldronChangesItsEffectsAndTheRecipe()
    {
        var page = Process("Mandrake", "Toadstool");
        Click(page.fermentButton);
        Click(page.splitRightButton);
        // Fermenting sets the ImpuritiesToStimulants process bit, and splitting right leaves Fire
        // and Stimulant as the effects.
        Assert.True(page.Ingredient.Processes.IsSet((int)IngredientProcessResult.ImpuritiesToStimulants));
        Assert.Equal(IngredientSplit.Right, page.Ingredient.GetSplit());
        Assert.Equal(new[] { PotionEffect.Fire, PotionEffect.Stimulant }, page.Ingredient.GetEffects(true));
        // Refine becomes available only once the ingredient is split, as the second test shows
        // when it is not.
        Assert.True(page.refineButton.GetComponent<Button>().interactable);
        Click(page.refineButton);
        page.OnFinishButton();

        var view = GameManager.UIManager.alchemyView;
        var mandrake = view.Cauldron.Recipe.Ingredients.Single(i => i.ItemId == Named("Mandrake").Id);
        // The processed Mandrake in the cauldron's recipe carries the same process bits as the
        // page's ingredient.
        Assert.Equal(page.Ingredient.Processes.Value, mandrake.Processes.Value);
        Assert.Equal(Database.GetItem<Database.PotionRecipe>("PotionOfVitality").Id, view.Cauldron.Recipe.RecipeId);
        Assert.Equal(2, view.Cauldron.Recipe.NumStimulants); // refined: the right half twice
        view.Hide();
    }

    [Fact]
    public void ProcessesAnIngredientCannotTakeAreDisabledAndLockedOnesHidden()
    {
        var page = Process("Sage", "Mandrake");
        static bool Enabled(IngredientProcessButton button) => button.GetComponent<Button>().interactable;
        Assert.False(Enabled(page.fermentButton)); // no Impurity
        Assert.True(Enabled(page.extractButton));
        Assert.False(Enabled(page.refineButton)); // not split
        Assert.False(page.infuseButton.gameObject.activeSelf); // IndustrialTech not researched

        var view = GameManager.UIManager.alchemyView;
        page.OnBackButton();
        // Child 1 is the second dropped ingredient, Mandrake; the same page object now shows it.
        view.cauldronOrigin.GetChild(1).GetComponent<DragStarter>().OnPointerClick(new PointerEventData(EventSystem.current));
        Assert.Equal(Named("Mandrake").Id, page.Ingredient.Id);
        Assert.False(Enabled(page.extractButton)); // no Stimulant
        Assert.True(Enabled(page.fermentButton));
        page.OnBackButton();
        view.Hide();
    }
}
