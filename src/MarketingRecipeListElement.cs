/*
 * Shows one recipe row. A Guid.Empty selection gives a "None" row. Any other id shows the recipe's
 * name plus the localized tag of the first ProductDemand, on the ProductModifiers singleton
 * entity, whose base recipe matches.
 */
using System;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public class MarketingRecipeListElement : MonoBehaviour, ISelectionElement
{
    public Guid RecipeId { get; set; }
    public TextMeshProUGUI recipeName;
    public TextMeshProUGUI detailsText;

    public bool Initialized { get; set; }
    public Action<ISelectionElement> OnSelected { get; set; }

    public GameObject GetGameObject() => gameObject;

    public void Initialize(SelectionPanel panel, object data)
    {
        Initialized = true;

        // The cast unboxes, so the selection data passed in must be a boxed Guid.
        RecipeId = (Guid)data;
        if (RecipeId == Guid.Empty)
        {
            recipeName.text = Localize.GetText("CabinetPanel/None");
            detailsText.text = "";
        }
        else
        {
            Database.PotionRecipe recipe = Database.GetItem<Database.PotionRecipe>(RecipeId);
            recipeName.text = recipe.LocalizedNameWithIcons;

            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            Entity productAndModifiers = GameManager.Singletons.GetEntity<ProductModifiers>();
            DynamicBuffer<ProductDemand> demands = entityManager.GetBuffer<ProductDemand>(productAndModifiers);
            // Only the first matching demand is used. If none matches, detailsText keeps whatever
            // text it already had.
            foreach (var demand in demands)
                if (demand.BaseRecipeId == RecipeId)
                {
                    detailsText.text = Localize.GetText("PotionAttribute/" + demand.DemandTag.ToString());
                    break;
                }
        }
    }

    public void OnClick()
    {
        OnSelected?.Invoke(this);
    }
}
