/*
 * Editor-created ingredient group that Convert turns into a Database.IngredientGroup, copying its
 * fields and mapping the research unlock asset to its Guid.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "New Group", menuName = "PT/Database/Ingredient Group")]
public class IngredientGroupAsset : StaticDataAsset, IDatabaseAsset<Database.IngredientGroup>
{
    public string groupName;
    public string shortName;
    public IngredientSplitGroup splitType;
    public ResearchItemAsset researchUnlock;
    public bool hidden;

    public Database.IngredientGroup Convert() {
        // An unassigned research unlock becomes Guid.Empty.
        return new Database.IngredientGroup {
            Id = Id.Guid, 
            GroupName = groupName,
            ShortName = shortName,
            SplitType = splitType,
            ResearchUnlockId = researchUnlock != null ? researchUnlock.Id.Guid : Guid.Empty,
            Hidden = hidden
        };
    }
}
