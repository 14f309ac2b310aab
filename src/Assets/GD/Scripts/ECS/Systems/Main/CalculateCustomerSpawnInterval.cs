/*
 * Recomputes each enabled client group's daily and current customer counts and schedules its next
 * spawn time. It runs after SpawnCustomers. It recalculates whenever any entity carries
 * ClientGroupsUpdated, and otherwise only once the configured number of game hours has passed
 * since GameState.LastClientGroupsUpdateTime, which it stamps at the end.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(SpawnCustomers))]
public class CalculateCustomerSpawnInterval : SystemBase
{
    EntityQuery _query;

    protected override void OnCreate()
    {
        RequireSingletonForUpdate<GameInitialized>();

        _query = GetEntityQuery(typeof(ClientGroupsUpdated));
    }

    protected override void OnUpdate()
    {
        var gameStateEntity = GetSingletonEntity<GameState>();
        var gameState = GetSingleton<GameState>();
        var currentTime = GetSingleton<GameTime>().Time;
        float updateTime = GameManager.Config.customers.clientGroupUpdateIntervalHours * GameManager.Config.time.secondsPerGameHour;
        if (_query.IsEmpty)
        {
            if (currentTime < gameState.LastClientGroupsUpdateTime + updateTime)
                return;
        }
        Debug.Log( "*** RECALCULATE CLIENT GROUPS" );

        var items = GetBuffer<ClientGroup>(gameStateEntity);
        var modifiers = GetBuffer<ClientGroupModifier>(gameStateEntity);
        var customerSpawnCurve = GameManager.Config.customers.dailyCustomerSpawnCurve;
        var time = GetSingleton<GameTime>().GetWorldTime();
        // Fraction of the day elapsed, used to sample the spawn curve: 6:30 gives 390/1440, about
        // 0.27.
        float elapsed = ((time.Hour * 60f) + time.Minute) / (float)1440;
        float curveArea = GameManager.Config.dailyCustomerCurveArea;

        //Baseline. It's affected by items, segments, rep.
        var flatModifier = Stats.GetGlobalContentModifier(StatType.NumCustomersAdditionalBaseline,
            Guid.Empty, PotionCategory.None);
        float num_customers_modifier = 1.0f + Stats.GetGlobalContentModifier(StatType.NumCustomers,
            Guid.Empty, PotionCategory.None) / 100.0f;

        float secondsPerGameHour = GameManager.Config.time.secondsPerGameHour;
        float spawnMultiplier = GameManager.HouseSceneManager.Scene.customerSpawnMultiplier;
        float clamp = GameManager.HouseSceneManager.Scene.customerSpawnClampFactor;
        // Enabled groups are counted first so the flat bonus can be split evenly. The division
        // only happens inside the loop for an enabled group, so numGroups is at least 1 there.
        float numGroups = 0;
        foreach (var group in items)
            if (group.Enabled)
                numGroups++;

        for (int i = 0; i < items.Length; i++)
        {
            if (!items[i].Enabled)
                continue;

            var group = items[i];
            var item = Database.GetItem<Database.CustomerGroup>(group.CustomerGroupId);
            
            float baseline = 0;
            float multiplier = 1.0f;
            foreach (var modifier in modifiers)
            {
                // Multipliers add their deviations rather than multiply: 1.2 and 0.9 give 1 + 0.2
                // - 0.1 = 1.1. Global modifiers count only when they carry no mood chance, while
                // group-specific ones always count.
                if ((modifier.CustomerMoodChance == 0 && modifier.GroupId == Guid.Empty) || modifier.GroupId == items[i].CustomerGroupId)
                    multiplier += (modifier.BaselineMultiplier - 1.0f);
            }

            baseline += group.SpawnData.NumCustomers;
            // Example: SpawnData.NumCustomers 10, Fame 1.2, multiplier 1.5, other factors 1.0,
            // NumCustomersBaseline 2, and a flat bonus of 6 over 3 groups give 18 + 2 + 2 = 22
            // daily customers.
            baseline = baseline * group.Fame * multiplier * spawnMultiplier * num_customers_modifier +
                group.SpawnData.NumCustomersBaseline + flatModifier / numGroups;

            //Full baseline.
            group.NumDailyCustomers = Mathf.RoundToInt(baseline);
            // Current value depends on time of day.
            if (curveArea != 0)
                baseline /= curveArea;
            // The daily total is divided by the curve's area, and the curve value at the current
            // time then scales it into the count that drives spawn intervals.
            group.NumCustomersCurrent = Mathf.RoundToInt(baseline * customerSpawnCurve.Evaluate(elapsed));

            if (GameManager.Config.debug.showCustomerSpawnRates)
                Debug.Log(string.Format("SpawnRate {0} time {1}: {2} * {3} = {4}",
                    item.LocalizedName, elapsed, baseline, customerSpawnCurve.Evaluate(elapsed),
                    group.NumCustomersCurrent));

            // Groups whose current count is zero or less keep their previous NextSpawnTime.
            if (group.NumCustomersCurrent > 0)
            {
                group.NextSpawnTime = ClientGroup.CalculateInterval(group.NumCustomersCurrent,
                    secondsPerGameHour, clamp);
                // A group that has spawned before is scheduled relative to its last spawn;
                // otherwise the interval alone stands as an absolute time. A time already past is
                // moved to just after now, so the group spawns on the next pass.
                if (group.LastSpawnTime != 0)
                    group.NextSpawnTime += group.LastSpawnTime;
                if( group.NextSpawnTime < currentTime )
                    group.NextSpawnTime = currentTime + 0.1f;
            }

            items[i] = group;
        }

        gameState.LastClientGroupsUpdateTime = currentTime;
        SetSingleton(gameState);
    }
}
