/*
 * Holds the per-campaign ECS component for marketing actions and the static helpers that systems
 * and UI call around it. A campaign's details live outside the component, in a Dialogue System Lua
 * table keyed by the campaign Id, and the three Lua methods read, write and clear that table. The
 * helpers read the StartMarketingCampaigns system's desk, equipment and campaign queries to report
 * an action's state and requirements. They compute success chances from recipe appeal, office
 * stats, worker traits, VIPs and player development phase. They also build the result text and the
 * unread-report icons shown once a campaign finishes.
 */
using System;
using System.Text;
using Language.Lua;
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AddressableAssets;

// Systems and components for the marketing campaign that improves a department's performance

public struct MarketingCampaign : IComponentData
{
    /// <summary>
    /// Lifecycle of a campaign; GetCampaignState maps Cooldown to the action's Cooldown state and
    /// every other non-Done value to Active.
    /// </summary>
    public enum CampaignState
    {
        None,
        Waiting,    // Waiting for an available Marketing Desk
        Started,    // Waiting for the assigned worker to arrive at the target desk
        Active,     // Working on it.
        ActiveReported,    // Working on it. Player has asked for status report.
        Cooldown,   // Waiting for another campaign to begin
        Done        // Done (success was set)
    }

    /// <summary>
    /// Values 1 to 5 equal the laurel count that LaunchMarketingAction.RollResult produces, so Flop
    /// is 1 and EpicSuccess is 5; None (0) means no result yet.
    /// </summary>
    public enum ResultType
    {
        None,
        Flop,
        ModerateSuccess,
        Success,
        GreatSuccess,
        EpicSuccess
    }

    /// <summary>
    /// Key for this campaign's Lua table; it must be set before any of the Lua data methods is
    /// called.
    /// </summary>
    public Guid Id;
    public CampaignState State;

    public Guid ActionId;
    public float SuccessChance;
    /// <summary>
    /// GetCampaignState reports this as the end time for a non-Done campaign of the action.
    /// </summary>
    public float EndTime;
    public ResultType Result;
    /// <summary>
    /// While this is false, AddUnreadReportIcons shows a report icon for the campaign once it
    /// reaches a reportable state.
    /// </summary>
    public bool PlayerHasSeenResult;
    public FixedString64 WorkerName;
    public PotionCategory TargetedCategory;
    public Guid TargetedRecipeId;

    /// <summary>
    /// Looks up Variable["MarketingAction_" + index], where the index is the Id string passed
    /// through DialogueLua.StringToTableIndex; because the cast uses as, it returns null when no
    /// table is stored there.
    /// </summary>
    public LuaTable GetLuaData()
    {
        var variableTable = Lua.Environment.GetValue("Variable") as LuaTable;
        string key = DialogueLua.StringToTableIndex(Id.ToString());
        return variableTable.GetValue("MarketingAction_" + key) as LuaTable;
    }

    /// <summary>
    /// Stores the table under the same key that GetLuaData reads, replacing any table already
    /// stored there.
    /// </summary>
    public void SetLuaData(LuaTable table)
    {
        var variableTable = Lua.Environment.GetValue("Variable") as LuaTable;
        string key = DialogueLua.StringToTableIndex(Id.ToString());
        variableTable.SetNameValue("MarketingAction_" + key, table);
    }

    /// <summary>
    /// Assigning Lua nil removes the entry, so the campaign's data no longer appears in the
    /// Variable table.
    /// </summary>
    public void DeleteLuaData()
    {
        var variableTable = Lua.Environment.GetValue("Variable") as LuaTable;
        string key = DialogueLua.StringToTableIndex(Id.ToString());
        variableTable.SetNameValue("MarketingAction_" + key, LuaNil.Nil);

    }

