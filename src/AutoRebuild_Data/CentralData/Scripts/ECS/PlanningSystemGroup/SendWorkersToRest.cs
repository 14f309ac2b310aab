/*
 * Decides, once per update, which available or idle workers go to rest. A worker rests when
 * stamina falls to a threshold, or when it has idled too long with stamina below a set fraction.
 * Finished crew quarters are gathered once, and the per-worker loop checks which of them the
 * worker may use and whether they have free places. Commands are recorded in a buffer during the
 * single-threaded loop and played back afterwards, so structural changes only take effect after
 * every worker has been checked.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using static Worker;

[UpdateBefore(typeof(WorkManager.AssignOrders))]
[UpdateInGroup(typeof(PlanningSystemGroup))]
public class SendWorkersToRest : SystemBase
{
    /// <summary>
    /// Matches only crew quarters that are neither planned nor under construction, so unfinished
    /// rooms never count toward rest places.
    /// </summary>
    private EntityQuery _crewQuartersQuery;

    protected override void OnCreate()
    {
        var roomDesc = new EntityQueryDesc
        {
            All = new[]
            {
                ComponentType.ReadOnly<Room>(), ComponentType.ReadOnly<CrewQuarters>()
            },
            None = new[]
            {
                ComponentType.ReadOnly<PlannedForConstruction>(), ComponentType.ReadOnly<UnderConstruction>()
            }
        };

        _crewQuartersQuery = GetEntityQuery(roomDesc);
    }

    protected override void OnUpdate()
    {
        var staminaRestThreshold = GameManager.Config.workers.minStamina;
        // Counts crew-quarters rooms, not beds; it is only used to decide whether the "quarters
        // full" notification makes sense.
        var totalCapacity = _crewQuartersQuery.CalculateEntityCount();
        var totalResting = 0;
        var staminaLimit = GameManager.Config.workers.allowRestWhenStaminaLessThan;

        var ecb = new EntityCommandBuffer(Allocator.TempJob);
        var assignmentData = World.GetExistingSystem<WorkerAssignments>().GetAssignmentData();
        var crewQuarterEntities = _crewQuartersQuery.ToEntityArray(Allocator.TempJob);
        var crewQuarters = _crewQuartersQuery.ToComponentDataArray<CrewQuarters>(Allocator.TempJob);

        var gameTime = GetSingleton<GameTime>().Time;
        // Idle limits are configured in game hours and converted to seconds to compare with game
        // time, e.g. 2 hours at 60 seconds per hour gives 120.
        var idleRestTime1 = GameManager.Config.workers.idleRestHours1 * GameManager.Config.time.secondsPerGameHour;
        var idleRestPct1 = GameManager.Config.workers.idleRestStaminaPercentage1;
        var idleRestTime2 = GameManager.Config.workers.idleRestHours2 * GameManager.Config.time.secondsPerGameHour;
        var idleRestPct2 = GameManager.Config.workers.idleRestStaminaPercentage2;


        Entities
            .WithNone<Resting, MoodBreak, Dismissed>()
            .WithAny<NPC.Idle, NPC.AvailableForTasking, CheckRest>()
            .ForEach((Entity worker, ref NPCStatusIcon icon, in State workerState, in NPC.Stamina stamina) =>
                {
                    // The removal is deferred until playback, so the CheckRest read further down
                    // still sees this pass's value.
                    ecb.RemoveComponent<CheckRest>(worker);

                    // In crunch mode a worker keeps going until stamina drops below -40% of its
                    // maximum, e.g. -40 for a maximum of 100.
                    var exhaustedStatusThreshold = -stamina.MaxStamina * 0.4f;
                    var minStamina = workerState.CrunchMode ? exhaustedStatusThreshold : staminaRestThreshold;

                    var idleTooLong = false;
                    if(HasComponent<NPC.Idle>(worker))
                    {
                        var idleStart = GetComponent<NPC.Idle>(worker).Timestamp;
                        // Two independent tiers, each pairing an idle duration with a stamina
                        // fraction; meeting either one is enough.
                        if(gameTime > (idleStart + idleRestTime2) && stamina.CurrentStamina < stamina.MaxStamina * idleRestPct2
                            || gameTime > (idleStart + idleRestTime1) && stamina.CurrentStamina < stamina.MaxStamina * idleRestPct1)
                            idleTooLong = true;
                    }
                    
                    if (idleTooLong || stamina.CurrentStamina <= minStamina)
                    {
                        if (HasComponent<NPC.CurrentTask>(worker))
                        {
                            var task = GetComponent<NPC.CurrentTask>(worker).Task;
                            if (HasComponent<WorkerActionOperate>(task))
                            {
                                var machine = GetComponent<WorkerActionOperate>(task).Machine;
                                if (HasComponent<Equipment.Processing>(machine))
                                {
                                    var processing = GetComponent<Equipment.Processing>(machine);
                                    var processingEvents = GetBuffer<Equipment.ProcessingBlock>(machine);
                                    // The floor of Progress counts the processing blocks already
                                    // done, e.g. progress 2.7 with 3 blocks gives 2 < 3, so the
                                    // machine is mid-run and the worker stays.
                                    if ((int) math.floor(processing.Progress) < processingEvents.Length)
                                        //the machine has not processed - do not let worker rest
                                        return;
                                }
                            }
                        }

                        var crewQuarterCapacity = 0;
                        var crewQuarterCount = 0;
                        // Sums occupancy and capacity over the quarters this worker is allowed to
                        // use; if none are allowed, both stay 0 and the quarters count as full.
                        for (int i = 0; i < crewQuarterEntities.Length; ++i)
                        {
                            if (assignmentData.IsAllowed(worker, crewQuarterEntities[i]))
                            {
                                var restingWorkers = GetBuffer<Room.RestingWorker>(crewQuarterEntities[i]);
                                crewQuarterCount += restingWorkers.Length;
                                crewQuarterCapacity += crewQuarters[i].Capacity;
                            }
                        }

                        if (crewQuarterCount >= crewQuarterCapacity)
                        {
                            if (totalCapacity > 0)
                            {
                                // Raised for each worker that finds its quarters full, but only
                                // when at least one finished quarters room exists.
                                GameEvent.Create<NotificationEvent>(ecb,
                                    new NotificationEvent
                                    {
                                        TextKey = "Notification/CrewQuartersFull",
                                        UserId = -6,
                                        Priority = NotificationPriority.Important
                                    }, true);
                            }

                            //if crew quarters are full, let worker keep working until exhausted unless in crunch mode
                            if(!workerState.CrunchMode && stamina.CurrentStamina > exhaustedStatusThreshold)
                                return;
                        }

                        totalResting++;

                        ecb.AddComponent<Resting>(worker);
                        // Without CheckRest the work is treated as finished, so no task is
                        // cancelled.
                        var workFinished = true;
                        if (HasComponent<CheckRest>(worker))
                            workFinished = GetComponent<CheckRest>(worker).WasWorkFinished;

                        UnityEngine.Debug.Log($"Send worker {worker} to rest, finished = {workFinished}");
                        // Only unfinished work leads to cancelling the worker's current task as it
                        // goes to rest.
                        if (!workFinished && HasComponent<NPC.CurrentTask>(worker))
                        {
                            var taskEntity = GetComponent<NPC.CurrentTask>(worker).Task;
                            var task = GetComponent<NPCTask>(taskEntity);
                            NPCTask.CancelTask(ecb, taskEntity, task, worker, true, true);
                        }
                    }
                    else if (!HasComponent<NPC.Idle>(worker) && !HasComponent<Resting>(worker) && stamina.CurrentStamina < stamina.MaxStamina * staminaLimit)
                    {
                        icon.MoodBubbleName = "signal-worker-tired";
                        icon.MoodBubblePriority = 1;
                    }
                }).Run();

        // Playback must run before the arrays are disposed and after the loop, since the loop only
        // recorded changes.
        ecb.Playback(EntityManager);
        ecb.Dispose();
        crewQuarterEntities.Dispose();
        crewQuarters.Dispose();
    }
}
