/*
 * Editor-created process definition that Convert turns into a Database.IngredientProcess record
 * keyed by its asset Guid.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "New Process", menuName = "PT/Database/Ingredient Process")]
public class IngredientProcessAsset : StaticDataAsset, IDatabaseAsset<Database.IngredientProcess>
{
    public string processName;
    public IngredientGroupAsset inputIngredientGroup;
    public IngredientProcessResult process;
    public ResearchItemAsset researchUnlock;
    public string audioID;
    
    public Database.IngredientProcess Convert() {
        var p = new Database.IngredientProcess {
            Id = Id.Guid, 
            ProcessName = processName,
            Process = process,
            AudioID = audioID
        };
        // An unassigned input group becomes Guid.Empty, which Ingredient.ParseProcesses treats as
        // matching any ingredient group; an unassigned research unlock also becomes Guid.Empty.
        p.InputGroupId = inputIngredientGroup != null ? inputIngredientGroup.Id.Guid : Guid.Empty;
        p.ResearchUnlockId = researchUnlock != null ? researchUnlock.Id.Guid : Guid.Empty;
        return p;
    }
}
