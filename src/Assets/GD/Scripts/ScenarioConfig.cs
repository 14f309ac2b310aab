/*
 * Holds the per-scenario settings a game starts with. CopyFromConfig fills most of them from the
 * global GameConfiguration and from the house scene whose id matches. It builds new arrays for
 * price points and rival phases, so the scenario keeps its own values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ScenarioConfig
{
    public enum AllowedEvents { None = 0, NoDisasters = 1, All = 2 }

    public int startingIngredientSet;
    public int startingMoney;
    public int startingBonus;
    public AllowedEvents allowedEvents;
    public int ingredientGrowthModifier;
    public Dictionary<Guid, CustomerSpawnData> customerProfiles;
    public int[] potionPricePoints;
    public GameConfiguration.WorkerPayRates workerPayRates;
    public Dictionary<PotionTag, PotionAppealValue> potionAppealValues;

    // Worker Hire and Fire
    public int maxHireableWorkers;
    public int newWorkersMin;
    public int newWorkersMax;
    public int removeWorkersMin;
    public int removeWorkersMax;
    public RivalConfig[] rivalPhases;

    [Serializable]
    public struct RivalConfig
    {
        public int MaxPotionTypesPerSegment;
        public float MinPotionAppeal;
        public float MaxPotionAppeal;
        public int NumPassiveStatesToFinish;

        public RivalConfig(RivalPhase phase)
        {
            MaxPotionTypesPerSegment = phase.MaxPotionTypesPerSegment;
            MinPotionAppeal = phase.MinPotionAppeal;
            MaxPotionAppeal = phase.MaxPotionAppeal;
            NumPassiveStatesToFinish = phase.NumPassiveStatesToFinish;
        }
    }

    public void CopyFromConfig(GameConfiguration config, string sceneId)
    {
        startingMoney = config.economy.startingCredits;
        // Ingredient growth starts unmodified, and allowedEvents is set to All at the end.
        ingredientGrowthModifier = 0;

        potionPricePoints = new int[config.economy.potionPricePoints.Length];
        // A fresh array is used, so changing the scenario's price points leaves the configuration
        // untouched.
        Array.Copy(config.economy.potionPricePoints, potionPricePoints, potionPricePoints.Length);

        workerPayRates = config.workers.workerPayRates;
        maxHireableWorkers = config.workers.workerGeneration.MaxHireableWorkers;
        newWorkersMin = config.workers.workerGeneration.NewWorkersMin;
        newWorkersMax = config.workers.workerGeneration.NewWorkersMax;
        removeWorkersMin = config.workers.workerGeneration.RemoveWorkersMin;
        removeWorkersMax = config.workers.workerGeneration.RemoveWorkersMax;

        rivalPhases = new RivalConfig[config.ai.rivalPhases.Length];
        for (int i = 0; i < config.ai.rivalPhases.Length; i++)
        {
            rivalPhases[i] = new RivalConfig(config.ai.rivalPhases[i]);
        }

        // The scene is looked up by sceneId, and each of its customer spawns maps the group's Guid
        // to its spawn data. Dictionary.Add throws if the same group appears twice.
        HouseSceneSettings sceneSettings = Array.Find(GameManager.Config.scenes.sceneSettings,
            (HouseSceneSettings s) => { return s.sceneId == sceneId; });
        customerProfiles = new Dictionary<Guid, CustomerSpawnData>();
        foreach (HouseSceneSettings.CustomerSpawns spawn in sceneSettings.customerSpawns)
            customerProfiles.Add(spawn.customerGroup.Id.Guid, spawn.spawnSettings.SpawnData);

        // Potion appeal values are parsed from the customer configuration's appeal data.
        potionAppealValues = GameConfiguration.ReadPotionAppealData(config.customers.potionAppealValueData);

        allowedEvents = AllowedEvents.All;
    }
}
