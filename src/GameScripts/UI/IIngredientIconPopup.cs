/*
 * Popup contract to show an ingredient at a position with an optional parent (null by default),
 * toggle it or hide it.
 */
using static Database;
using UnityEngine;

public interface IIngredientIconPopup
{
	void Show(Database.Ingredient ingredient, Vector3 position, Transform parent = null);
	void Toggle(bool toggle);
	void Hide();
}
