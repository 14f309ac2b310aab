/*
 * Holds the editor-authored settings for one marketing action as a Unity asset and turns them into
 * the runtime Database.MarketingAction record. Convert copies the settings field by field under
 * the asset's own Id and reshapes only three of them. The goal reference becomes a Guid, the
 * cooldown becomes game seconds, and the hidden prefab id string becomes a Guid.
 */
using static Shop;
using UnityEngine;
using Unity.Entities;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "New Marketing Action", menuName = "PT/Database/Marketing Action")]
public class MarketingActionAsset : StaticDataAsset, IDatabaseAsset<Database.MarketingAction>
{ 
    public bool enabled;
    public int uiOrder;
    public OfficeDeskType deskType;
    public string actionName;
    public string actionName2;
    public string iconName;


    public Worker.SkillType requiredSkill;
    public GoalAsset requiredGoal;
    public bool checkMaxSegmentSize;
    public int skillLevel;
    public int tpCost;
    public int baseWorkload;
    public int numPhases;
    public float cooldown; // in days
    public float baseSuccessChance;
    public string parameterTable;
    public string startScript;
    public string cleanupScript;
    public string addAcceptButtonWithScript;

    // for cross skill actions UI
    public bool needsTargetDepartment;

    // for recipe specific launch strategies
    public bool needsRecipeId;

    // for ingredient specific launch strategies
    public bool needsIngredient;

    //requires equipment or furniture

    public AssetReference requiredEquipment;

    public bool onlyAllowedOnRequiredEquipment;

    [HideInInspector]
    public string RequiredEquipmentPrefabId;

    public Database.MarketingAction Convert()
    {
        var action = new Database.MarketingAction
        {
            Id = Id.Guid,
        };

        action.Enabled = enabled;
        action.UIOrder = uiOrder;
        action.DeskType = deskType;
        action.ActionName = actionName;
        action.ActionName2 = actionName2;
        action.IconName = iconName;
        action.RequiredSkill = requiredSkill;
        // A missing goal is stored as Guid.Empty, so the runtime record keeps no reference to the
        // goal asset itself.
        action.RequiredGoalId = requiredGoal != null ? requiredGoal.Id.Guid : System.Guid.Empty;
        action.CheckMaxSegmentSize = checkMaxSegmentSize;
        action.SkillLevel = skillLevel;
        action.TPCost = tpCost;
        action.BaseWorkload = baseWorkload;
        action.NumPhases = numPhases;
        // Cooldown is authored in days and stored in game seconds: with cooldown 1.5 and 30
        // seconds per game hour, 1.5 * 24 * 30 gives 1080. UpdateMarketingActions adds this value
        // directly to the current game time when a campaign enters cooldown.
        action.Cooldown = cooldown * 24 * GameManager.Config.time.secondsPerGameHour;
        action.BaseSuccessChance = baseSuccessChance;
        action.ParameterTable = parameterTable;
        action.StartScript = startScript;
        action.CleanupScript = cleanupScript;
        action.AcceptButtonScript = addAcceptButtonWithScript;
        action.NeedsTargetDepartment = needsTargetDepartment;
        action.NeedsRecipe = needsRecipeId;
        action.NeedsIngredient = needsIngredient;

        action.OnlyAllowedOnRequiredEquipment = onlyAllowedOnRequiredEquipment;

        // With no prefab id, RequiredEquipment keeps its default value; a non-empty string that is
        // not a valid Guid makes the Guid constructor throw a FormatException and aborts the
        // conversion.
        if (!string.IsNullOrEmpty(RequiredEquipmentPrefabId))
        {
            action.RequiredEquipment = new System.Guid(RequiredEquipmentPrefabId);
        }

        return action;
    }
}
