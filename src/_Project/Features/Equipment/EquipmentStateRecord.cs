/*
 * Keeps a timestamped history of each machine's state changes and turns it into the share of time
 * spent in each state over the last game day. UpdateEquipmentStateRecords works out the current
 * state from the machine's components each frame. It appends a record only when that state changes
 * and trims records older than the cutoff. GetStatistics walks the same buffer backwards to sum
 * and normalise the durations.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine.UIElements;

/// <summary>
/// A record marks when the machine entered State, which lasts until the next record's Time or until
/// now.
/// </summary>
public struct EquipmentStateRecord : IBufferElementData
{
    public float Time;
    public EquipmentState State;
    
    public static float[] GetStatistics(Entity machine)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        // The result is indexed by (int)State, so the enum values must run from zero without gaps.
        var stateCount = System.Enum.GetValues(typeof(EquipmentState)).Length;
        var stateChanges = entityManager.GetBuffer<EquipmentStateRecord>(machine);
        
        var stateTimes = new float[stateCount];

        if (stateChanges.Length == 0)
        {
            // An empty history gives all zeros.
            return stateTimes;
        }

        var time = GameManager.Singletons.Get<GameTime>().Time;
        var retentionPeriod = GameManager.Config.time.secondsPerGameHour * 24;

        var cutoffTime = time - retentionPeriod;
        var nextTime = time;

        // Walking from newest to oldest, each state is credited with the time from its start
        // (clamped to the cutoff) to the next start. For example, with time 100, cutoff 52 and
        // records (40, Working) and (70, Idle), Idle gets 30 and Working gets 70 - 52 = 18.
        for (var i = stateChanges.Length - 1; i >= 0; i--)
        {
            var currentTime = math.max(stateChanges[i].Time, cutoffTime);
            stateTimes[(int)stateChanges[i].State] += nextTime - currentTime;
            nextTime = currentTime;
        }
        
        // Since we may not have a full history equal to the retention period, we calculate
        // the time base over our actual covered time range, rather than the expected range
        var totalTime = time - math.max(stateChanges[0].Time, cutoffTime);

        for (var i = 0; i < stateCount; i++)
        {
            // In the example the covered span is 100 - 52 = 48, giving Working 0.375 and Idle
            // 0.625.
            stateTimes[i] /= totalTime;
        }
        
        return stateTimes;
    }
}

[UpdateInGroup(typeof(LateSimulationSystemGroup))]
public partial class UpdateEquipmentStateRecords : SystemBase
{
    /// <summary>
    /// Filled by WithStoreEntityQueryInField, so RequireForUpdate skips the system while no entity
    /// has the buffer.
    /// </summary>
    private EntityQuery _query;
    
    protected override void OnCreate()
    {
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var time = GetSingleton<GameTime>().Time;
        var cutoff = time - GameManager.Config.time.secondsPerGameHour * 24;

        Entities
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((Entity entity, ref DynamicBuffer<EquipmentStateRecord> stateChanges) =>
            {
                // With no history the machine is taken as Idle, so nothing is recorded until it
                // first leaves Idle.
                var previousState =
                    (EquipmentState)(stateChanges.Length > 0
                        ? (int)stateChanges[^1].State
                        : (int)EquipmentState.Idle);

                // hasOperator is set by Equipment.NeedsOperator and isWorking by
                // Equipment.HasOperator.
                var hasOperator = GetComponentDataFromEntity<Equipment.NeedsOperator>(true).HasComponent(entity);
                var isWorking = GetComponentDataFromEntity<Equipment.HasOperator>(true).HasComponent(entity);

                var nextState = previousState;
                
                var status = GetComponentDataFromEntity<EquipmentStatus>(true)[entity].Status;
                // Order matters: stall statuses win over waiting for input, which wins over the
                // operator checks.
                if (status == EquipmentStatusType.IngredientMissing ||
                    status == EquipmentStatusType.NoOperatorsAssigned)
                {
                    nextState = EquipmentState.Stalled;
                }
                else if (GetComponentDataFromEntity<Equipment.WaitingForInput>(true).HasComponent(entity))
                {
                    // A bottler waiting for input counts as Idle rather than WaitingForInput.
                    if (GetComponentDataFromEntity<Equipment.Bottler>(true).HasComponent(entity))
                    {
                        nextState = EquipmentState.Idle;
                    }
                    else
                    {
                        nextState = EquipmentState.WaitingForInput;
                        
                        if (GetComponentDataFromEntity<Equipment.ProductionStatus>(true).HasComponent(entity)) {
                            var productionState = GetComponentDataFromEntity<Equipment.ProductionStatus>(true)[entity].State;
                            // A blocked or idle production step means the wait is not for input,
                            // so the machine counts as Idle.
                            if (productionState == Equipment.ProductionState.StorageBlocked ||
                                productionState == Equipment.ProductionState.Idle)
                            {
                                nextState = EquipmentState.Idle;
                            }
                        }
                    }
                }
                else if (hasOperator && !isWorking)
                {
                    nextState = EquipmentState.WaitingForOperator;
                }
                else if (!hasOperator || isWorking)
                {
                    // Machines that need no operator, or have one, count as Working.
                    nextState = EquipmentState.Working;
                }
                else
                {
                    nextState = EquipmentState.Idle;
                }

                // Only transitions are stored, so consecutive records always differ in state.
                if (nextState != previousState)
                {
                    stateChanges.Add(new EquipmentStateRecord()
                    {
                        Time = time,
                        State = nextState,
                    });
                }

                // For graph-drawing, we need to retain at least one state change before the cutoff,
                // but can delete anything before that.
                if (stateChanges.Length > 1 && stateChanges[1].Time < cutoff)
                {
                    // Record 0 is dropped only once record 1 is also past the cutoff, and at most
                    // one record goes per frame.
                    stateChanges.RemoveAt(0);
                }
            })
            .ScheduleParallel();
    }
}
