/*
 * Runs each worker's rest task through Moving, Active and Finishing states, kept in
 * WorkerActionRest on the task entity. While Moving, it slides the owner along x toward the
 * target, then sets a recovery rate from the room and starts either an item interaction or the
 * Sleep animation. Active adds stamina until it reaches the maximum. Finishing waits for any
 * interaction to report Stopped, releases the item reservation, swaps the rest components for
 * Finished and Idle, and drops the front action. Every write goes through a command buffer that
 * EndGameSimulationCommandBufferSystem plays back.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public partial class WorkerRestAction : SystemBase
{
    private EntityCommandBufferSystem _endSimulationEcbSystem;
    private EntityQuery _query;

    /// <summary>
    /// Set once from the worker prefab's Spooked animation when the game finishes initializing.
    /// </summary>
    private float _shockAnimationDuration;
    
    protected override void OnCreate()
    {
        GameManager.Instance.OnInitialized += OnGameInitialized;
        _endSimulationEcbSystem = World.GetExistingSystem<EndGameSimulationCommandBufferSystem>();
        // _query is the one the ForEach stores with WithStoreEntityQueryInField, so the system
        // updates only while some task has WorkerActionRest.Started and no NPCTask.Cancel.
        RequireForUpdate(_query);
    }

    private void OnGameInitialized()
    {
        // Unsubscribing first makes the prefab lookup run a single time even if the event fires
        // again.
        GameManager.Instance.OnInitialized -= OnGameInitialized;
        var worker = GameManager.AssetManager.GetPrefab("Worker Basic").GetComponent<Spine.Unity.SkeletonAnimation>();
        _shockAnimationDuration = worker.Skeleton.Data.FindAnimation("Spooked").Duration;
    }

    protected override void OnUpdate()
    {
        // Uses the game's own delta time from the GameTime singleton, so both movement and stamina
        // recovery follow it.
        var deltaTime = GetSingleton<GameTime>().DeltaTime;
        var crewQuartersRecovery = GameManager.Config.workers.baseCrewQuartersRecovery;
        var noCrewQuartersRecovery = GameManager.Config.workers.baseNoCrewQuartersRecovery;
        var statData = World.GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();

        var ecb = _endSimulationEcbSystem.CreateCommandBuffer();
        Entities
            .WithName("Worker_Rest_Action")
            .WithStoreEntityQueryInField(ref _query)
            .WithAll<WorkerActionRest.Started>()
            .WithNone<NPCTask.Cancel>()
            .WithReadOnly(statData)
            .ForEach((Entity taskEntity, ref WorkerActionRest rest, ref DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
            {
                switch (rest.State)
                {
                    case WorkerActionRest.RestState.Moving:
                    {
                        // Walk to the bed (or the spot) picked by WorkerInitRestAction
                        var translation = GetComponent<Translation>(task.Owner);
                        // Only x changes, and y and z are kept. Example: target 10, position 9.5,
                        // MoveSpeed 2, deltaTime 0.5 gives a step of 1. Since 0.5 is not greater
                        // than 1, the worker snaps to 10 and arrives this frame.
                        var remaining = rest.TargetPosition.x - translation.Value.x;
                        var step = rest.MoveSpeed * deltaTime;
                        if (math.abs(remaining) > step)
                        {
                            translation.Value.x += math.sign(remaining) * step;
                            ecb.SetComponent(task.Owner, translation);
                            break;
                        }

                        translation.Value.x = rest.TargetPosition.x;
                        ecb.SetComponent(task.Owner, translation);

                        // Arrived: work out how fast this room restores stamina
                        rest.RecoveryRate = noCrewQuartersRecovery;
                        // The rate starts at the no-quarters value and is raised only when the
                        // room entity carries CrewQuarters.
                        if (rest.Room != Entity.Null && HasComponent<CrewQuarters>(rest.Room))
                        {
                            rest.RecoveryRate = crewQuartersRecovery;
                        }
                        if (rest.Room != Entity.Null && HasComponent<Room>(rest.Room))
                        {
                            var contents = GetBuffer<RoomContentEntry>(rest.Room);
                            // The modifier is a percentage. For example, a base rate of 5 with a
                            // bonus of 20 gives 5 × 1.2 = 6. This applies to any Room, with or
                            // without CrewQuarters.
                            rest.RecoveryRate *= 1f + Stats.GetModifier(statData, contents, StatType.RestStaminaRecoveryBonus) / 100f;
                        }

                        // With an item to use, the NPCInteraction drives the animation. Without
                        // one, the worker plays Sleep directly, and Finishing later restores Idle
                        // itself.
                        if (rest.TargetItem != Entity.Null)
                        {
                            ecb.AddComponent(taskEntity, new NPCInteraction
                            {
                                Target = rest.TargetItem,
                                State = NPCInteractionState.None,
                                PlayIdleAfterStopping = true
                            });
                        }
                        else
                        {
                            GameEvent.Create(ecb, new AnimationChange
                            {
                                Entity = task.Owner,
                                Flags = AnimationUpdateFlags.Animation,
                                Animation = "Sleep"
                            }, true);
                        }

                        rest.State = WorkerActionRest.RestState.Active;
                        break;
                    }
                    case WorkerActionRest.RestState.Active:
                    {
                        var stamina = GetComponent<NPC.Stamina>(task.Owner);
                        // a worker with no room to go to rests on the spot (WorkerInitRestAction starts it here at once)
                        var recoveryRate = rest.Room == Entity.Null ? noCrewQuartersRecovery : rest.RecoveryRate;
                        // Recovery is clamped to the maximum. Example: 95 + 6 × 1 = 101, which
                        // becomes min(101, 100) = 100.
                        stamina.CurrentStamina = math.min(stamina.CurrentStamina + recoveryRate * deltaTime, stamina.MaxStamina);
                        ecb.SetComponent(task.Owner, stamina);

                        // The worker leaves Active only once stamina has reached exactly
                        // MaxStamina, which the clamp above guarantees will happen.
                        if (stamina.CurrentStamina < stamina.MaxStamina)
                        {
                            break;
                        }

                        // Rested: get up
                        if (HasComponent<NPCInteraction>(taskEntity))
                        {
                            // This only asks the interaction to stop. Finishing then waits until
                            // its state reads Stopped before cleaning up.
                            ecb.AddComponent<NPCInteraction.Finish>(taskEntity);
                        }
                        rest.State = WorkerActionRest.RestState.Finishing;
                        break;
                    }
                    case WorkerActionRest.RestState.Finishing:
                    {
                        if (HasComponent<NPCInteraction>(taskEntity))
                        {
                            // The task stays in Finishing, checking again each frame, until the
                            // interaction reports Stopped.
                            if (GetComponent<NPCInteraction>(taskEntity).State != NPCInteractionState.Stopped)
                            {
                                break;
                            }
                            ecb.RemoveComponent<NPCInteraction>(taskEntity);
                        }
                        else
                        {
                            // No interaction was started, so this system undoes its own Sleep
                            // animation.
                            GameEvent.Create(ecb, new AnimationChange
                            {
                                Entity = task.Owner,
                                Flags = AnimationUpdateFlags.Animation,
                                Animation = "Idle"
                            }, true);
                        }

                        // Frees the item's reservation held by this owner so other workers can use
                        // it.
                        var reservedFromEntity = GetBufferFromEntity<NPCInteraction.Reserved>();
                        if (rest.TargetItem != Entity.Null && reservedFromEntity.HasComponent(rest.TargetItem))
                        {
                            NPCInteraction.RemoveReservation(reservedFromEntity[rest.TargetItem], task.Owner);
                        }

                        // Hand over to WorkerRest, which finishes the task
                        rest.State = WorkerActionRest.RestState.Finished;
                        // Removing Started together with the rest data takes the entity out of
                        // this system's query once the buffer plays back.
                        ecb.RemoveComponent<WorkerActionRest>(taskEntity);
                        ecb.RemoveComponent<WorkerActionRest.Started>(taskEntity);
                        ecb.AddComponent<WorkerActionRest.Finished>(taskEntity);
                        ecb.AddComponent<NPCTask.Idle>(taskEntity);
                        // Guarded so that an empty action buffer is left untouched.
                        if (actions.Length > 0)
                        {
                            actions.RemoveAt(0);
                        }
                        break;
                    }
                }
            })
            .WithoutBurst()
            .Schedule();

        // Registers the job so the end-of-simulation buffer waits for it before playing back.
        _endSimulationEcbSystem.AddJobHandleForProducer(Dependency);
    }
}
