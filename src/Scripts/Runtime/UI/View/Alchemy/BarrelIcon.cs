/*
 * Sets a barrel's sprite and tooltip from an inventory item, choosing the icon key by the item's
 * type.
 */
using Unity.Entities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BarrelIcon : MonoBehaviour
{
	private SpriteRenderer _icon;

	private void Awake()
	{
		// Expects a child named Icon that has a SpriteRenderer.
		_icon = transform.Find("Icon").GetComponent<SpriteRenderer>();
	}

	public void SetItem(InventoryUnit item)
	{
		// Potions build their key from the category in their ECS Potion component. Ingredients use
		// their name, with a _Processed suffix when any processing is recorded.
		if (item.ItemType == InventoryItemType.Potion)
		{
			var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
			var potionEntity = Inventory.Database.GetUnit(item.ItemId).entity;
			var recipe = manager.GetComponentData<Potion>(potionEntity);
			
			_icon.sprite = GameManager.UIManager.IconRegistry.GetBarrelIcon($"Department_{recipe.Category}");
		}
		else
		{
			var name = Database.GetItem<Database.Ingredient>(item.ItemId).IngredientName;
			if (item.Processes.Value != 0)
			{
				_icon.sprite = GameManager.UIManager.IconRegistry.GetBarrelIcon($"{name}_Processed");
			}
			else
			{
				_icon.sprite = GameManager.UIManager.IconRegistry.GetBarrelIcon(name);
			}
		}

		var tooltip = GetComponent<Tooltip>();
		tooltip.SetText(item.GetDescription(true));
	}

}
