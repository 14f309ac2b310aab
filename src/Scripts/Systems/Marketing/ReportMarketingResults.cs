/*
 * Turns each marketing campaign that has just become Active into a player-facing report, once per
 * campaign. For every such campaign it runs a Lua start script from the Dialogue System
 * environment, stores the returned table on the campaign, lets the table override the result and
 * sets the campaign's end time. It then posts a notification, adds a report icon and moves the
 * campaign to ActiveReported so it is not reported again. Successful market predictions skip the
 * icon and start a spirit conversation after the loop instead. UpdateMarketingActions later picks
 * the campaigns up from ActiveReported.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

using PixelCrushers.DialogueSystem;

[UpdateInGroup(typeof(PresentationSystemGroup))]
public partial class ReportMarketingResults : SystemBase
{
    private EntityQuery _marketingQuery;

    protected override void OnCreate()
    {
        _marketingQuery = GetEntityQuery(new ComponentType[]
        {
            ComponentType.ReadOnly<MarketingCampaign>()
        });

        RequireForUpdate(_marketingQuery);
    }

    protected override void OnUpdate()
    {
        var time = GetSingleton<GameTime>().Time;

        // Both arrays come from the same query, so index i refers to the same campaign in each;
        // both are TempJob allocations and are disposed at the end of the update.
        var entities = _marketingQuery.ToEntityArray(Allocator.TempJob);
        var campaigns = _marketingQuery.ToComponentDataArray<MarketingCampaign>(Allocator.TempJob);

        int spiritPredictionIndex = -1;

        for (int i = 0; i < entities.Length; i++)
        {
            var entity = entities[i];
            var campaign = campaigns[i];

            if (campaign.State == MarketingCampaign.CampaignState.Active)
            {
                var marketingAction = Database.GetItem<Database.MarketingAction>(campaign.ActionId);

                string startScript;

                // Stays Guid.Empty for desk campaigns; only launch campaigns supply a product,
                // which later adds PotionId to the script table and the product name to the
                // notification.
                var productId = System.Guid.Empty;

                // Launch campaigns use the shared launch start script instead of the action's own.
                if (HasComponent<LaunchMarketing>(entity))
                {
                    var launchMarketingComponent = GetComponent<LaunchMarketing>(entity);

                    startScript = LaunchMarketingAction.StartScript;
                    productId = launchMarketingComponent.ProductId;
                }
                else
                {
                    startScript = marketingAction.StartScript;
                }

                string productName = "";

                // The script is looked up by name as a global Lua value; if it is absent or not a
                // function, the Lua step is skipped and the campaign keeps the result rolled by
                // StartMarketingCampaigns.
                var luaFunction = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(startScript) as Language.Lua.LuaFunction;
                if (luaFunction != null)
                {
                    // setup the parameters
                    var par = new Language.Lua.LuaTable();

                    par.SetNameValue("Worker", new Language.Lua.LuaString(campaign.WorkerName.ToString()));
                    par.SetNameValue("Parameters", new Language.Lua.LuaString(marketingAction.ParameterTable));
                    par.SetNameValue("Result", new Language.Lua.LuaString(campaign.Result.ToString()));
                    par.SetNameValue("PotionCategory", new Language.Lua.LuaString(campaign.TargetedCategory.ToString()));
                    par.SetNameValue("RecipeId", new Language.Lua.LuaString(campaign.TargetedRecipeId.ToString()));

                    if (productId != Guid.Empty)
                    {
                        var inventoryDataBase = InventoryDatabase.GetDatabase();
                        var potionInfo = inventoryDataBase[productId];

                        productName = potionInfo.name.ToString();
                        par.SetNameValue("PotionId", new Language.Lua.LuaString(productId.ToString()));
                    }

                    try
                    {
                        // SetLuaData runs before Result and Duration are read, so the table stays
                        // on the campaign even if a key is missing; a missing key makes the cast
                        // yield null and the next access throws, which the catch logs, leaving
                        // EndTime unchanged.
                        var resTable = luaFunction.Invoke(par) as Language.Lua.LuaTable;
                        campaign.SetLuaData(resTable);

                        MarketingCampaign.ResultType result;
                        // The match against the enum names ignores case, and an unrecognised
                        // string keeps the earlier result.
                        if (Enum.TryParse((resTable.GetValue("Result") as Language.Lua.LuaString).Text, true, out result))
                        {
                            campaign.Result = result;
                        }

                        // Duration is given in days: a Duration of 2 becomes 2 * 24 * 60 * 60 =
                        // 172800 world seconds added to the current time.
                        float duration = (float)(resTable.GetValue("Duration") as Language.Lua.LuaNumber).Number;
                        campaign.EndTime = time + GameTime.WorldSecondsToTime(duration * 24 * 60 * 60);
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogError("Error in marketing script " + startScript + ": " + ex);
                    }
                }


                var text = "Marketing/CampaignResult";
                var localizedKey0 = "Marketing/Result/" + campaign.Result;
                string localizedKey1 = null;

                if (HasComponent<LaunchMarketing>(entity))
                {
                    LaunchMarketingAction.BuildLaunchDialogText(campaign, productId);

                    if (productId != Guid.Empty)
                    {
                        localizedKey1 = productName;
                    }
                }
                else if(marketingAction.Name == "MarketingAction/MarketPrediction" && campaign.Result != MarketingCampaign.ResultType.Flop)
                {
                    // A non-flop market prediction is marked so that it gets no report icon and
                    // triggers the spirit conversation after the loop; if several report in one
                    // update, only the last index is kept.
                    localizedKey1 = marketingAction.ActionName + "/Name";
                    spiritPredictionIndex = i;
                }
                else
                {
                    MarketingCampaign.BuildDialogText(campaign);
                    localizedKey1 = marketingAction.ActionName + "/Name";
                }

                if (spiritPredictionIndex != i)
                {
                    GameManager.QuestManager.KillLetterIconTweens();
                    var handle = UnityEngine.AddressableAssets.Addressables.InstantiateAsync("UI/MarketingReportIcon");
                    // WaitForCompletion blocks until the addressable prefab is loaded and
                    // instantiated, so the icon is set up within this same update.
                    var marketingReportIcon = handle.WaitForCompletion().GetComponent<MarketingReportIcon>();
                    marketingReportIcon.transform.SetParent(GameManager.QuestManager.letterIconContainer, false);
                    marketingReportIcon.Initialize(campaign.Id);
                }

                // The name key (action or product name) goes into LocalizedKey0 and the result key
                // into LocalizedKey1.
                GameEvent.Create(new NotificationEvent()
                {
                    TextKey = text,
                    LocalizedKey0 = localizedKey1,
                    LocalizedKey1 = localizedKey0
                }, lateUpdate: true);

                // ActiveReported stops the campaign from being reported again. The copy is written
                // to the entity and also back into the array, which the prediction check after the
                // loop reads.
                campaign.State = MarketingCampaign.CampaignState.ActiveReported;

                SetComponent(entity, campaign);
                campaigns[i] = campaign;
            }
        }

        if (spiritPredictionIndex != -1)
        {
            if (campaigns[spiritPredictionIndex].Result == MarketingCampaign.ResultType.Flop)
            {
                DialogueManager.StartConversation("Spirit/PredictionFail");
            }
            else
            {
                // do nice stuff, prediction is correct
                var selection = UnityEngine.Random.Range(1, 2);
                DialogueManager.StartConversation(string.Format("Spirit/PredictionSuccess/{0}", selection));
            }
        }

        entities.Dispose();
        campaigns.Dispose();
    }
}
