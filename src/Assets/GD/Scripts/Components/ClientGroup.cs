using System;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// One entry per customer group in the game state's buffer, holding both its configured spawn data
/// and its current spawn schedule.
/// </summary>
public struct ClientGroup : IBufferElementData
{
    [Unity.Properties.DontCreateProperty]
    public Guid CustomerGroupId;
    public bool Enabled;
    public float Fame;

    public CustomerSpawnData SpawnData;

    public int NumCustomersBaseline;
    public int NumCustomers;
    public float BulkCustomerChance;
    public float RegularCustomerChance;

    public int NumCustomersCurrent; // number of customers to spawn for this client group at the current time of day
    public int NumDailyCustomers; // debug ui
    public float LastSpawnTime; // the last time a customer was spawned for this group
    public float NextSpawnTime;
    public int DailyCustomerRecord;

    /// <summary>
    /// Returns a random delay in real seconds until the next spawn for a group with numDaily
    /// customers per game day. A numDaily of zero gives an infinite delay.
    /// </summary>
    public static float CalculateInterval(int numDaily, float secondsPerGameHour, float clamp)
    {
        // Converts the daily count into customers per game second, then into customers per real
        // second. For example, 24 per day at 60 real seconds per game hour gives 1/60 per second.
        float num_per_game_sec = numDaily / (24 * 60 * 60f);
        num_per_game_sec /= (secondsPerGameHour / 3600f);

        // r lies in [-0.49999, 0.00001], so with a clamp of 1 the log argument stays in (0, 0.5].
        // With r = -0.25 the result is -ln(0.25) * 60, about 83 seconds.
        float r = UnityEngine.Random.value / 2f;
        r = r - 0.49999f;
        return -math.log(0.5f + r * clamp) / num_per_game_sec;
    }
}
