/*
 * Holds a potion name and a processing suffix for one line of the alchemy popup, joined by
 * GetText.
 */
using UnityEngine;

public class IngredientPopupAlchemyPotions
{
    private string potion;
    private string processes;

    public IngredientPopupAlchemyPotions(string potion_, string processes_)
    {
        potion = potion_;
        processes = processes_;
    }

    public string GetText()
    {
        return potion + processes;
    }
}
