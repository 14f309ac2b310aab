/*
 * Builds one toggle row per offered seed, showing the resulting ingredient's name, price and icon.
 * It keeps two Lua variables in step with the toggles: the table of picked seed ids and their
 * total cost. Initialize restores earlier picks from that table without firing listeners, then
 * calls UpdateCost once. Each toggle change recomputes both variables and asks the Dialogue System
 * to refresh its responses, so response conditions see the new totals.
 */
using Language.Lua;
using PixelCrushers.DialogueSystem;
using System;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class IngredientTradeLayout : MonoBehaviour
{
	private Toggle[] _toggles;
	private string[] _ingredientIds;
	private int[] _costs;

	public AssetReference elementPrefab;

	public void Initialize(string[] ingredientIds, string[] costs)
	{
		_ingredientIds = ingredientIds;
		_costs = new int[ingredientIds.Length];
		_toggles = new Toggle[ingredientIds.Length];

		var em = World.DefaultGameObjectInjectionWorld.EntityManager;
		var pickedIngredients = DialogueLua.GetVariable("IngredientTraderPickedItems").AsTable;
		var prevPickedIngredients = new HashSet<string>();

		if (pickedIngredients != null && pickedIngredients.Count > 0)
        {
			foreach (var obj in pickedIngredients.Values)
            {
				if (obj is string strId)
				{
					prevPickedIngredients.Add(strId);
				}
			}
		}

		var discoveredVariants = Artifacts.GetOwnedSeedArtifacts();

		for (int i = 0; i < ingredientIds.Length; ++i)
        {
			var go = Addressables.InstantiateAsync(elementPrefab).WaitForCompletion();
			go.transform.SetParent(transform, false);
			var seedEntity = EntityPrefabManager.GetPrefab(ingredientIds[i]);
			var ingredientId = em.GetComponentData<SeedArtifact>(seedEntity).ResultIngredient;
			var itemDs = Database.GetItem<Database.Ingredient>(ingredientId);

			// costs must have at least as many items as ingredientIds; a cost that fails to parse
			// leaves 0 for that row.
			int.TryParse(costs[i], out _costs[i]);

			var txt = go.transform.Find("Title").GetComponent<TMPro.TextMeshProUGUI>();
			var costText = Localize.FormatCredits(_costs[i]);

			txt.text = itemDs.LocalizedName + "\n" + costText;

			var obtainedBtn = go.GetComponentInChildren<IngredientIcon>();

			var variantId = em.GetComponentData<EntityPrefab>(seedEntity).Id;

			// A seed variant the player does not yet own gets the unlock tooltip instead of the
			// normal one.
			if (!discoveredVariants.ContainsKey(variantId))
			{
				obtainedBtn.EnableUnlockTooltip(true);
			}
			else
			{
				obtainedBtn.EnableTooltip(true);
			}

			obtainedBtn.EnableIngredientTooltips(true);
			obtainedBtn.SetIngredient(new Ingredient(ingredientId, Array.Empty<IngredientProcessResult>()), IngredientGroupIconState.Normal);

			_toggles[i] = go.transform.Find("Toggle").GetComponent<Toggle>();
			_toggles[i].SetIsOnWithoutNotify(prevPickedIngredients.Contains(ingredientIds[i]));
			var index = i;
			_toggles[i].onValueChanged.AddListener((value) => OnToggle(index, value));
		}

		UpdateCost();
	}

	private void OnDestroy()
	{
		foreach (Transform child in transform)
		{
			Addressables.ReleaseInstance(child.gameObject);
		}
	}

	private void OnToggle(int index, bool isOn)
	{
		UpdateCost();
	}

	/// <summary>
	/// Sums the costs of the rows whose toggles are on; for example, costs 10, 20 and 30 with the
	/// first and third on give 40, plus a table holding those two ids.
	/// </summary>
	void UpdateCost()
	{
		int value = 0;
		var pickedIngredients = new LuaTable();

		for (int i = 0; i < _ingredientIds.Length; ++i)
		{
			if (_toggles[i].isOn)
			{
				pickedIngredients.AddValue(new LuaString(_ingredientIds[i]));
				value += _costs[i];
			}
		}

		DialogueLua.SetVariable("IngredientTraderPickedItems", pickedIngredients);
		DialogueLua.SetVariable("IngredientTraderPickedItemsCost", value);

		DialogueManager.UpdateResponses();
	}
}
