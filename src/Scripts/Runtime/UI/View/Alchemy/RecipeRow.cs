/*
 * Shows one ingredient line in the recipe panel. On hover it opens an ingredient popup under the
 * alchemy view, and it hides that popup on exit.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class RecipeRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	public TextMeshProUGUI ingredientName;
	public TextMeshProUGUI ingredientCost;

	public Guid _ingredientID;
	
	public GameObject popupAlchemyPrefab;

	private IngredientPopupAlchemy popupAlchemy;
    
    public void SetData(Guid ingredientID, string name, int cost)
    {
	    if (ingredientID != Guid.Empty)
	    {
		    this._ingredientID = ingredientID;
	    }
	    ingredientName.text = name;
	    ingredientCost.text = null;
    }

    public void OnPointerEnter(PointerEventData data)
    {
	    // No popup appears while info mode is active or before the row has been given a non-empty
	    // ingredient id.
	    if (GameManager.InfoMode.InfoModeActive)
		    return;

	    if (_ingredientID == Guid.Empty)
		    return;

	    //instantiate a popup
	    //parent it to the panel (, if the panel is visible)
	    
	    var popup = Instantiate(this.popupAlchemyPrefab, GameManager.UIManager.alchemyView.transform).GetComponent<IngredientPopupAlchemy>();
	    
	    // The popup is tracked only when the prefab has an IngredientPopupAlchemy. OnPointerExit
	    // hides it and forgets it.
	    if (popup != null)
	    {
		    this.popupAlchemy = popup;
		    popupAlchemy.Show(Database.GetItem<Database.Ingredient>(this._ingredientID), this.transform.position);
	    }

    }

    public void OnPointerExit(PointerEventData data)
    {
	    if (popupAlchemy != null)
	    {
		    this.popupAlchemy.Hide();
		    this.popupAlchemy = null;
	    }
    }
}
