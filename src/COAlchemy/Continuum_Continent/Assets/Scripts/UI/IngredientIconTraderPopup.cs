/*
 * Popup listing what an ingredient newly unlocks: recipes from its new processes, each prefixed
 * with a potion sprite tag, then new effects with their icon text, one per line. Show places it,
 * reparents it, fills the text and applies the UI scale setting. Toggle reapplies that scale, and
 * Hide destroys the popup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

public class IngredientIconTraderPopup : MonoBehaviour, IIngredientIconPopup
{
    public RectTransform rectTransform = default!;
    public TextMeshProUGUI contents = default!;

    public void Show(Database.Ingredient ingredient, Vector3 position, Transform? parent = null)
    {
        rectTransform.anchoredPosition = position;
        if (parent == null)
        {
            parent = GameManager.UIManager.popupCanvas.transform;
        }
        // Reparenting keeps world position, so the anchored position set above is carried into the
        // new parent's space; without a parent it goes to the shared popup canvas.
        rectTransform.SetParent(parent, true);

        //Get Unlocks
        Ingredient.GetNewUnlocks(ingredient, out var newProcesses, out var newEffects);
        IEnumerable<string> strings = newProcesses.Select((r) => { return Database.GetItem<Database.PotionRecipe>(r).LocalizedNameWithIcons; });
        StringBuilder builder = new StringBuilder();

        foreach (var s in strings)
        {
            builder.Append("<sprite name=\"Potion\"> " + s + "\n");
        }
        foreach (var e in newEffects)
        {
            string icon = e.GetIconText();
            string name = e.GetLocalizedName();
            builder.Append(icon + " " + name + "\n");
        }

        contents.text = builder.ToString();

        // The setting is a percentage, for example 125 becomes a scale of 1.25.
        float uiScale = (float)GameManager.Settings.GetValue("Game/UIScale") / 100;
        transform.localScale = new Vector3(uiScale, uiScale, 1f);
    }

    public void Toggle(bool toggle)
    {
        gameObject.SetActive(toggle);

        float uiScale = (float)GameManager.Settings.GetValue("Game/UIScale") / 100;
        transform.localScale = new Vector3(uiScale, uiScale, 1f);
    }

    public void Hide()
    {
        Destroy(gameObject);
    }
}
