/*
 * Moves marketing campaigns from waiting to Active and keeps the launch-strategy start times in
 * the save game. Each update first counts this frame's purchase events per item. Launch campaigns
 * still in state None add those counts to a running sales total and go Active once it reaches
 * their trigger, while desk campaigns without LaunchMarketing go Active as soon as they are
 * Started. Both paths roll the campaign result on activation, and ReportMarketingResults then
 * reports the Active ones. Save registration waits for the game manager's initialization event.
 */
using Unity.Entities;
using Unity.Profiling;
using Unity.Collections;
using UnityEngine;
using System.Collections.Generic;

using PixelCrushers.DialogueSystem;

[UpdateInGroup(typeof(PlanningSystemGroup))]
public partial class StartMarketingCampaigns : SystemBase, ISaveDataOwner
{

    /// <summary>
    /// Replaced or cleared on every load and copied whole into each save.
    /// </summary>
    public Dictionary<System.Guid, float> launchStrategyStartTimes = new Dictionary<System.Guid, float>();
    
    public EntityQuery equipmentQuery;
    public EntityQuery marketingDeskQuery;
    public EntityQuery campaignQuery;
    private EntityQuery _marketingQuery;

    protected override void OnCreate()
    {
        equipmentQuery = GetEntityQuery(new EntityQueryDesc[]
        {
            new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<RoomContent>(),
                    ComponentType.ReadOnly<EntityPrefab>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>(),
                }
            }
        });

        marketingDeskQuery = GetEntityQuery(new ComponentType[]
        {
            ComponentType.ReadOnly<MarketingDesk>(),
            ComponentType.ReadOnly<MultiPhaseEquipment>(),
        });

        campaignQuery = GetEntityQuery(new ComponentType[]
        {
            ComponentType.ReadOnly<MarketingCampaign>()
        });

        _marketingQuery = GetEntityQuery(new[] {
            new EntityQueryDesc() {
                Any = new ComponentType[] {
                    ComponentType.ReadOnly<LaunchMarketing>(),
                    ComponentType.ReadOnly<MarketingCampaign>(),
                }
            }
        });

        RequireForUpdate(_marketingQuery);

        // Registration with the SaveManager is deferred to the initialization event, and the
        // handler unsubscribes itself so it runs only once.
        GameManager.Instance.OnInitialized += OnInitHook;
    }

    void OnInitHook()
    {
        GameManager.SaveManager.AddSaveDataOwner(this);
        GameManager.SaveManager.AddPreLoadCallback(OnBeforeLoad);
        GameManager.Instance.OnInitialized -= OnInitHook;
    }

    public void OnBeforeLoad(EntityManager manager)
    {
        launchStrategyStartTimes.Clear();
    }

    public void WriteSaveData(SaveData data)
    {
        // A copy is written so that later changes to the live dictionary do not alter the save
        // data.
        data.LaunchStrategyStartTimes = new System.Collections.Generic.Dictionary<System.Guid, float>(launchStrategyStartTimes);
    }

    public void ReadSaveData(SaveData data)
    {
        // Saves without the dictionary load as empty rather than keeping times from the previous
        // session.
        if (data.LaunchStrategyStartTimes != null)
        {
            launchStrategyStartTimes = new System.Collections.Generic.Dictionary<System.Guid, float>(data.LaunchStrategyStartTimes);
        }
        else
        {
            launchStrategyStartTimes.Clear();
        }
    }

    protected override void OnUpdate()
    {
        var time = GetSingleton<GameTime>().Time;

        // Count this frame's sales per product
        var sales = new NativeHashMap<System.Guid, int>(8, Allocator.Temp);
        Entities.WithoutBurst().ForEach((in Shop.PurchaseEvent purchase) =>
        {
            // TryGetValue leaves count at 0 for a new item, so the first purchase stores 1 and a
            // third purchase of the same item in the frame stores 3.
            sales.TryGetValue(purchase.ItemId, out var count);
            sales[purchase.ItemId] = count + 1;
        }).Run();

        // A product launch starts once the product has sold often enough
        Entities
            .WithName("Start_Launch_Marketing")
            .WithoutBurst()
            .ForEach((Entity entity, ref MarketingCampaign campaign, ref LaunchMarketing launch) =>
            {
                // Only campaigns still waiting to trigger count sales; once Active, they are
                // ignored here.
                if (campaign.State != MarketingCampaign.CampaignState.None)
                {
                    return;
                }

                if (sales.TryGetValue(launch.ProductId, out var numSold))
                {
                    launch.NumSales += numSold;
                }

                // With NumSalesToTrigger 10, a total of 9 keeps waiting, and the frame that brings
                // the total to 10 or more activates the campaign.
                if (launch.NumSales < launch.NumSalesToTrigger)
                {
                    return;
                }

                launch.TriggerTime = time;
                // The launch result uses LaunchMarketingAction's own roll, not RollCampaignResult.
                campaign.Result = LaunchMarketingAction.RollResult(campaign.SuccessChance);
                campaign.State = MarketingCampaign.CampaignState.Active;
            }).Run();

        // A campaign finished at a marketing desk rolls its result and goes live (reported by ReportMarketingResults)
        Entities
            .WithName("Start_Marketing_Campaigns")
            .WithNone<LaunchMarketing>()
            .WithoutBurst()
            .ForEach((Entity entity, ref MarketingCampaign campaign) =>
            {
                // Launch campaigns are excluded by WithNone, so only desk campaigns reach this
                // Started check.
                if (campaign.State != MarketingCampaign.CampaignState.Started)
                {
                    return;
                }

                campaign.Result = RollCampaignResult(campaign.SuccessChance);
                campaign.State = MarketingCampaign.CampaignState.Active;
            }).Run();

        sales.Dispose();
    }

    public MarketingCampaign.ResultType RollCampaignResult(float successChance)
    {
        // successChance is a percentage: each roll is uniform over 0 to 100 and passes when it
        // does not exceed the chance. With 70, the first roll flops 30% of the time, and of the
        // rest the second roll gives ModerateSuccess 30% of the time, so the outcomes are 30%
        // Flop, 21% ModerateSuccess and 49% GreatSuccess.
        if (UnityEngine.Random.Range(0.0f, 100.0f) > successChance)
        {
            Debug.Log($"Roll marketing: {successChance} -> Flop");
            return MarketingCampaign.ResultType.Flop;
        }
        if (UnityEngine.Random.Range(0.0f, 100.0f) > successChance)
        {
            Debug.Log($"Roll marketing: {successChance} -> ModerateSuccess");
            return MarketingCampaign.ResultType.ModerateSuccess;
        }
        
        Debug.Log($"Roll marketing: {successChance} -> GreatSuccess");
        return MarketingCampaign.ResultType.GreatSuccess;
    }

}
