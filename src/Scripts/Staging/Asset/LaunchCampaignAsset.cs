/*
 * Editor asset whose Convert builds a LaunchMarketingCampaign database record, copying the name,
 * bonus tier and cost and taking its Id from the asset's Guid.
 */
using System;
using static Database;
using UnityEngine;

[CreateAssetMenu(menuName = "PT/Database/Launch Marketing Campaign", fileName = "New Launch Campaign")]
public class LaunchCampaignAsset : StaticDataAsset, IDatabaseAsset<LaunchMarketingCampaign>
{
    public string campaignName;
    public int bonusTier; //The effect of surpassing a certain threshold of demand
    public int cost;

    public ResearchItemAsset researchUnlock;

    public LaunchMarketingCampaign Convert()
    {
        var result = new LaunchMarketingCampaign()
        {
            Id = Id.Guid
        };
        
        result.CampaignName = campaignName;
        result.BonusTier = bonusTier;
        result.Cost = cost;
        
        // With no research asset assigned, ResearchUnlockId keeps its default value.
        if (researchUnlock != null)
        {
            result.ResearchUnlockId = researchUnlock.Id.Guid;
        }

        return result;
    }
}
