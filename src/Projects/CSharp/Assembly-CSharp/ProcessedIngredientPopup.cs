/*
 * Shows a popup that lists every way an ingredient can be processed, each as a draggable icon with
 * a label. Show works as a toggle: calling it again with the same id while the popup is open hides
 * it. Rows come from each IngredientProcess whose input group is empty or matches the ingredient's
 * group. Each row's DragStarter carries the processed ingredient and passes drags to
 * OnDragStarted.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ProcessedIngredientPopup : MonoBehaviour, IHideable
{
    public bool IsVisible { get; private set; }
    
    public Transform layout;
    public TextMeshProUGUI ingredientName;
    public GameObject elementPrefab;

    public Action<DragStarter, object> OnDragStarted;

    private Guid _ingredientId;

    public void Show(Guid ingredientId)
    {
        if (IsVisible)
        {
            if (_ingredientId == ingredientId)
            {
                Hide();
                return;
            }
        }
        
        _ingredientId = ingredientId;
        
        IsVisible = true;
        gameObject.SetActive(true);

        // Starts at index 1, so the first child of layout is kept while the old rows are
        // destroyed.
        for (int i = 1; i < layout.childCount; ++i)
        {
            Destroy(layout.GetChild(i).gameObject);
        }

        var ingredient = new Ingredient(ingredientId);
        ingredientName.text = ingredient.GetDescription();

        var ingredientGroupId = Database.GetItem<Database.Ingredient>(ingredientId).GroupId;
        
        foreach (var process in Database.GetItems<Database.IngredientProcess>())
        {
            if (process.InputGroupId == Guid.Empty || process.InputGroupId == ingredientGroupId)
            {
                AddElement(ingredient, process.Process, process);
            }
        }
    }
    
    public void Hide()
    {
        IsVisible = false;
        _ingredientId = Guid.Empty;
        gameObject.SetActive(false);
    }

    private void AddElement(Ingredient ingredient, IngredientProcessResult processResult, Database.IngredientProcess process)
    {
        var go = Instantiate(elementPrefab);
        go.transform.SetParent(layout, false);
        var icon = go.transform.GetComponentInChildren<IngredientIcon>();
        // The processed variant combines the original ingredient id with this process result.
        var processedIngredient = new Ingredient(ingredient.Id, processResult);
        icon.SetIngredient(processedIngredient, IngredientGroupIconState.Normal);
        var starter = icon.gameObject.AddComponent<DragStarter>();
        starter.UserData = new AlchemyView.DragData
        {
            ingredient = icon.Ingredient
        };
        starter.OnDragStarted = OnDragStarted;

        var text = go.transform.Find("Details").GetComponent<TextMeshProUGUI>();
        // A None result labels the row as unprocessed instead of using the process's own name.
        if (processResult == IngredientProcessResult.None)
        {
            text.text = Localize.GetText("Process_Unprocessed");
        }
        else
        {
            text.text = process.LocalizedName;
        }
    }
}
