/*
 * Modal panel listing every potion recipe, grouped into one category per active main effect and
 * sorted by that effect's localized name. Availability comes from ingredients in stock plus those
 * grown from owned seed artifacts: the union of their effects decides which rows are clickable.
 * Clicking a row asks AutoAlchemist for ingredients, puts them into the alchemy view's cauldron
 * and recipe, and closes the panel. Rows, categories and the panel itself are addressable
 * instances released in Hide.
 */
using UnityEngine;
using Unity.Entities;
using Zallelia.Dbtool;
using System.Collections.Generic;
using System;
using Unity.Transforms;
using System.Linq;
using Unity.Mathematics;
using UnityEngine.AddressableAssets;

public class AlchemyRecipeCollectionPanel : MonoBehaviour
{
    public Transform layout;
    public AssetReference categoryPrefab;
    public AssetReference elementPrefab;

    public bool IsVisible { get; private set; }

    /// <summary>
    /// Filled by InitializeList and reused by OnRecipeButtonClick to pick ingredients.
    /// </summary>
    HashSet<Guid> _availableIngredients;

    public void Show()
    {
        // The dimmer, fade, sound and processing reset run only when the panel was hidden; the
        // list is built on every call.
        if (!IsVisible)
        {
            IsVisible = true;
            GameManager.UIManager.ShowModalDimmer(true, false);

            GetComponent<PanelFader>().Show(true);
            // Drops processed versions held by the ingredient list.
            GameManager.UIManager.alchemyView.ingredientList.ResetProcessing();

            AudioManager.PlayAudio("ui_recipe_menu_window_open");
        }

        InitializeList();
    }

    public void Hide()
    {
        if (IsVisible)
        {
            IsVisible = false;
            AudioManager.PlayAudio("ui_recipe_menu_window_close");

            GameManager.UIManager.ShowModalDimmer(false, false);
            // Row and category instances are released only after the fade-out callback runs.
            GetComponent<PanelFader>().Show(false, () =>
            {
                foreach (Transform category in layout)
                {
                    foreach (Transform element in category)
                    {
                        Addressables.ReleaseInstance(element.gameObject);
                    }

                    Addressables.ReleaseInstance(category.gameObject);
                }
            });
        }
        
        // Releases the panel's own instance whether or not it was visible.
        Addressables.ReleaseInstance(gameObject);
    }

    public void InitializeList()
    {
        var effects = new List<PotionEffect>();
        foreach (PotionEffect category in Enum.GetValues(typeof(PotionEffect)))
        {
            // Only active effects get a category.
            if (category.IsActiveEffect())
            {
                effects.Add(category);
            }
        }

        // Sort by localized names
        effects.Sort((a, b) => a.GetLocalizedName().CompareTo(b.GetLocalizedName()));

        // Get available effects
        var availableEffects = new HashSet<PotionEffect>();

        // Stock ingredients first, then each owned seed's resulting ingredient is added.
        _availableIngredients = Inventory.GetIngredientsInStock();

        var entityManager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        foreach (var seed in Artifacts.GetOwnedSeedArtifacts())
        {
            var seedEntity = EntityPrefabManager.GetPrefab(seed.Key);
            var artifact = entityManager.GetComponentData<SeedArtifact>(seedEntity);

            _availableIngredients.Add(artifact.ResultIngredient);
        }

        // An effect is available if any available ingredient has it.
        foreach(var ingr in _availableIngredients)
        {
            var ingredient = Database.GetItem<Database.Ingredient>(ingr);
            foreach(var effect in ingredient.Effects)
            {
                availableEffects.Add(effect);
            }
        }

        var products = GameManager.UIManager.ledgerPanel.productsPanel.GetAllPotions(false);

        foreach(var effect in effects)
        {
            AddCategory(effect, availableEffects, products);
        }
    }

    public void AddCategory(PotionEffect mainEffect, HashSet<PotionEffect> availableEffects, List<LedgerProductsData> products)
    {
        var category = Addressables.InstantiateAsync(categoryPrefab).WaitForCompletion().transform;
        category.SetParent(layout, false);

        // Recipes for this main effect, ordered by element value.
        var recipes = Database.GetItems<Database.PotionRecipe>().Where(r => r.Effect == mainEffect).OrderBy(r => r.Element);

        foreach(var recipe in recipes)
        {
            var elem = Addressables.InstantiateAsync(elementPrefab).WaitForCompletion().GetComponent<AlchemyRecipeCollectionElement>();
            elem.transform.SetParent(category, false);

            var producedPotions = new List<LedgerProductsData>();

            var entityManager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
            // Every ledger potion is checked per recipe and kept when its base recipe id matches
            // this one.
            foreach(var product in products)
            {
                var entity = Inventory.Database.GetUnit(product.id).entity;
                var potion = entityManager.GetComponentData<Potion>(entity);
                if(potion.BaseRecipeId == recipe.Id)
                {
                    producedPotions.Add(product);
                }
            }

            elem.Initialize(recipe, availableEffects, producedPotions, OnRecipeButtonClick);
        }
    }

    public void OnRecipeButtonClick(Guid id)
    {
        var auto = new AutoAlchemist();
        var ingredients = auto.FindIngredients(id, _availableIngredients);

        // No ingredient set found: the current recipe is untouched and the panel stays open.
        if (ingredients.Count == 0)
        {
            return;
        }

        var alchemyView = GameManager.UIManager.alchemyView;

        // Clears the current recipe before the new ingredients are placed.
        alchemyView.ResetRecipe(false);

        foreach (var ingredient in ingredients)
        {
            // Registers each ingredient as processed so the list shows and drags that version.
            alchemyView.ingredientList.SetProcessing(ingredient);

            // Place ingredients in the cauldron and the crafting recipe
            float2 pos = UnityEngine.Random.insideUnitCircle * alchemyView.cauldronRadius;
            alchemyView.PlaceIngredientIcon(ingredient, pos);
            alchemyView.Cauldron.AddIngredient(ingredient, pos);
        }

        alchemyView.UpdateRecipe();

        // Closes and releases the panel once the recipe is set up.
        Hide();
    }
}
