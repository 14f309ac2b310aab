/*
 * Moves each NPC that owns a move task toward the target of the task's first queued action, using
 * two jobs scheduled one after the other each update. The first job handles tasks whose move is
 * not yet initialized. It works out the target position, gets or builds a path, sets the move
 * speeds and marks the move Initialized, or it finishes the move at once when the owner already
 * stands on the target tile. The second job steps initialized moves through walking and
 * stair-climbing states, advances along the path nodes, tracks the owner's room and ends the move
 * by making the task Idle. Structural changes and owner writes go through one shared command
 * buffer, so the Initialized tag added by the first job only takes effect after playback.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Assertions;
using Debug = UnityEngine.Debug;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class NPCMoveSystem : SystemBase
{
    /// <summary>
    /// Set to Dependency at the end of OnUpdate so other code can wait for both move jobs of the
    /// current update.
    /// </summary>
    public JobHandle handle;
    
    /// <summary>
    /// Seconds of game time spent in the StairsIn state before the owner is moved onto the stair's
    /// end height.
    /// </summary>
    const float climbInTime = 1f;
    /// <summary>
    /// Seconds of game time spent in the StairsOut state before the next path node is taken.
    /// </summary>
    const float climbOutTime = 0.75f;

    /// <summary>
    /// Records every structural change and owner write made by both jobs; playback happens later,
    /// after the producer handle registered in OnUpdate completes.
    /// </summary>
    EntityCommandBufferSystem _npcEcbSystem;
    
    /// <summary>
    /// Base speed in world units per second, scaled by per-owner rates. Inside the Walking case a
    /// local variable with the same name hides this constant and holds the final speed.
    /// </summary>
    const float moveSpeed = 3f;

    /// <summary>
    /// Lookups and config values captured by the job lambdas so that the static
    /// GetMoveSpeedMultiplier can read them.
    /// </summary>
    struct JobData
    {
        [ReadOnly] public NativeHashMap<int, WorkerTraitData> traitData;
        [ReadOnly] public BufferFromEntity<WorkerTraitEntry> traitBuf;
        [ReadOnly] public ComponentDataFromEntity<Worker.State> workerFromEntity;

        [ReadOnly] public ComponentDataFromEntity<NPCTaskDeliver> deliverFromEntity;
        
        [ReadOnly] public BufferFromEntity<Stats.NPCStatModifier> modifierBuf;

        /// <summary>
        /// Mood modifier table owned by WorkerUpdateMood, searched by GetMoodModifiers using the
        /// worker's MoodStatus.
        /// </summary>
        public NativeArray<GameConfiguration.WorkerMoodModifiers> moodModifiers;
        
        /// <summary>
        /// Already a fraction because OnUpdate divides the configured percentage by 100, whereas
        /// the three global values below stay percentages and are divided inside
        /// GetMoveSpeedMultiplier.
        /// </summary>
        public float workerBoostMoveMultiplier;
        public float globalWorkerSpeedMultiplier;
        public float globalContentWorkerSpeedMultiplier;
        public float globalDeliverySpeedMultiplier;
    }

    /// <summary>
    /// Builds one additive multiplier from 1: Sprinter trait percent, a delivery bonus, a boost
    /// fraction, the mood delta, the owner's MoveSpeed stat percent and two global percents.
    /// Example: Sprinter 20, mood multiplier 1.1 and nothing else gives 1 + 0.2 + 0.1 = 1.3. The
    /// worker must have Worker.State, a WorkerTraitEntry buffer and an NPCStatModifier buffer,
    /// because the lookups index them directly.
    /// </summary>
    static float GetMoveSpeedMultiplier(JobData data, Entity worker, Entity task)
    {
        var buff = data.traitBuf[worker];
        WorkerTraits.GetValues(data.traitData, buff, WorkerTrait.Sprinter, out var addedSpeed, out _);
        float multiplier = 1f + addedSpeed / 100f;
        // The delivery bonus depends on the task entity, not the worker: it applies only while the
        // task carries NPCTaskDeliver.
        if (data.deliverFromEntity.HasComponent(task))
        {
            multiplier += data.globalDeliverySpeedMultiplier / 100f;
        }
        
        // Boosted
        if (data.workerFromEntity[worker].BoostTimeRemaining > 0)
        {
            multiplier += data.workerBoostMoveMultiplier;
        }

        Worker.State workerState = data.workerFromEntity[worker];
        GameConfiguration.WorkerMoodModifiers moodModifiers =
            WorkerUpdateMood.GetMoodModifiers(data.moodModifiers, workerState.MoodStatus);
        // Turns the mood's multiplicative factor into an additive delta, so 0.9 becomes -0.1 and
        // 1.2 becomes +0.2.
        multiplier += moodModifiers.MoveSpeedMultiplier - 1;

        var mods = data.modifierBuf[worker];
        multiplier += Stats.GetNPCModifier(mods, StatType.MoveSpeed) / 100;
        multiplier += data.globalWorkerSpeedMultiplier / 100;
        multiplier += data.globalContentWorkerSpeedMultiplier / 100;

        return multiplier;
    }
    
    protected override void OnCreate()
    {
        // Because of RequireSingletonForUpdate, OnUpdate does not run until a GameInitialized
        // singleton exists.
        _npcEcbSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
        RequireSingletonForUpdate<GameInitialized>();
    }

    protected override void OnUpdate()
    {
        // While the construction manager is active, no job is scheduled, so every move freezes in
        // place.
        if (GameManager.ConstructionManager.IsActive)
        {
            return;
        }
        
        // Game time rather than frame time, so game-clock pauses and speed changes carry into
        // movement.
        var deltaTime = GetSingleton<GameTime>().DeltaTime;
        
        // Both jobs use plain Schedule, so they run single-threaded and share this one command
        // buffer without a parallel writer.
        var ecb = _npcEcbSystem.CreateCommandBuffer();

        RoomGraph graph = World.GetExistingSystem<RoomGraph>();
        PathFinder pathFinder = graph.PathFinder;

        var data = new JobData
        {
            traitData = World.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup,
            workerFromEntity = GetComponentDataFromEntity<Worker.State>(true),
            traitBuf = GetBufferFromEntity<WorkerTraitEntry>(true),
            deliverFromEntity = GetComponentDataFromEntity<NPCTaskDeliver>(true),
            modifierBuf = GetBufferFromEntity<Stats.NPCStatModifier>(true),
            moodModifiers = World.GetExistingSystem<WorkerUpdateMood>().moodModifiers
        };
        // Percentage to fraction, for example 25 becomes 0.25, which is added straight to the
        // multiplier.
        data.workerBoostMoveMultiplier = GameManager.Config.workers.workerBoostMoveBonusPercentage / 100f;
        data.globalWorkerSpeedMultiplier = Stats.GetGlobalModifier(GlobalModifierType.WorkerMoveSpeed);
        data.globalContentWorkerSpeedMultiplier = Stats.GetGlobalContentModifier(StatType.MoveSpeed, Guid.Empty, PotionCategory.None);
        data.globalDeliverySpeedMultiplier = Stats.GetGlobalModifier(GlobalModifierType.WorkerDeliveryMoveSpeed);
        var staminaLookup = GetComponentDataFromEntity<NPC.Stamina>(true);

        // Snapshot of the path finder's rooms, used by House.RoomAtTilePosition in both jobs. It
        // is freed when the second job completes, through WithDeallocateOnJobCompletion.
        var rooms = pathFinder.Rooms.GetKeyValueArrays(Allocator.TempJob);

        // First job: only tasks whose move has not been initialized yet.
        Entities
            .WithNone<NPCActionMove.Initialized>()
            .ForEach((Entity taskEntity, ref NPCActionMove moving, ref DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
            {
                // With nothing queued the move ends straight away; removing Initialized is
                // harmless if it is absent.
                if (actions.Length == 0)
                {
                    // No further actions, we're done
                    ecb.RemoveComponent<NPCActionMove>(taskEntity);
                    ecb.RemoveComponent<NPCActionMove.Initialized>(taskEntity);
                    ecb.AddComponent<NPCTask.Idle>(taskEntity);
                    return;
                }
                
                // Positions belong to the task's owner, a separate entity from the task itself.
                Translation translation = GetComponentDataFromEntity<Translation>(true)[task.Owner];
                float3 targetPosition;
                // Target order: Target1's position plus any animation anchor offset; otherwise
                // Target2's position plus TargetPosition as an offset; otherwise TargetPosition as
                // an absolute point.
                if (actions[0].Target1 != Entity.Null)
                {
                    // Moving towards an entity
                    if (!HasComponent<Translation>(actions[0].Target1))
                    {
                        // Some target has disappeared, cancel
                        ecb.AddComponent<NPCTask.Cancel>(taskEntity, new NPCTask.Cancel());
                        return;
                    }
                    targetPosition = GetComponentDataFromEntity<Translation>(true)[actions[0].Target1].Value;
                    if (HasComponent<AnimationAnchor>(actions[0].Target1))
                    {
                        targetPosition += GetComponentDataFromEntity<AnimationAnchor>(true)[actions[0].Target1].AnchorOffset;
                    }
                }
                else if (actions[0].Target2 != Entity.Null)
                {
                    if (!HasComponent<Translation>(actions[0].Target2))
                    {
                        ecb.AddComponent<NPCTask.Cancel>(taskEntity, new NPCTask.Cancel());
                        return;
                    }
                    targetPosition = GetComponentDataFromEntity<Translation>(true)[actions[0].Target2].Value;
                    targetPosition += actions[0].TargetPosition;
                    // A Target2 move uses a PathNode buffer that must already be on the task
                    // entity, so no path is searched for it.
                    moving.PathAlreadySet = true;
                }
                else
                {
                    targetPosition = actions[0].TargetPosition;
                }

                DynamicBuffer<PathNode> path;
                
                // An existing buffer is read and used directly. Otherwise ecb.AddBuffer returns a
                // buffer that can be filled now, and its contents are attached to the entity at
                // playback.
                if (moving.PathAlreadySet)
                {
                    path = GetBufferFromEntity<PathNode>(false)[taskEntity];
                    Debug.Log($"*** MOVE PATH {taskEntity} {path.Length}");
                }
                else
                {
                    path = ecb.AddBuffer<PathNode>(taskEntity);
                }
                
                var sourceTile = House.WorldToTile(translation.Value);
                var destTile = House.WorldToTile(targetPosition);
                // Equal tiles mean no path is needed, so the else branch places the owner
                // directly.
                if (sourceTile != destTile)
                {
                    // Find the path
                    var sourceRoom = House.RoomAtTilePosition(sourceTile, rooms);
                    var destRoom = House.RoomAtTilePosition(destTile, rooms);

                    // When one end lies outside any room and both lie on ground row 0, the owner
                    // walks straight along x to the target. No path is used, and the None state in
                    // the second job reads the CurrentTargetPosition set here.
                    if ((sourceRoom == Entity.Null || destRoom == Entity.Null) && sourceTile.y == 0 && destTile.y == 0)
                    {
                        // We're trying to go via an outside tile to another - might be within the same room.
                        moving.CurrentTargetPosition = targetPosition;
                        moving.DontUsePath = true;
                    }
                    
                    if (!moving.PathAlreadySet && !moving.DontUsePath)
                    {
                        // Temporary list with an initial capacity of 64 that FindPath fills; it is
                        // copied into the task's buffer below.
                        var tempPath = new NativeList<PathNode>(64, Allocator.Temp);
                        pathFinder.FindPath(translation.Value, targetPosition, tempPath, moving.PathFlags);
                        // On failure, workers get a second search with ConstructionAccess. The
                        // flag stays in PathFlags for the rest of this move.
                        if (tempPath.Length == 0)
                        {
                            // Try harder
                            if ((moving.PathFlags & PathFinderFlags.ConstructionAccess) == 0 &&
                                HasComponent<Worker.State>(task.Owner))
                            {
                                moving.PathFlags |= PathFinderFlags.ConstructionAccess;
                                pathFinder.FindPath(translation.Value, targetPosition, tempPath, moving.PathFlags);
                            }

                            if (tempPath.Length == 0)
                            {
                                Debug.LogWarning($"No valid path from {sourceTile} to {targetPosition}");
                                // If the owner is outside any room and off ground level, it is
                                // also asked to move to a safe place; in every no-path case the
                                // task is cancelled.
                                if (sourceRoom == Entity.Null && translation.Value.y != 0)
                                {
                                    ecb.AddComponent<MoveNPCToSafePlace>(task.Owner);
                                }
                                ecb.AddComponent<NPCTask.Cancel>(taskEntity, new NPCTask.Cancel());
                                return;
                            }
                        }

                        path.CopyFrom(tempPath.AsArray());
                    }

                    // Speeds are set here for the first frame; the second job recomputes them
                    // every frame for workers. Example: base 3, MovementRate 1 and multiplier 1.3
                    // give a NormalMoveSpeed of 3.9 units per second.
                    if (HasComponent<Worker.State>(task.Owner))
                    {
                        var workerState = GetComponentDataFromEntity<Worker.State>(true)[task.Owner];
                        var speedMultiplier = GetMoveSpeedMultiplier(data, task.Owner, taskEntity);
                        moving.NormalMoveSpeed = moveSpeed * workerState.MovementRate * speedMultiplier;
                        moving.CarryMoveSpeed = moveSpeed * workerState.CarryMovementRate * speedMultiplier;
                    }
                    else if (HasComponent<DeliveryBot>(task.Owner))
                    {
                        var botSpeed = GetComponentDataFromEntity<DeliveryBot>(true)[task.Owner].MovementRate;
                        moving.NormalMoveSpeed = moveSpeed * botSpeed;
                        moving.CarryMoveSpeed = moveSpeed * botSpeed;
                    }
                    else
                    {
                        moving.NormalMoveSpeed = moveSpeed;
                        moving.CarryMoveSpeed = moveSpeed;
                    }

                    // Added through the buffer, so the second job can only pick this task up after
                    // playback, on a later update.
                    ecb.AddComponent<NPCActionMove.Initialized>(taskEntity);
                }
                else
                {
                    // Within the same tile
                    targetPosition.y = math.floor(targetPosition.y);
                    translation.Value = targetPosition;
                    ecb.SetComponent(task.Owner, translation);
                    ecb.RemoveComponent<NPCActionMove>(taskEntity);
                    ecb.RemoveComponent<NPCActionMove.Initialized>(taskEntity);
                    ecb.AddComponent<NPCTask.Idle>(taskEntity);
                    // Buffer edits like this apply immediately, unlike the command-buffer calls
                    // above it.
                    actions.RemoveAt(0);
                }
            })
            .Schedule();

        // Second job: steps initialized moves that have not been cancelled.
        Entities
            .WithAll<NPCActionMove.Initialized>()
            .WithNone<NPCTask.Cancel>()
            .WithReadOnly(staminaLookup)
            .WithDeallocateOnJobCompletion(rooms)
            .ForEach((Entity taskEntity, ref NPCActionMove moving, ref DynamicBuffer<PathNode> path,
                ref DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
            {
                // Move along path (worker already moving)
                Translation translation = GetComponentDataFromEntity<Translation>(true)[task.Owner];

                // Keep a record of the current room
                NPC.State state = GetComponentDataFromEntity<NPC.State>(true)[task.Owner];
                // Records the room held before this frame's step; CurrentRoom may change further
                // down.
                moving.PreviousRoom = state.CurrentRoom;

                if (HasComponent<Worker.State>(task.Owner))
                {
                    var workerState = GetComponentDataFromEntity<Worker.State>(true)[task.Owner];
                    var speedMultiplier = GetMoveSpeedMultiplier(data, task.Owner, taskEntity);
                    moving.NormalMoveSpeed = moveSpeed * workerState.MovementRate * speedMultiplier;
                    moving.CarryMoveSpeed = moveSpeed * workerState.CarryMovementRate * speedMultiplier;
                    // Stamina
                    var stamina = staminaLookup[task.Owner];
                    // Negative stamina slows the worker, and the harshest band is tested first so
                    // only one band applies. Example: MaxStamina 100 and CurrentStamina -25 fall
                    // below -20 but not below -30, so speeds are scaled by 0.7.
                    if (stamina.CurrentStamina < -0.3f * stamina.MaxStamina)
                    {
                        moving.NormalMoveSpeed *= 0.5f;
                        moving.CarryMoveSpeed *= 0.5f;
                    }
                    else if (stamina.CurrentStamina < -0.2f * stamina.MaxStamina)
                    {
                        moving.NormalMoveSpeed *= 0.7f;
                        moving.CarryMoveSpeed *= 0.7f;
                    }
                    else if (stamina.CurrentStamina < -0.1f * stamina.MaxStamina)
                    {
                        moving.NormalMoveSpeed *= 0.8f;
                        moving.CarryMoveSpeed *= 0.8f;
                    }

                    // Trait bonus
                    var traitBuffer = data.traitBuf[task.Owner];
                    WorkerTraits.GetValues(data.traitData, traitBuffer, WorkerTrait.Hauler, out float carrySpeedBonus, out _);
                    // Hauler closes part of the gap between carrying and normal speed, with the
                    // bonus used as a fraction. Example: normal 4, carry 2 and bonus 0.5 give a
                    // carry speed of 3. It applies only when carrying is slower.
                    if (carrySpeedBonus != 0 && moving.CarryMoveSpeed < moving.NormalMoveSpeed)
                    {
                        moving.CarryMoveSpeed +=
                            (moving.NormalMoveSpeed - moving.CarryMoveSpeed) * carrySpeedBonus;
                    }
                }
                
                // Speed multiplier
                var modMult = 1f;
                // Applied only in the Walking state; stair movement ignores this multiplier.
                if (HasComponent<NPCMoveModifier>(task.Owner))
                {
                    modMult = GetComponentDataFromEntity<NPCMoveModifier>(true)[task.Owner].MoveSpeedMultiplier;
                }

                var sourceTile = House.WorldToTile(translation.Value);
                // Saved before any movement so that a tile change can be detected after the state
                // machine runs.
                moving.PreviousTilePosition = sourceTile;

                var remaining = moving.CurrentTargetPosition.x - translation.Value.x;
                bool nextPath = false;
                var nextRoom = false;
                switch (moving.MoveState)
                {
                    // First frame after initialization: the index is reset and the state is picked
                    // from the first path node, or Walking for a straight move.
                    case NPCMovingState.None:
                        moving.CurrentPathIndex = 0;
                        moving.AnimationTime = 0;
                        if (moving.DontUsePath)
                        {
                            moving.MoveState = NPCMovingState.Walking;
                            GameEvent.Create(ecb, new AnimationChange
                            {
                                Entity = task.Owner,
                                Flags = AnimationUpdateFlags.Animation,
                                Animation = "Walk"
                            });
                        }
                        else if (path[0].MoveType == MovementType.ClimbStairs)
                        {
                            // Stair node: the target is the node's end, and the walk animation is
                            // faded out for the climb.
                            moving.MoveState = NPCMovingState.StairsIn;
                            moving.CurrentTargetPosition = path[0].EndWorldPosition;
                            GameEvent.Create(ecb, new AnimationChange
                            {
                                Entity = task.Owner,
                                Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.FadeOut,
                                Animation = "Walk"
                            });
                        }
                        else
                        {
                            moving.MoveState = NPCMovingState.Walking;
                            moving.CurrentTargetPosition = path[0].EndWorldPosition;
                            GameEvent.Create(ecb, new AnimationChange
                            {
                                Entity = task.Owner,
                                Flags = AnimationUpdateFlags.Animation,
                                Animation = "Walk"
                            });
                        }

                        break;

                    case NPCMovingState.Walking:
                        // Final speed for this frame, using the carry speed while the owner is
                        // carrying.
                        var moveSpeed = (state.IsCarrying ? moving.CarryMoveSpeed : moving.NormalMoveSpeed) * modMult;
                        float moveStep = moveSpeed * deltaTime;
                        remaining = moving.CurrentTargetPosition.x - translation.Value.x;
                        var nextRemaining = moving.CurrentTargetPosition.x - (translation.Value.x + moveStep);

                        // With OnlyEnterRoom, the move stops as soon as the owner stands in the
                        // room of the last path node, without reaching the node's end.
                        if ((moving.PathFlags & PathFinderFlags.OnlyEnterRoom) != 0 && path.Length > 0)
                        {
                            var room = House.RoomAtTilePosition(House.WorldToTile(translation.Value), rooms);
                            if (room != Entity.Null && room == path[path.Length - 1].Room)
                            {
                                nextRoom = true;
                                nextPath = true;
                            }
                        }
                        // Arrival happens within 0.1 units, or when this step would overshoot.
                        // Example: remaining 0.3 and step 0.5 give nextRemaining -0.2; the signs
                        // differ, so the node counts as reached without moving this frame. Walking
                        // only ever changes x.
                        if (math.abs(remaining) < 0.1f || math.sign(remaining) != math.sign(nextRemaining))
                        {
                            nextPath = true;
                        }
                        else
                        {
                            translation.Value.x += math.sign(remaining) * moveStep;
                            ecb.SetComponent(task.Owner, translation);
                        }

                        break;
                    
                    case NPCMovingState.StairsIn:
                        // Walks in +x during the climb-in time, capped at 1.4 units past the stair
                        // end's x. Once climbInTime passes, the owner is placed at that x and at
                        // the stair end's height.
                        moving.AnimationTime += deltaTime;
                        if (moving.AnimationTime > climbInTime)
                        {
                            // Reposition at the start of next climb
                            translation.Value.x = moving.CurrentTargetPosition.x + 1.4f;
                            translation.Value.y = moving.CurrentTargetPosition.y;
                            ecb.SetComponent(task.Owner, translation);
                            moving.MoveState = NPCMovingState.StairsOut;
                            moving.AnimationTime = 0f;
                            GameEvent.Create(ecb, new AnimationChange
                            {
                                Entity = task.Owner,
                                Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.FadeIn,
                                Animation = "Walk"
                            });
                        }
                        else
                        {
                            translation.Value.x += (state.IsCarrying ? moving.CarryMoveSpeed : moving.NormalMoveSpeed) * deltaTime;
                            if (translation.Value.x > moving.CurrentTargetPosition.x + 1.4f)
                            {
                                translation.Value.x = moving.CurrentTargetPosition.x + 1.4f;
                            }
                            ecb.SetComponent(task.Owner, translation);
                        }
                        break;

                    case NPCMovingState.StairsOut:
                        moving.AnimationTime += deltaTime;
                        if (moving.AnimationTime > climbOutTime)
                        {
                            moving.AnimationTime = 0;
                            nextPath = true;
                        }
                        else
                        {
                            // Climbing out drifts back in -x at a fixed 1.5 units per second,
                            // about 1.1 units over the 0.75 s, then the next node is taken.
                            translation.Value.x -= 1.5f * deltaTime;
                            ecb.SetComponent(task.Owner, translation);
                        }

                        break;
                }

                // Taken from the local translation, which may have moved this frame, and compared
                // with the saved tile below.
                moving.CurrentTilePosition = House.WorldToTile(translation.Value);


                if (nextPath)
                {
                    // Past the last node, or after an OnlyEnterRoom stop, the move finishes;
                    // otherwise the next node starts.
                    moving.CurrentPathIndex++;
                    if (moving.CurrentPathIndex >= path.Length || nextRoom)
                    {
                        // Only x is snapped to the target, and not for OnlyEnterRoom stops or
                        // paths flagged DontSnap.
                        if (!nextRoom && (moving.PathFlags & PathFinderFlags.DontSnap) == 0)
                        {
                            // Snap to final position
                            translation.Value.x = moving.CurrentTargetPosition.x;
                            ecb.SetComponent(task.Owner, translation);
                            moving.CurrentTilePosition = House.WorldToTile(translation.Value);
                        }
                        
                        // End of move, remove
                        ecb.RemoveComponent<NPCActionMove>(taskEntity);
                        ecb.RemoveComponent<NPCActionMove.Initialized>(taskEntity);
                        ecb.AddComponent<NPCTask.Idle>(taskEntity);
                        // Pops the finished action; the task is marked Idle for later processing.
                        actions.RemoveAt(0);
                        GameEvent.Create(ecb, new AnimationChange
                        {
                            Entity = task.Owner,
                            Flags = AnimationUpdateFlags.Animation,
                            Animation = "Idle"
                        });
                    }
                    else
                    {
                        var currPathNode = path[moving.CurrentPathIndex];
                        var animationEvent = new AnimationChange
                        {
                            Entity = task.Owner,
                            Flags = AnimationUpdateFlags.Animation
                        };
                        if (currPathNode.MoveType == MovementType.ClimbStairs)
                        {
                            moving.MoveState = NPCMovingState.StairsIn;
                            animationEvent.Flags |= AnimationUpdateFlags.FadeOut;
                            animationEvent.Animation = "Walk";
                        }
                        else
                        {
                            moving.MoveState = NPCMovingState.Walking;
                            animationEvent.Animation = "Walk";
                        }

                        // On the last node of a Target2 move, TargetPosition is added as an
                        // offset, matching the way the first job built that target.
                        moving.CurrentTargetPosition = currPathNode.EndWorldPosition;
                        // Only final position can be outside of path node
                        if (moving.CurrentPathIndex == path.Length - 1)
                        {
                            if (actions[0].Target2 != Entity.Null)
                            {
                                moving.CurrentTargetPosition += actions[0].TargetPosition;
                            }
                        }
                        
                        GameEvent.Create(ecb, animationEvent);
                        moving.AnimationTime = 0f;
                    }
                }

                // The room is looked up again only after a tile change. If the entity found no
                // longer has Room, the move is aborted and the owner is sent to a safe place.
                if (!moving.CurrentTilePosition.Equals(moving.PreviousTilePosition))
                {
                    state.CurrentRoom = House.RoomAtTilePosition(moving.CurrentTilePosition, rooms);
                    if (state.CurrentRoom != Entity.Null && !HasComponent<Room>(state.CurrentRoom))
                    {
                        // Room was destroyed while we were entering
                        ecb.RemoveComponent<NPCActionMove>(taskEntity);
                        ecb.RemoveComponent<NPCActionMove.Initialized>(taskEntity);
                        ecb.AddComponent<NPCTask.Idle>(taskEntity);
                        actions.RemoveAt(0);
                        ecb.AddComponent<MoveNPCToSafePlace>(task.Owner);
                    }
                }

                // Writes back the owner's state every frame, including PreviousRoom bookkeeping
                // and any new CurrentRoom.
                ecb.SetComponent(task.Owner, state);
            })
            .Schedule();

        handle = Dependency;

        // Makes command-buffer playback wait for both jobs before applying their recorded changes.
        _npcEcbSystem.AddJobHandleForProducer(Dependency);
    }

}
