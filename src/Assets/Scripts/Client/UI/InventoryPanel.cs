/*
 * Shows a text panel above a world object that lists the contents of each inventory attached to
 * the panel's entity. Show caches the target's 2D collider, which UpdatePosition reads, so Show
 * must run first. UpdateContents rebuilds the text when an update is already pending or when any
 * inventory holder changed this frame. Each inventory's units are merged into stacks, grouped into
 * potion, mixture and ingredient sections, and joined with dashed separators.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Inventory;
using TMPro;
using Unity.Entities;
using UnityEngine;

public class InventoryPanel : EntityUIPanel
{
	public TextMeshProUGUI text;
	private BoxCollider2D _collider;

	public override void Show(Entity owner, GameObject targetObject, Transform parent)
	{
		base.Show(owner, targetObject, parent);
		GameManager.Tutorial.SetBarkGraphicState("TB_04B.1", 1); 
		GameManager.Tutorial.EnableNextButton("TB_04B.1");
		_collider = targetObject.GetComponent<BoxCollider2D>();
	}

	public override void UpdatePosition()
	{
		Bounds bounds = _collider.bounds;
		Vector3 worldPos = new Vector3(bounds.center.x, bounds.max.y, 0);
		RectTransform rectTransform = (RectTransform)transform;
		Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(Camera.main, worldPos);
		Vector2 localPosition;
		// A null camera suits a screen-space overlay canvas. The point is converted into the
		// parent's local space because anchoredPosition is relative to the parent, and it is then
		// lifted 8 units so the panel sits above the collider's top edge.
		RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, screenPoint, null, out localPosition);
		localPosition.y += 8;
		rectTransform.anchoredPosition = localPosition;
	}

	public override void UpdateContents(EntityManager manager)
	{
		if (!NeedsUpdate)
		{
			DynamicBuffer<InventoryEntities> buffer = manager.GetBuffer<InventoryEntities>(Entity);
			foreach (var inventory in buffer)
			{
				var holder = manager.GetComponentData<InventoryHolder>(inventory.Value);
				if (holder.ChangedThisFrame)
				{
					NeedsUpdate = true;
				}
			}
		}

		if (NeedsUpdate)
		{
			text.text = BuildInventoryText();
		}
	}

	private string BuildInventoryText()
	{
		EntityManager mgr = World.DefaultGameObjectInjectionWorld.EntityManager;
		DynamicBuffer<InventoryEntities> inventories = mgr.GetBuffer<InventoryEntities>(Entity);
		StringBuilder builder = new StringBuilder();
		for (int i = 0; i < inventories.Length; ++i)
		{
			GetInventoryText(builder, inventories[i].Value);
			if (i < inventories.Length - 1)
			{
				builder.Append("-------\n");
			}
		}

		// Separators count toward the length, so the empty message appears only when there are no
		// inventories or a single inventory with nothing listed.
		if (builder.Length == 0)
		{
			return Localize.GetText("UI/Inventory/Empty");
		}

		return builder.ToString();
	}

	private void GetInventoryText(StringBuilder builder, Entity inventory)
	{
		EntityManager mgr = World.DefaultGameObjectInjectionWorld.EntityManager;
		DynamicBuffer<InventoryUnit> units = mgr.GetBuffer<InventoryUnit>(inventory);

		// Units that are equal as dictionary keys merge into one entry that sums their stack
		// counts; two equal units with StackCount 3 and 2 become one line showing 5.
		Dictionary<InventoryUnit, int> stackedItems = new Dictionary<InventoryUnit, int>();
		foreach (var unit in units)
		{
			if (stackedItems.ContainsKey(unit))
			{
				stackedItems[unit] += unit.StackCount;
			}
			else
			{
				stackedItems.Add(unit, unit.StackCount);
			}
		}
		// Each section sorts by description, with larger totals first among ties. Ingredients are
		// chosen by Type rather than ItemType, and units that match no filter are not listed.
		var orderedPotions = stackedItems.Where(u => u.Key.ItemType == InventoryItemType.Potion).OrderBy(u => u.Key.GetDescription(true)).ThenByDescending(u => u.Value);
		var orderedMixtures = stackedItems.Where(u => u.Key.ItemType == InventoryItemType.Mixture).OrderBy(u => u.Key.GetDescription(true)).ThenByDescending(u => u.Value);
		var orderedIngredients = stackedItems.Where(u => u.Key.Type == InventoryUnitType.Ingredient).OrderBy(u => u.Key.GetDescription(true)).ThenByDescending(u => u.Value);

		List<string> result = new List<string>();
		AppendSectionText(result, orderedPotions);
		AppendSectionText(result, orderedMixtures);
		AppendSectionText(result, orderedIngredients);
		builder.Append(string.Join("---------------------\n", result));
	}

	private void AppendSectionText(List<string> result, IOrderedEnumerable<KeyValuePair<InventoryUnit, int>> units)
	{
		StringBuilder section = new StringBuilder();
		foreach (var u in units)
		{
			section.Append($"{u.Value} {u.Key.GetDescription(true)}\n");
		}

		// Empty sections are not added, so the join puts no separator around them.
		if (section.Length > 0)
		{
			result.Add(section.ToString());
		}
	}
}
