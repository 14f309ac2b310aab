/*
 * Builds an ingredient tooltip for the alchemy view. Show reparents the popup, counts owned seed
 * artifacts that grow the ingredient, and sums its warehouse stock across the warehouse inventory
 * entities. It then lists live potions whose recipe inventory contains the ingredient, with a
 * processing suffix, writes all of this as rich text and applies the UI scale setting. Toggle
 * shows or hides the popup and reapplies the scale; Hide destroys it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public class IngredientPopupAlchemy : MonoBehaviour, IIngredientIconPopup
{
    public RectTransform rectTransform;
    public TextMeshProUGUI title;
    public TextMeshProUGUI contents;

    public void Show(Database.Ingredient ingredient, Vector3 position, Transform parent = null)
    {
        rectTransform.anchoredPosition = position;
		// With no parent given, the popup is attached to the alchemy view.
		if(parent == null) parent = GameManager.UIManager.alchemyView.transform;

		// Passing true keeps the world position reached through the anchoredPosition set above, so
		// those two steps depend on their order.
		rectTransform.SetParent(parent, true);

		title.SetText(ingredient.LocalizedName);

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        int ownedSeeds = 0;
		// Entries with a zero or negative count are skipped. The loop stops at the first artifact
		// whose prefab's SeedArtifact yields this ingredient, so only that entry's count is added.
		foreach (KeyValuePair<Guid, int> kvp in Artifacts.GetOwnedSeedArtifacts())
		{
			if (kvp.Value <= 0) continue;
			Entity entity = EntityPrefabManager.GetPrefab(kvp.Key);
            if (entityManager.GetComponentData<SeedArtifact>(entity).ResultIngredient == ingredient.Id)
            {
                ownedSeeds += kvp.Value;
                break;
            }
		}

        List<IngredientPopupAlchemyPotions> recipes = new List<IngredientPopupAlchemyPotions>();
		EntityQuery warehouseEntitiesQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().warehouseInventoriesQuery;
		// The entity array uses the Temp allocator and is disposed once the stock loop ends.
		NativeArray<Entity> warehouseEntities = warehouseEntitiesQuery.ToEntityArray(Allocator.Temp);
		int instocked = 0;
		foreach (Entity entity in warehouseEntities)
        {
            DynamicBuffer<InventoryUnit> items = entityManager.GetBuffer<InventoryUnit>(entity);
            foreach (InventoryUnit unit in items)
            {
                // Only units with this id, a positive stack and the Ingredient unit type add to
                // the stock; units of other types sharing the id are ignored.
                if (unit.ItemId == ingredient.Id && unit.StackCount > 0)
                {
                    if (unit.Type == InventoryUnitType.Ingredient)
                        instocked += unit.StackCount;
				}
            }
        }
		warehouseEntities.Dispose();

		Database.Ingredient thisIngredient = Database.GetItem<Database.Ingredient>(ingredient.Id);

		// Selects potion entities that have an inventory SKU and lack the Removed tag.
		EntityQueryDesc query = new()
            {
                All = new[] { ComponentType.ReadOnly<InventorySKU>(), ComponentType.ReadOnly<Potion>() },
                None = new[] { ComponentType.ReadOnly<Potion.Removed>() },
            };

            EntityQuery query_ = entityManager.CreateEntityQuery(query);
            NativeArray<Potion> potions = query_.ToComponentDataArray<Potion>(Allocator.Temp);
            foreach (Potion potion in potions)
            {
                // A potion's recipe inventory is found through its RecipeId. Each matching unit
                // adds an entry, so a recipe holding the ingredient twice with different
                // processing appears twice.
                Entity inventoryEntity = Inventory.Database.GetUnit(potion.RecipeId).entity;
                DynamicBuffer<InventoryUnit> items = entityManager.GetBuffer<InventoryUnit>(inventoryEntity);
                foreach (InventoryUnit item in items)
                {
                    if (item.ItemId == ingredient.Id)
                    {
                        string processes = "";
						// A suffix such as " (names)" is built only when the unit's processes
						// value is non-zero, so raw use shows the bare potion name.
						if (item.Processes.Value != 0)
                        {
							Ingredient ingredient_ = new Ingredient(item.ItemId, item.Processes);
                            processes = " (" + ingredient_.GetProcessNames() + ")";
						}
                        recipes.Add(new IngredientPopupAlchemyPotions(potion.Name.ToString(), processes));
					}
                }
            }
            potions.Dispose();
        query_.Dispose();

        contents.text = "<b>" + Localize.GetText("IngredientGroup_Seeds/Name") + ":</b> " + ownedSeeds + "\n";
        // A stock of zero is shown as "-" rather than a pluralized barrel count.
        contents.text += "<b>" + Localize.GetText("UI/Alchemy/InStock") + ":</b> " + (instocked > 0 ? Localize.Pluralize(instocked, "barrel") : "-") + "\n";
        if (recipes.Count > 0)
        {
            contents.text += "<b>" + Localize.GetText("Ledger/Ingredients/UsedIn") + "</b>\n";
            for (int i = 0; i < recipes.Count; i++)
                contents.text += recipes[i].GetText() + "\n";
        }

        // The setting is a percentage, so 120 becomes a scale of 1.2 on x and y, with z kept at 1.
        float scale = (float)GameManager.Settings.GetValue("Game/UIScale")/100f;
		transform.localScale = new Vector3(scale, scale, 1f);
	}

    public void Toggle(bool toggle)
    {
        gameObject.SetActive(toggle);
        float scale = (float)GameManager.Settings.GetValue("Game/UIScale") / 100f;
        transform.localScale = new Vector3(scale, scale, 1f);
    }    

	public void Hide()
    {
        Destroy(gameObject);
    }
}
