/*
 * Buffer element pairing a GlobalStatType with a float value, so one entity can hold many global
 * counters; the enum names lifetime totals, the largest size reached per department category, and
 * sales and completion counts, with None (0) unset.
 */
using Unity.Entities;

public struct GlobalStat : IBufferElementData
{
    public GlobalStatType Type;
    public float Value;
}

public enum GlobalStatType
{
    None = 0,
    TotalCreditsEarned = 1,
    TotalTycoonPointsGenerated = 2,
    MaxHealthDepartmentSize = 3,
    MaxHomeSuppliesDepartmentSize = 4,
    MaxSorceryDepartmentSize = 5,
    MaxProvisionsDepartmentSize = 6,
    MaxNoveltiesDepartmentSize = 7,
    NumPotionsSold = 8,
    NumMarketingGreatSuccesses = 9,
    NumVIPRequestsCompleted = 10,
    NumSorceryPotionSales = 11,
    NumProvisionsPotionSales = 12,
    NumHealthPotionSales = 13,
    NumHotPotionSales = 14,
    NumHypedPotionSales = 15,
    NumSalesRequestsCompleted = 16,
}
