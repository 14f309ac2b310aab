using Unity.Entities;
using Unity.Profiling;
using Unity.Collections;
using UnityEngine;
using System.Collections.Generic;

using PixelCrushers.DialogueSystem;

[UpdateInGroup(typeof(PlanningSystemGroup))]
public partial class StartMarketingCampaigns : SystemBase, ISaveDataOwner
{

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
        data.LaunchStrategyStartTimes = new System.Collections.Generic.Dictionary<System.Guid, float>(launchStrategyStartTimes);
    }

    public void ReadSaveData(SaveData data)
    {
        if (data.LaunchStrategyStartTimes != null)
        {
            launchStrategyStartTimes = new System.Collections.Generic.Dictionary<System.Guid, float>(data.LaunchStrategyStartTimes);
        }
        else
        {
            launchStrategyStartTimes.Clear();
        }
    }

    public MarketingCampaign.ResultType RollCampaignResult(float successChance)
    {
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