    /// <summary>
    /// Returns a customer group's share of a price segment, using the group's spawn chances on the
    /// game state entity. Premium gets what Bulk and Regular leave, so Bulk 0.3 and Regular 0.5
    /// give Premium 0.2. Any other segment, None included, gets the Bulk chance, and a group that
    /// is not found gives 0.
    /// </summary>
    public static float GetSegmentSize(PriceSegment segment, Guid customerGroupId)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        DynamicBuffer<ClientGroup> groupBuffer = entityManager.GetBuffer<ClientGroup>(GameManager.Instance.GetGameStateEntity());
        foreach (var group in groupBuffer)
        {
            if (group.CustomerGroupId == customerGroupId)
            {
                if (segment == PriceSegment.Premium)
                {
                    return 1.0f - group.SpawnData.BulkCustomerChance - group.SpawnData.RegularCustomerChance;
                }
                else if (segment == PriceSegment.Regular)
                {
                    return group.SpawnData.RegularCustomerChance;
                }
                else
                {
                    return group.SpawnData.BulkCustomerChance;
                }
            }
        }
        return 0.0f;
    }

    /// <summary>
    /// True only when the required equipment exists as an EntityPrefab with the same Id and the
    /// required goal is Done; an empty Guid skips that check.
    /// </summary>
    public static bool HasRequirements(Database.MarketingAction action)
    {
        // Are we missing required equipment?
        if (action.RequiredEquipment != Guid.Empty)
        {
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var startCampaignsSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<StartMarketingCampaigns>();
            var equipmentQuery = startCampaignsSystem.equipmentQuery;
            // This TempJob array is disposed right after the search, before the early return, so
            // no path leaves it allocated.
            var entityPrefabArray = equipmentQuery.ToComponentDataArray<EntityPrefab>(Allocator.TempJob);
            bool hasEquipment = false;
            foreach (var e in entityPrefabArray)
            {
                if (e.Id == action.RequiredEquipment)
                {
                    hasEquipment = true;
                    break;
                }
            }
            entityPrefabArray.Dispose();
            if (!hasEquipment)
            {
                return false;
            }
        }

        if (action.RequiredGoalId != Guid.Empty)
        {
            return GameManager.Goals.GetGoalStatus(action.RequiredGoalId) == Database.Goal.Status.Done;
        }
        return true;
    }

    /// <summary>
    /// If a marketing desk currently holds this action, the state is Working whatever the campaigns
    /// say. Otherwise the first non-Done campaign for the action decides between Cooldown and
    /// Active and supplies endTime. With neither, the state is None and endTime is 0.
    /// </summary>
    public static Database.MarketingAction.State GetCampaignState(Database.MarketingAction action, out float endTime)
    {
        endTime = 0.0f;
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var startMarketingCampaigns = World.DefaultGameObjectInjectionWorld.GetExistingSystem<StartMarketingCampaigns>();

        // Is another campaign currently being run in this marketing desk?
        var deskQuery = startMarketingCampaigns.marketingDeskQuery;
        var desks = deskQuery.ToComponentDataArray<MultiPhaseEquipment>(Allocator.TempJob);
        foreach (var desk in desks)
        {
            if (desk.ItemId == action.Id)
            {
                // Disposing before the early return keeps the TempJob allocation from leaking.
                desks.Dispose();
                return Database.MarketingAction.State.Working;
            }
        }
        desks.Dispose();

        Database.MarketingAction.State state = Database.MarketingAction.State.None;
        var campaignQuery = startMarketingCampaigns.campaignQuery;
        var campaigns = campaignQuery.ToComponentDataArray<MarketingCampaign>(Allocator.TempJob);
        foreach (var campaign in campaigns)
        {
            if (campaign.ActionId == action.Id && campaign.State != MarketingCampaign.CampaignState.Done)
            {
                endTime = campaign.EndTime;

                // If any marketing incantation is in its cooldown period, then...
                if (campaign.State == MarketingCampaign.CampaignState.Cooldown)
                {
                    state = Database.MarketingAction.State.Cooldown;
                    break;
                }

                state = Database.MarketingAction.State.Active;
                break;
            }
        }
        campaigns.Dispose();
        return state;
    }

    /// <summary>
    /// Builds the launch success percentage. It starts from recipe appeal plus appeal modifiers,
    /// clamps that by launch type, and adds strategy, campaign tier, VIP, global and trait bonuses.
    /// It then subtracts a development-phase penalty, rounds and clamps to 0-100. Example: appeal
    /// 45 on a full launch clamps to 40; a base of 10 plus a per-tier bonus of 5 × tier 2 adds 20,
    /// giving 60; a tier 2 VIP raises it to 80; an average phase of 2 subtracts 8, giving 72 before
    /// the other bonuses.
    /// </summary>
    public static float CalculateLaunchSuccessChance(RecipeDraft recipe, PriceSegment priceRange, Guid strategyId, Guid campaignId, Guid vipId, Entity worker)
    {
        // Get the appeal. Aspects of the recipe like category and availability also apply.
        float successChance = PotionAttribute.CalculateAppeal(recipe.AllAttributes, recipe.Potency, true, true);
        successChance += Stats.GetGlobalModifier(GlobalModifierType.Appeal, recipe.RecipeId, recipe.Category, priceRange);

        // Clamp without any bonuses.
        float appealClamp;
        // An empty strategy Id caps appeal at 25 with no lower bound and adds no strategy or
        // campaign bonus.
        if (strategyId == Guid.Empty)
        {
            // Letter of recommendation
            appealClamp = Mathf.Min(successChance, 25.0f);
        }
        else
        {
            // Full launch
            appealClamp = Mathf.Clamp(successChance, 25.0f, 40.0f);

            // Factor in launch strategy and campaign
            var strategy = Database.GetItem<Database.LaunchMarketingStrategy>(strategyId);
            var campaign = Database.GetItem<Database.LaunchMarketingCampaign>(campaignId);
            // The campaign's BonusTier scales the strategy's per-tier bonus, so tier 3 with a
            // bonus of 4 adds 12.
            appealClamp += strategy.BaseSuccessChance + strategy.CampaignTierBonus * campaign.BonusTier;
        }

        // Factor in VIP (only applies to Full Launch, no strategy = no vips)
        if (vipId != Guid.Empty)
        {
            // The VIP's tier is read from the Lua actor field "Tier"; tiers 1 to 3 add 15, 20 or
            // 25 points, and any other value adds nothing.
            var result = DialogueLua.GetActorField(VIPEndorsements.GetActor(vipId).Name, "Tier");
            switch (result.asInt)
            {
                case 1: appealClamp += 15.0f; break;
                case 2: appealClamp += 20.0f; break;
                case 3: appealClamp += 25.0f; break;
                default: Debug.Log("No VIP tier defined/given"); break;
            }
        }

        //Add all other bonuses: global modifiers, trait modifier & fame penalty
        appealClamp += Stats.GetGlobalModifier(GlobalModifierType.MarketingActionSuccessChance);
        appealClamp += Stats.GetGlobalModifier(GlobalModifierType.TemporaryLaunchMarketingSuccessChance);
        // Only the lower total of the Magic_Touch trait is added.
        WorkerTraits.GetTotalValues(WorkerTrait.Magic_Touch, out float minBonus, out float maxBonus);
        appealClamp += minBonus;
        float averageFame = 0.0f;
        // The loop starts at player index 1, and the divisor below subtracts one to match, so the
        // average covers players 1 onward.
        for (int i = 1; i < GameState.GetNumPlayers(); i++)
        {
            averageFame += GameState.GetPlayerInfo(i).DevelopmentPhase;

        }
        int roundedAverageFame = Utils.RoundToInt(averageFame / (GameState.GetNumPlayers() - 1));     //(-1) To account for hecubus paclkeage being added to guild fame
        Debug.Log("The average development phase is: " + roundedAverageFame);
        // The penalty grows with the square of the rounded average phase: phase 1 costs 2 points,
        // phase 2 costs 8 and phase 3 costs 18.
        appealClamp -= 2 * (roundedAverageFame * roundedAverageFame);

        //Round and clamp 0-100%
        appealClamp = Mathf.Clamp((float)Utils.RoundToInt(appealClamp), 0f, 100f);

        return appealClamp;
    }

    /// <summary>
    /// Success chance for a regular marketing action run from an office. It adds to the base chance
    /// the office's Marketing and/or Sales stat, chosen by the desk type flags. It then adds the
    /// Seer bonus of each operator at a marketing desk in the room and any rebranding repeat
    /// adjustment, and clamps the sum to 0-100.
    /// </summary>
    public static float CalculateSuccessChance(Database.MarketingAction action, Entity office)
    {
        float successChance = action.BaseSuccessChance;
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        // Sum the marketing & sales stats from all equipment in this office
        var contentBuffer = entityManager.GetBuffer<RoomContentEntry>(office);
        var statLookupData = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();
        // An action whose desk type has both flags set gets both stats.
        if ((action.DeskType & OfficeDeskType.Marketing) != 0)
        {
            successChance += Stats.GetModifier(statLookupData, contentBuffer, StatType.Marketing);
        }
        if ((action.DeskType & OfficeDeskType.Sales) != 0)
        {
            successChance += Stats.GetModifier(statLookupData, contentBuffer, StatType.Sales);
        }
        foreach (var entry in contentBuffer)
        {
            if (entityManager.HasComponent<MarketingDesk>(entry.Value))
            {
                // Check for worker assigned to this desk
                Entity operatingWorker = Entity.Null;
                // A desk with no operator component, or with a null worker, adds no trait bonus.
                if (entityManager.HasComponent<Equipment.HasOperator>(entry.Value))
                {
                    operatingWorker = entityManager.GetComponentData<Equipment.HasOperator>(entry.Value).Worker;
                }
                if (operatingWorker != Entity.Null)
                {
                    // Add bonuses and duration modifiers from traits
                    var traits = entityManager.GetBuffer<WorkerTraitEntry>(operatingWorker);
                    // Only the first output of the Seer trait values is added.
                    WorkerTraits.GetValues(traits, WorkerTrait.Seer, out float seerBonus, out _);
                    successChance += seerBonus;
                }
            }
        }

        // Make a special reference for the Rebranding becoming more difficult with repeated use
        if (GetBrandingRepeatBonus(action, out float repeatIncrease))
        {
            successChance += repeatIncrease;
        }
        // Clamp to 0-100
        return Mathf.Clamp(successChance, 0f, 100f);
    }

    /// <summary>
    /// Applies only to the Rebranding action when its ActionName2 equals the last branding recorded
    /// in Lua. The bonus is the configured per-repeat value times the repeat count, so 3 repeats
    /// give 3 × that value. In every other case, including a count of 0 or less, it returns false
    /// with a bonus of 0.
    /// </summary>
    public static bool GetBrandingRepeatBonus(Database.MarketingAction action, out float bonus)
    {
        bonus = 0.0f;
        if (action.Name == "MarketingAction/Rebranding")
        {
            string lastPerformedBranding = DialogueLua.GetVariable("Marketing_LastBrandingAction").AsString;
            if (action.ActionName2 == lastPerformedBranding)
            {
                int repeatCount = DialogueLua.GetVariable("Marketing_BrandingRepeatCount").AsInt;
                if (repeatCount > 0)
                {
                    bonus = GameManager.Config.economy.rebrandingRepeatSuccessChanceBonus * (float)repeatCount;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Sums the first Seer value over every worker in the AssignOrders worker query, whether or not
    /// the worker sits at a desk; workers without the trait add nothing.
    /// </summary>
    public static float GetWorkerSuccessChanceBonus()
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        float bonus = 0.0f;
        var statsQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;

        var workerEntities = statsQuery.ToEntityArray(Allocator.TempJob);
        for (int i = 0; i < workerEntities.Length; i++)
        {

            DynamicBuffer<WorkerTraitEntry> workerTraitBuffer = entityManager.GetBuffer<WorkerTraitEntry>(workerEntities[i]);
            if (WorkerTraits.GetValues(workerTraitBuffer, WorkerTrait.Seer, out float minBonus, out float maxBonus))
            {
                bonus += minBonus;
            }
        }
        workerEntities.Dispose();
        return bonus;
    }


    /// <summary>
    /// Builds a rich-text star line: rating full stars, then empty stars up to five, so 3 gives
    /// three full and two empty, and a rating above 5 gets no empty stars. The quoted tag and
    /// newspaper line is added only when the tag is non-empty.
    /// </summary>
    public static string FormatRating(int rating, string tag, string newspaper)
    {
        var sb = new StringBuilder();

        // Add stars.
        sb.Append("<size=60>");
        for (int i = 0; i < rating; ++i)
        {
            sb.Append("<sprite name=\"StarFull\">");
        }
        for (int i = rating; i < 5; ++i)
        {
            sb.Append("<sprite name=\"StarEmpty\">");
        }
        sb.Append("</size>\n");

        // Tag
        if (string.IsNullOrEmpty(tag) == false)
        {
            sb.Append("<i>\"" + tag + "\" - " + newspaper + "</i>");
        }

        return sb.ToString();
    }

    static readonly string[] badReviewTags = new string[] { "PotionAttribute/Taste_Foul", "PotionAttribute/Taste_Icky", "PotionAttribute/Taste_Garbage" };
    static readonly string[] goodReviewTags = new string[] { "PotionAttribute/Taste_Delicious", "PotionAttribute/Taste_Flavorful", "PotionAttribute/Taste_Balanced" };

    // Build the result dialog message for a completed campaign
    public static string BuildDialogText(MarketingCampaign campaign)
    {
        // The action is looked up first because its Name and DeskType choose the subgoal and the
        // header below.
        Database.MarketingAction action = Database.GetItem<Database.MarketingAction>(campaign.ActionId);
        LuaTable luaData = campaign.GetLuaData();
        var sb = new StringBuilder();

        // Result text is set only for Flop, ModerateSuccess and GreatSuccess.
        string resultText = null;
        if (campaign.Result == MarketingCampaign.ResultType.Flop)
        {
            resultText = Localize.GetText("MarketingAction/Result/Flop");
        }
        else if (campaign.Result == MarketingCampaign.ResultType.ModerateSuccess)
        {
            resultText = Localize.GetText("MarketingAction/Result/ModerateSuccess");
        }
        else if (campaign.Result == MarketingCampaign.ResultType.GreatSuccess)
        {
            resultText = Localize.GetText("MarketingAction/Result/GreatSuccess");

            // Progress the goal
            Database.Goal placeToBeGoal = Database.GetItem<Database.Goal>("ThePlaceToBe");
            // On GreatSuccess, while ThePlaceToBe is Unlocked, Rebranding or Specialization
            // completes subgoal 1 and any other action completes subgoal 0, so building this text
            // changes goal state.
            if (GameManager.Goals.GetGoalStatus(placeToBeGoal.Id) == Database.Goal.Status.Unlocked)
            {
                if (action.Name == "MarketingAction/Rebranding" || action.Name == "MarketingAction/Specialization")
                {
                    GameManager.Goals.SetSubgoalStatus(placeToBeGoal.Id, 1, Database.Goal.Status.Done);
                }
                else
                {
                    GameManager.Goals.SetSubgoalStatus(placeToBeGoal.Id, 0, Database.Goal.Status.Done);
                }
            }
        }

        // Sales has separate notifications
        if ((action.DeskType & OfficeDeskType.Sales) == 0)
        {
            sb.Append(Localize.FormatText("Marketing/CampaignResult", action.LocalizedName, resultText));
            sb.Append("\n");
        }

        // ResultDetails must be a Lua string in the campaign table, and the variables in the
        // combined text are expanded from that same table.
        sb.Append((luaData.GetValue("ResultDetails") as LuaString).Text);

        return Utils.ExpandVariables(sb.ToString(), luaData);
    }

    /// <summary>
    /// Spawns a report icon for each campaign with an unseen result that is either ActiveReported
    /// or, for a Sales-only action, in Cooldown. Each icon is instantiated synchronously, parented
    /// to the quest manager's letter container and bound to the campaign Id.
    /// </summary>
    public static void AddUnreadReportIcons()
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var startMarketingCampaigns = World.DefaultGameObjectInjectionWorld.GetExistingSystem<StartMarketingCampaigns>();
        var campaignQuery = startMarketingCampaigns.campaignQuery;
        var campaigns = campaignQuery.ToComponentDataArray<MarketingCampaign>(Allocator.TempJob);
        foreach (var campaign in campaigns)
        {
            var action = Database.GetItem<Database.MarketingAction>(campaign.ActionId);
            // Because DeskType is compared by equality, only actions whose desk type is exactly
            // Sales take the Cooldown branch.
            if (campaign.State == MarketingCampaign.CampaignState.ActiveReported ||
                (action.DeskType == OfficeDeskType.Sales && campaign.State == MarketingCampaign.CampaignState.Cooldown))
            {
                if (campaign.PlayerHasSeenResult == false)
                {
                    // Existing letter icon tweens are stopped before a new icon joins their
                    // container.
                    GameManager.QuestManager.KillLetterIconTweens();
                    var instance = Addressables.InstantiateAsync("UI/MarketingReportIcon").WaitForCompletion();
                    var iconObject = instance.GetComponent<MarketingReportIcon>();
                    iconObject.transform.SetParent(GameManager.QuestManager.letterIconContainer, false);
                    iconObject.Initialize(campaign.Id);
                }
            }
        }
        campaigns.Dispose();
    }
}
