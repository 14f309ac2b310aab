/*
 * Creates launch marketing campaigns for a potion product, rolls their outcome and builds the
 * result dialog. CreateLaunchMarketing puts MarketingCampaign and LaunchMarketing components on a
 * new entity, with the success chance from MarketingCampaign.CalculateLaunchSuccessChance. It also
 * records the VIP endorsement time and the strategy start time. RollResult turns that chance into
 * a laurel count that doubles as the ResultType. BuildLaunchDialogText then reads the campaign's
 * Lua data and a review key from GetReviewCommentKey to present the outcome and advance goals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Language.Lua;

// Systems and components for the marketing campaign that launches a potion product

public class LaunchMarketingAction
{
    public static readonly string StartScript = "LaunchMarketing_Start";
    public static readonly string CleanupScript = "LaunchMarketing_Cleanup";

    public static Entity CreateLaunchMarketing(Guid productId, Guid strategyId, Guid campaignId, Guid vipId, RecipeDraft recipe, PriceSegment priceRange)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        // Create the campaign
        var actionEntity = entityManager.CreateEntity();

        MarketingCampaign campaign = new MarketingCampaign();
        LaunchMarketing launchData = new LaunchMarketing();
        launchData.StrategyId = strategyId;
        launchData.CampaignId = campaignId;
        launchData.ProductId = productId;
        launchData.EndorsementVIPId = vipId;

        // Record the currently selected VIP as having been endorsed
        if (vipId != Guid.Empty)
        {
            string vipName = VIPEndorsements.GetActor(vipId).Name;
            DialogueLua.SetActorField(vipName, "LastEndorsementTime", GameManager.Singletons.Get<GameTime>().Time);
        }

        campaign.Id = Guid.NewGuid();
        Database.LaunchMarketingStrategy strategy = Database.GetItem<Database.LaunchMarketingStrategy>(strategyId);
        Database.LaunchMarketingCampaign campaignData = Database.GetItem<Database.LaunchMarketingCampaign>(campaignId);
        // This is computed before the temporary tutorial modifiers are removed below, so this
        // launch still gets their bonus while later launches do not.
        campaign.SuccessChance = MarketingCampaign.CalculateLaunchSuccessChance(recipe, priceRange, strategyId, campaignId, vipId, Entity.Null);
        launchData.NumSalesToTrigger = 1;

        // The component keeps its default State of None.
        entityManager.AddComponentData(actionEntity, campaign);
        entityManager.AddComponentData(actionEntity, launchData);
        entityManager.AddComponentData(actionEntity, new DebugName { Value = "Launch Marketing" });

        // Clear out any temporary launch marketing modifiers (for tutorial)
        Stats.RemoveGlobalModifiers(GlobalModifierType.TemporaryLaunchMarketingSuccessChance);

        // Remember the cooldown time
        var startMarketingCampaignsSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<StartMarketingCampaigns>();
        // Start times are keyed by strategy Id, so a new launch with the same strategy overwrites
        // the earlier time.
        startMarketingCampaignsSystem.launchStrategyStartTimes[strategyId] = GameManager.Singletons.Get<GameTime>().Time;

        return actionEntity;
    }

    // The result's enum values are also the # of laurels for the product.
    public static MarketingCampaign.ResultType RollResult(float successChance)
    {
        // A flop counts for 1
        int numLaurels = 1;

        // All campaigns use 3 rolls
        for (int i = 0; i < 3; ++i)
        {
            if (UnityEngine.Random.Range(0.0f, 100.0f) < successChance)
            {
                ++numLaurels;
            }
        }

        // If we have an epic success, it goes to a 2nd stage where we should get lucky twice
        if (numLaurels == (int)MarketingCampaign.ResultType.EpicSuccess - 1)
        {
            int numBonus = 0;
            int numChances = 2;
            for (int i = 0; i < numChances; ++i)
            {
                if (UnityEngine.Random.Range(0.0f, 100.0f) < successChance)
                {
                    ++numBonus;
                }
            }
            if (numChances == numBonus)
            {
                ++numLaurels;
            }
        }

        Debug.Log(string.Format("Roll launch marketing: {0} -> {1}", successChance, numLaurels));

        return (MarketingCampaign.ResultType)numLaurels;
    }

    /// <summary>
    /// Builds the text for a finished launch: title, product name, and a star rating with a review
    /// quote from a random newspaper. It then adds the outcome, the tag line for results other than
    /// Flop, a fame line when Fame is above zero, and goal progress for Success or better. The
    /// campaign's Lua table must hold numeric TagDuration and Fame entries.
    /// </summary>
    public static string BuildLaunchDialogText(MarketingCampaign campaign, Guid productId)
    {
        int numLaurels = 1;
        string commentKey = null;
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity productEntity = Inventory.Database.GetUnit(productId).entity;
        var potion = entityManager.GetComponentData<Potion>(productEntity);
        string productName = potion.Name.ToString();

        var sb = new StringBuilder();
        sb.Append(Localize.GetText("LaunchMarketing/Title"));
        sb.Append("\n");
        sb.Append("<size=+5><nobr><u>    " + productName + "    </u></nobr></size>\n\n");
        string tagLine = "";

        LuaTable luaData = campaign.GetLuaData();
        // TagDuration is truncated to whole days before being pluralized.
        string dayString = Localize.Pluralize((int)(luaData.GetValue("TagDuration") as LuaNumber).Number, "day", false);
        // Laurel counts match the result's enum value; a None result keeps the initial 1 and an
        // empty tag line, and EpicSuccess uses a second format with two trend tags.
        switch (campaign.Result)
        {
            case MarketingCampaign.ResultType.Flop:
                numLaurels = 1;
                break;
            case MarketingCampaign.ResultType.ModerateSuccess:
                numLaurels = 2;
                tagLine = Localize.FormatText("LaunchMarketing/ResultTags",
                    productName,
                    Localize.GetText("PotionAttribute/Trend_Noticed"),
                    dayString);
                break;
            case MarketingCampaign.ResultType.Success:
                numLaurels = 3;
                tagLine = Localize.FormatText("LaunchMarketing/ResultTags",
                    productName,
                    Localize.GetText("PotionAttribute/Trend_Accepted"),
                    dayString);
                break;
            case MarketingCampaign.ResultType.GreatSuccess:
                numLaurels = 4;
                tagLine = Localize.FormatText("LaunchMarketing/ResultTags",
                    productName,
                    Localize.GetText("PotionAttribute/Trend_Praised"),
                    dayString);
                break;
            case MarketingCampaign.ResultType.EpicSuccess:
                numLaurels = 5;
                tagLine = Localize.FormatText("LaunchMarketing/ResultTags2",
                    productName,
                    Localize.GetText("PotionAttribute/Trend_Adored"),
                    Localize.GetText("PotionAttribute/Trend_Hot"),
                    dayString);
                break;
        }
        commentKey = GetReviewCommentKey(productId, numLaurels);

        // The integer Range excludes its top value, so one of Paper1 to Paper3 is picked.
        int newspaperIndex = UnityEngine.Random.Range(1, 4);
        sb.Append(MarketingCampaign.FormatRating(numLaurels,
            Localize.GetText(commentKey),
            Localize.GetText(string.Format("LaunchMarketing/Result/Paper{0}", newspaperIndex))));
        sb.Append("\n\n");

        // The outcome key is built from the enum name, as in Marketing/Result/GreatSuccess.
        string outcome1 = Localize.GetText("Marketing/Result/" + campaign.Result.ToString());
        string outcome2 = Localize.GetText("LaunchMarketing/ResultText");
        sb.AppendFormat(outcome2, outcome1);
        sb.Append("\n\n");

        if (campaign.Result != MarketingCampaign.ResultType.Flop)
        {
            sb.Append(tagLine);
            sb.Append("\n\n");
        }

        // Increased fame
        if ((float)(luaData.GetValue("Fame") as LuaNumber).Number > 0)
        {
            sb.Append(Utils.ExpandVariables(Localize.GetText("LaunchMarketing/FameIncreased"), luaData));
        }

        // Success or better completes subgoal 1 of Limelight and subgoal 0 of ThePlaceToBe, each
        // only while that goal is Unlocked.
        if (campaign.Result == MarketingCampaign.ResultType.Success ||
            campaign.Result == MarketingCampaign.ResultType.GreatSuccess ||
            campaign.Result == MarketingCampaign.ResultType.EpicSuccess)
        {
            // Progress the goal
            Database.Goal limelightGoal = Database.GetItem<Database.Goal>("Limelight");
            if (GameManager.Goals.GetGoalStatus(limelightGoal.Id) == Database.Goal.Status.Unlocked)
            {
                GameManager.Goals.SetSubgoalStatus(limelightGoal.Id, 1, Database.Goal.Status.Done);
            }

            // Progress the goal
            Database.Goal placeToBeGoal = Database.GetItem<Database.Goal>("ThePlaceToBe");
            if (GameManager.Goals.GetGoalStatus(placeToBeGoal.Id) == Database.Goal.Status.Unlocked)
            {
                GameManager.Goals.SetSubgoalStatus(placeToBeGoal.Id, 0, Database.Goal.Status.Done);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Picks a review key from the configured comments. A comment qualifies when the rating lies
    /// within its bounds (0 means unbounded) and the product has its tag at a matching weight (a
    /// weight of 0 matches any). Only the highest-Importance group is used: one comment is picked
    /// at random, then one of its comma-separated text keys. With no match, the result is an empty
    /// string.
    /// </summary>
    public static string GetReviewCommentKey(Guid productId, int rating)
    {
        Entity productEntity = Inventory.Database.GetUnit(productId).entity;
        List<PotionAttribute> tags = Potion.GetAttributes(productEntity);
        var comments = from c in GameManager.Config.launchMarketingComments
                       where (c.MinRating == 0 || rating >= c.MinRating) && (c.MaxRating == 0 || rating <= c.MaxRating)
                       where tags.Any(t => t.Tag == c.Tag && (c.TagWeight == 0 || t.Weight == c.TagWeight))
                       group c by c.Importance into g
                       orderby g.Key descending
                       select g;
        if (comments.Any() == false)
        {
            return "";
        }

        // Groups are ordered by Importance, highest first, so First returns the most important
        // group.
        var chosenComments = comments.First().ToList();
        var chosenComment = chosenComments[UnityEngine.Random.Range(0, chosenComments.Count)];
        var keys = chosenComment.TextKey.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
        var choice = keys[UnityEngine.Random.Range(0, keys.Length)];
        return "LaunchMarketing/Review/" + choice;
    }
}
