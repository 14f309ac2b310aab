/*
 * Ends and removes marketing campaigns as game time passes. A reported campaign whose end time has
 * passed runs its Lua cleanup script with the data stored by the start script, then enters
 * Cooldown for the action's cooldown. When the cooldown passes, the entity is destroyed if the
 * player has seen the result, or it is parked in Done until they have. The system runs after
 * StartMarketingCampaigns in the planning group.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Profiling;
using System;

using UnityEngine;

using PixelCrushers.DialogueSystem;

[UpdateAfter(typeof(StartMarketingCampaigns))]
[UpdateInGroup(typeof(PlanningSystemGroup))]
public partial class UpdateMarketingActions : SystemBase
{

    protected override void OnUpdate()
    {
        // Entities cannot be destroyed inside the ForEach, so destruction is recorded here and
        // played back after the loop.
        var ecb = new EntityCommandBuffer(Allocator.TempJob);

        var gameTime = GetSingleton<GameTime>().Time;

        Entities.ForEach((Entity entity, ref MarketingCampaign campaign) =>
        {
            if (campaign.State == MarketingCampaign.CampaignState.ActiveReported && gameTime > campaign.EndTime)
            {
                var marketingAction = Database.GetItem<Database.MarketingAction>(campaign.ActionId);

                string cleanUpScript;
                if (HasComponent<LaunchMarketing>(entity))
                {
                    cleanUpScript = LaunchMarketingAction.CleanupScript;
                }
                else
                {
                    cleanUpScript = marketingAction.CleanupScript;
                }

                // Launch campaigns use the shared launch cleanup script; a missing script skips
                // only the Lua step, and the campaign still enters Cooldown.
                var luaFunction = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(cleanUpScript) as Language.Lua.LuaFunction;
                if (luaFunction != null)
                {
                    // setup the parameters
                    var par = campaign.GetLuaData();

                    try
                    {
                        luaFunction.Invoke(par);

                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogError("Error in marketing script " + cleanUpScript + ": " + ex);
                    }
                }

                campaign.State = MarketingCampaign.CampaignState.Cooldown;
                // Cooldown is already in game seconds from MarketingActionAsset.Convert, so it is
                // added directly; with a non-negative cooldown, the strict greater-than check
                // keeps the campaign from leaving Cooldown in the same update.
                campaign.EndTime = gameTime + marketingAction.Cooldown;
            }

            if (campaign.State == MarketingCampaign.CampaignState.Cooldown && gameTime > campaign.EndTime)
            {
                // The stored Lua data is deleted along with the entity once the player has seen
                // the result; otherwise Done waits for that flag, which the block below checks on
                // each later update.
                if (campaign.PlayerHasSeenResult)
                {
                    campaign.DeleteLuaData();
                    ecb.DestroyEntity(entity);
                }
                else
                {
                    campaign.State = MarketingCampaign.CampaignState.Done;
                }
            }

            if (campaign.State == MarketingCampaign.CampaignState.Done && campaign.PlayerHasSeenResult)
            {
                campaign.DeleteLuaData();
                ecb.DestroyEntity(entity);
            }

        }).WithoutBurst().Run();

        ecb.Playback(EntityManager);
        ecb.Dispose();
    }
}
