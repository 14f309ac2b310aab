/*
 * Converts a designer-edited launch strategy asset into the runtime
 * Database.LaunchMarketingStrategy record. It copies the category and tag arrays into new arrays,
 * so the record and the asset do not share them. It also turns the cooldown from game days into
 * seconds.
 */
using System;
using UnityEngine;


[CreateAssetMenu(fileName = "New Launch Strategy", menuName = "PT/Database/Launch Marketing Strategy")]
public class LaunchStrategyAsset : StaticDataAsset, IDatabaseAsset<Database.LaunchMarketingStrategy>
{
    public string strategyName;
    public PotionCategory[] potionCategories;
    public PotionTag[] potionTags;
    public float baseSuccessChance;
    public float campaignTierBonus;
    public float tpCost;
    public float cooldownDays;
    public ResearchItemAsset researchUnlock;

    public Database.LaunchMarketingStrategy Convert()
    {
        Database.LaunchMarketingStrategy convertedAsset = new Database.LaunchMarketingStrategy { Id = this.Id.Guid };

        convertedAsset.StrategyName = this.strategyName;
        convertedAsset.PotionCategories = new PotionCategory[this.potionCategories.Length];
        Array.Copy(this.potionCategories, convertedAsset.PotionCategories, convertedAsset.PotionCategories.Length);
        convertedAsset.PotionTags = new PotionTag[this.potionTags.Length];
        Array.Copy(this.potionTags, convertedAsset.PotionTags, convertedAsset.PotionTags.Length);
        convertedAsset.BaseSuccessChance = this.baseSuccessChance;
        convertedAsset.CampaignTierBonus = this.campaignTierBonus;
        convertedAsset.TPCost = this.tpCost;
        // Days become seconds as days × 24 hours × seconds per game hour, so 2 days at 30 seconds
        // per hour gives 1440.
        convertedAsset.Cooldown = this.cooldownDays * 24f * GameManager.Config.time.secondsPerGameHour;
        // With no research unlock set, ResearchUnlockId keeps its default value.
        if (this.researchUnlock != null)
        {
            convertedAsset.ResearchUnlockId = this.researchUnlock.Id.Guid;
        }

        return convertedAsset;
    }
}
