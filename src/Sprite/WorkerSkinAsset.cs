/*
 * Editor-authored ScriptableObject data for worker skins. Convert copies an asset's fields into a
 * Database.WorkerSkin record keyed by the asset's Guid. WorkerSkinPartsAuthoring holds one
 * skin-parts entry per skill.
 */
using static Database;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "New Worker Skin", menuName = "PT/Database/Worker Skin")]
public class WorkerSkinAsset : StaticDataAsset, IDatabaseAsset<Database.WorkerSkin>
{
    public string skinName;
    [Tooltip("Not used for generated workers")]
    public bool specialUse;

    public WorkerSkin Convert()
    {
        return new WorkerSkin
        {
            Id = Id.Guid,
            SkinName = skinName,
            SpecialUse = specialUse,
            RequiredDLC = requiredDLC
        };
    }

    /// <summary>
    /// Defaults to -1 and is copied as-is into RequiredDLC.
    /// </summary>
    public int requiredDLC = -1;
}

[CreateAssetMenu(menuName = "PT/Worker Skin Parts Data")]
public class WorkerSkinPartsAuthoring : ScriptableObject
{
    /// <summary>
    /// The list position selects the skill, following the order in the header.
    /// </summary>
    [Header("Ordered by skill: Alchemy, Machinery, Sales, Greasing, Admin, Gardening")]
    public List<WorkerSkinParts> entries;
}
