/*
 * Editor-authored research data that Convert turns into the runtime Database.ResearchItem,
 * resolving asset references to GUIDs. Prerequisite assets become their IDs, and each unlock group
 * becomes a ResearchUnlock through its own Convert.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

[CreateAssetMenu(fileName = "New Research Item", menuName = "PT/Database/Research Item")]
public class ResearchItemAsset : StaticDataAsset, IDatabaseAsset<Database.ResearchItem>
{
    [Serializable]
    public class ResearchUnlockAsset
    {
        public AssetReferenceSprite Icon;
        public string DescriptionKey;
        public bool HidePrefabName;
        public IngredientGroupAsset IngredientGroup;
        public AssetReference[] UnlocksEntityPrefabs;

        [HideInInspector] public string CustomIconAtlasName;
        [HideInInspector] public string[] EntityPrefabIds;

        /// <summary>
        /// EntityPrefabIds stays unset when the hidden string list is null or empty. Each string
        /// must be in a format the Guid constructor accepts, or the constructor throws.
        /// </summary>
        public ResearchUnlock Convert()
        {
            var data = new ResearchUnlock();
            if (EntityPrefabIds != null && EntityPrefabIds.Length > 0)
            {
                data.EntityPrefabIds = new Guid[EntityPrefabIds.Length];
                for (var i = 0; i < EntityPrefabIds.Length; ++i)
                {
                    data.EntityPrefabIds[i] = new Guid(EntityPrefabIds[i]);
                }
            }

            data.CustomIconAtlasId = CustomIconAtlasName;
            if (Icon != null)
            {
                // Only the sprite's sub-object name is kept, paired with the atlas name set above.
                data.CustomIconName = Icon.SubObjectName;
            }

            data.CustomDescriptionKey = DescriptionKey;
            data.HidePrefabName = HidePrefabName;
            // A missing ingredient group is stored as Guid.Empty.
            data.IngredientGroupId = IngredientGroup != null ? IngredientGroup.Id.Guid : Guid.Empty;
            return data;
        }
    }

    public ResearchCategory category;
    public string itemName;
    public int level;
    public int row;
    public int baseWorkload;
    public int numPhases;
    public int tpCost;
    public ResearchItemAsset[] prerequisites;
    public ResearchUnlockAsset[] unlockGroups;
    public bool disabled;
    [TextArea(1, 10)] public string runScriptOnUnlock;

    public Database.ResearchItem Convert()
    {
        var output = new Database.ResearchItem
        {
            Id = Id.Guid,
            Category = category,
            ItemName = itemName,
            Level = level,
            Row = row,
            BaseWorkload = baseWorkload,
            NumPhases = numPhases,
            TPCost = tpCost,
            DisabledInTree = disabled,
            RunScriptOnUnlock = runScriptOnUnlock
        };
        // prerequisites must be non-null, with every entry assigned. The result always gets an
        // array, empty when there are none, which Research.GetItemState relies on.
        output.Prerequisites = new Guid[prerequisites.Length];
        for (var i = 0; i < prerequisites.Length; ++i)
        {
            output.Prerequisites[i] = prerequisites[i].Id.Guid;
        }

        // With no unlock groups, Unlocks is left unset, so readers such as Research check it for
        // null.
        if (unlockGroups == null || unlockGroups.Length == 0)
        {
            return output;
        }

        output.Unlocks = new ResearchUnlock[unlockGroups.Length];
        for (var i = 0; i < unlockGroups.Length; ++i)
        {
            output.Unlocks[i] = unlockGroups[i].Convert();
        }

        return output;
    }
}
