/*
 * Draws a 3x3 taste grid for a recipe draft. Every cell and connector is first reset to Off, and
 * the cell at the draft's Taste is marked Active. Neighbouring cells and connectors are then
 * marked Out or Active depending on where the taste sits and whether any ingredient carries Sweet
 * or Tasty. Cells are addressed by x and y in -1..1 through SetIcon.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TasteScalePopup : MonoBehaviour
{
	public TasteScaleIcon[] icons;
	public Image[] centerConnectors;
	public Image[] cornerConnectors;
	public Sprite connectorOff;
	public Sprite connectorActive;
	public Sprite connectorOut;

	public void Show(RecipeDraft recipe)
	{
		foreach (var icon in this.icons)
			icon.SetState(TasteScaleIcon.State.Off);

		foreach (var connector in this.centerConnectors)
			SetConnector(connector, TasteScaleIcon.State.Off);

		foreach (var connector in this.cornerConnectors)
			SetConnector(connector, TasteScaleIcon.State.Off);

		// Effects from all ingredients, with duplicates removed; only Sweet and Tasty are checked.
		var effects = new HashSet<PotionEffect>(recipe.Ingredients.SelectMany(i => i.GetEffects()));
		
		SetIcon(recipe.Taste.x, recipe.Taste.y, TasteScaleIcon.State.Active);

		// At the centre, Sweet marks the left and right cells and horizontal connectors 2 and 3 as
		// Out. Tasty does the same for the vertical cells and connectors 0 and 1.
		if (recipe.Taste.x == 0 && recipe.Taste.y == 0)
		{
			if (effects.Contains(PotionEffect.Sweet))
			{
				SetIcon(-1, 0, TasteScaleIcon.State.Out);
				SetIcon(1, 0, TasteScaleIcon.State.Out);
				SetConnector(this.centerConnectors[2], TasteScaleIcon.State.Out);
				SetConnector(this.centerConnectors[3], TasteScaleIcon.State.Out);
			}

			if (effects.Contains(PotionEffect.Tasty))
			{
				SetIcon(0, -1, TasteScaleIcon.State.Out);
				SetIcon(0, 1, TasteScaleIcon.State.Out);
				SetConnector(this.centerConnectors[0], TasteScaleIcon.State.Out);
				SetConnector(this.centerConnectors[1], TasteScaleIcon.State.Out);
			}
		}
		else if (recipe.Taste.x == 0 || recipe.Taste.y == 0)
		{
			// On the vertical axis, the connector toward the centre becomes Active: 0 for negative
			// y, 1 for positive y. Sweet then marks the whole centre row Out, including the centre
			// cell.
			if (recipe.Taste.x == 0)
			{
				SetConnector(centerConnectors[recipe.Taste.y < 0 ? 0 : 1], TasteScaleIcon.State.Active);

				if (effects.Contains(PotionEffect.Sweet))
				{
					SetIcon(-1, 0, TasteScaleIcon.State.Out);
					SetIcon(1, 0, TasteScaleIcon.State.Out);
					SetIcon(0, 0, TasteScaleIcon.State.Out);
					SetConnector(this.centerConnectors[2], TasteScaleIcon.State.Out);
					SetConnector(this.centerConnectors[3], TasteScaleIcon.State.Out);
				}
			}
			else
			{
				SetConnector(centerConnectors[recipe.Taste.x < 0 ? 2 : 3], TasteScaleIcon.State.Active);

				if (effects.Contains(PotionEffect.Tasty))
				{
					SetIcon(0, -1, TasteScaleIcon.State.Out);
					SetIcon(0, 1, TasteScaleIcon.State.Out);
					SetIcon(0, 0, TasteScaleIcon.State.Out);
					SetConnector(this.centerConnectors[0], TasteScaleIcon.State.Out);
					SetConnector(this.centerConnectors[1], TasteScaleIcon.State.Out);
				}
			}
		}
		else //both are not 0
		{
			
			//out
			SetIcon(recipe.Taste.x, 0, TasteScaleIcon.State.Out);
			// A corner taste marks both of its axis neighbours Out, then activates its quadrant's
			// connector pair: (-1,1) uses 0 and 1, (1,1) uses 2 and 3, (1,-1) uses 4 and 5, and
			// (-1,-1) uses 6 and 7.
			SetIcon(0, recipe.Taste.y, TasteScaleIcon.State.Out);

			//which connection
			if (recipe.Taste.x == -1 && recipe.Taste.y == 1)
			{
				SetConnector(this.cornerConnectors[0], TasteScaleIcon.State.Active);
				SetConnector(this.cornerConnectors[1], TasteScaleIcon.State.Active);
			}
			else if (recipe.Taste.x == 1 && recipe.Taste.y == 1)
			{
				SetConnector(this.cornerConnectors[2], TasteScaleIcon.State.Active);
				SetConnector(this.cornerConnectors[3], TasteScaleIcon.State.Active);
			}
			else if (recipe.Taste.x == 1 && recipe.Taste.y == -1)
			{
				SetConnector(this.cornerConnectors[4], TasteScaleIcon.State.Active);
				SetConnector(this.cornerConnectors[5], TasteScaleIcon.State.Active);
			}
			else if (recipe.Taste.x == -1 && recipe.Taste.y == -1)
			{
				SetConnector(this.cornerConnectors[6], TasteScaleIcon.State.Active);
				SetConnector(this.cornerConnectors[7], TasteScaleIcon.State.Active);
			}
		}
	}

	private void SetIcon(int x, int y, TasteScaleIcon.State state)
	{
		var allIcons = this.icons;
		// Row-major index with y = -1 first: x 1, y -1 gives 0*3+2 = 2, and the centre is 4. Both
		// x and y must be in -1..1.
		var icon = allIcons[(y + 1) * 3 + (x + 1)];
		icon.SetState(state);
	}

	private void SetConnector(Image connector, TasteScaleIcon.State state)
	{
		switch (state)
		{
			case TasteScaleIcon.State.Off:
				connector.sprite = this.connectorOff;
				break;
			case TasteScaleIcon.State.Active:
				connector.sprite = this.connectorActive;
				break;
			case TasteScaleIcon.State.Out:
				connector.sprite = this.connectorOut;
				break;
		}
	}
}
