/*
 * Runs the construction action of NPC worker tasks in two passes per update, doing nothing when
 * neither query matches. The first pass takes tasks not yet started and cancels those whose target
 * has lost UnderConstruction. It marks the rest started, refills the target's processing blocks
 * with Workload operator blocks, and plays the worker's Work animation. Its commands are played
 * back before the second pass, so a task started this frame advances this frame too. The second
 * pass accumulates processing time on the target, raises block-finished events, and on completion
 * tags the target built, restores saved blocks for room content, and idles the task.
 */
using Unity.Assertions;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class WorkerConstructAction : SystemBase
{
    /// <summary>
    /// Matches construct tasks without Started; built by GetInitConstructQuery and used only for
    /// the early-exit check.
    /// </summary>
    private EntityQuery _changeStateQuery;
    private ProfilerMarker _changeStateMarker;
    /// <summary>
    /// Matches started construct tasks; also used only for the early-exit check, since the ForEach
    /// lambdas build their own queries.
    /// </summary>
    private EntityQuery _constructQuery;
    private ProfilerMarker _constructMarker;

    /// <summary>
    /// Public and static so another system can build the same not-yet-started query against its own
    /// ComponentSystemBase.
    /// </summary>
    public static EntityQuery GetInitConstructQuery(ComponentSystemBase componentSystem)
    {
        var entityQueryDesc = new[]
        {
            new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<WorkerActionConstruct>(),
                    ComponentType.ReadOnly<NPCTask>()
                },
                None = new[] { ComponentType.ReadWrite<WorkerActionConstruct.Started>() }
            }
        };

        var entityQuery = componentSystem.GetEntityQuery(entityQueryDesc);

        return entityQuery;
    }
    
    /// <summary>
    /// Both Started and the construct action must be present, which the first pass guarantees by
    /// adding Started before the second pass runs.
    /// </summary>
    public static EntityQuery GetConstructQuery(ComponentSystemBase componentSystem)
    {
        var entityQueryDesc = new[]
        {
            new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<WorkerActionConstruct.Started>(),
                    ComponentType.ReadWrite<NPC.Action>(),
                    ComponentType.ReadWrite<WorkerActionConstruct>(),
                    ComponentType.ReadOnly<NPCTask>()
                }
            }
        };

        var entityQuery = componentSystem.GetEntityQuery(entityQueryDesc);

        return entityQuery;
    }
    
    protected override void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();
        _changeStateQuery = GetInitConstructQuery(this);
        _changeStateMarker = new ProfilerMarker("Worker_Init_Action_Construct");
        _constructQuery = GetConstructQuery(this);
        _constructMarker = new ProfilerMarker("Worker_Action_Construct");
    }
    
    /// <summary>
    /// Command buffers and the start list are TempJob allocations created and disposed within this
    /// call, so nothing carries over between updates except component data.
    /// </summary>
    protected override void OnUpdate()
    {
        // Skips everything, including the room grid regeneration at the end, when no construct
        // task exists in either state.
        if(_changeStateQuery.IsEmptyIgnoreFilter &&
           _constructQuery.IsEmptyIgnoreFilter)
            return;
        
        // Processing time advances at twice the frame's delta time.
        var deltaTime = Time.DeltaTime * 2.0f;
        var constructSpeed = GetSingleton<GameTime>().CurrentGameSpeed;
        // A higher game speed shortens each block, so the same processing time covers more blocks.
        var secondsPerBlock = GameManager.Config.time.secondsPerProductionBlock / constructSpeed;
        
        // Prepare data
        var ecb = new EntityCommandBuffer(Allocator.TempJob);
        var startEntities = new NativeList<Entity>(Allocator.TempJob);
        // Kept separate from ecb so block events are played back before the task and target
        // changes.
        var eventBuffer = new EntityCommandBuffer(Allocator.TempJob);
        var numRoomsBuilt = 0;
        var numContentBuilt = 0;

        // ------- Start Construct -------
        using(_changeStateMarker.Auto())
        Entities
            .WithName("Worker_Init_Action_Construct")
            .WithNone<WorkerActionConstruct.Started>()
            .ForEach((Entity taskEntity, in WorkerActionConstruct construct, in NPCTask task) =>
            {
                UnityEngine.Debug.Log($"*** START CONSTRUCT {task.Owner}");

                // Check if target is still under construction/upgrading
                if (!HasComponent<UnderConstruction>(construct.Target))
                {
                    // Cancelling asks for the work order to be removed as well; the task is not
                    // marked Started, so nothing else happens for it this frame.
                    ecb.AddComponent(taskEntity, new NPCTask.Cancel
                    {
                        RemoveWorkOrder = true
                    });
                    return;
                }

                // Deferred through ecb, so this task only matches the second pass after the
                // playback below.
                ecb.AddComponent<WorkerActionConstruct.Started>(taskEntity);

                // The target must carry both block buffers; their current contents are overwritten
                // below.
                var targetProcessingBlocks = GetBuffer<Equipment.BaseProcessingBlock>(construct.Target);
                var targetTaskBlocks = GetBuffer<Equipment.ProcessingBlock>(construct.Target);

                // Save original processing blocks, when editing
                if (!HasComponent<Room>(construct.Target))
                {
                    // Only non-room targets, such as edited content, save their blocks; rooms have
                    // nothing restored when they finish.
                    var originalProcessingBlocks = GetBuffer<Equipment.BaseProcessingBlock>(taskEntity);
                    var originalTaskBlocks = GetBuffer<Equipment.ProcessingBlock>(taskEntity);
                    
                    // The task entity holds these copies until the second pass copies them back
                    // onto the target on completion.
                    originalProcessingBlocks.CopyFrom(targetProcessingBlocks);
                    originalTaskBlocks.CopyFrom(targetTaskBlocks);
                }
                
                // Create processing blocks for new target
                var underConstruction = GetComponent<UnderConstruction>(construct.Target);
                // Block count after this equals Workload, and the second pass treats reaching that
                // count as finished; a Workload of 0 finishes on the first second-pass step.
                targetProcessingBlocks.Clear();
                targetTaskBlocks.Clear();

                for (var i = 0; i < underConstruction.Workload; i++)
                {
                    targetProcessingBlocks.Add(new Equipment.BaseProcessingBlock
                    {
                        NeedsOperator = true
                    });
                    targetTaskBlocks.Add(new Equipment.ProcessingBlock
                    {
                        NeedsOperator = true
                    });
                }
                
                // Flags the target so its changed blocks get processed elsewhere.
                ecb.AddComponent<UpdateProcessingBlocks>(construct.Target);

                // Face the worker towards the target
                if (HasComponent<Translation>(construct.Target))
                {
                    // True when the target lies left of the worker, flipping the Work animation
                    // horizontally to face it.
                    var rotationY = GetComponent<Translation>(construct.Target).Value.x < GetComponent<Translation>(task.Owner).Value.x;
                    GameEvent.Create<AnimationChange>(ecb, new AnimationChange
                    {
                        Entity = task.Owner,
                        Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.ForceUpdate,
                        Animation = "Work",
                        HorizontalFlip = rotationY
                    });
                }
                else
                {
                    GameEvent.Create<AnimationChange>(ecb, new AnimationChange
                    {
                        Entity = task.Owner,
                        Flags = AnimationUpdateFlags.Animation,
                        Animation = "Work"
                    });
                }
                
                startEntities.Add(construct.Target);
            }).Run();

        // Apply starts
        using (_changeStateMarker.Auto())
        {
            // Applying the cancels and Started tags now is what lets the second pass see tasks
            // started this frame.
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }

        ecb = new EntityCommandBuffer(Allocator.TempJob);
        numRoomsBuilt = 0;
        
        // ------- Construct -------
        using(_constructMarker.Auto())
        Entities
            .WithName("Worker_Action_Construct")
            .WithAll<WorkerActionConstruct.Started>()
            .WithoutBurst()
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, ref WorkerActionConstruct construct,
                in NPCTask task) =>
            {
                // Check if target is still under construction
                if (!HasComponent<UnderConstruction>(construct.Target))
                {
                    // Same cancellation as at start, for targets whose construction ended or was
                    // removed while the task was running.
                    ecb.AddComponent<NPCTask.Cancel>(taskEntity, new NPCTask.Cancel
                    {
                        RemoveWorkOrder = true
                    });
                    return;
                }
                
                // Update construction time & block
                var taskBlocks = GetBuffer<Equipment.ProcessingBlock>(construct.Target);
                var underConstruction = GetComponent<UnderConstruction>(construct.Target);
                // PreviousBlockIndex is set to the index stored last frame, before time is added,
                // so the comparison below detects crossing into a new block.
                underConstruction.PreviousBlockIndex = underConstruction.CurrentBlockIndex;
                underConstruction.ProcessingTime += deltaTime;
                // Example: secondsPerBlock 2 and ProcessingTime rising from 3.8 to 4.2 gives
                // floor(4.2 / 2) = 2 against a previous index of 1, so one event fires.
                var newBlockIndex = (int) math.floor(underConstruction.ProcessingTime / secondsPerBlock);

                // At most one event per update even if several blocks are crossed; it reports the
                // previous index, i.e. the block just left, and sets bit 65536 when the new index
                // reaches the block count.
                if (newBlockIndex > underConstruction.PreviousBlockIndex) 
                    GameEvent.Create<Equipment.WorkBlockFinishedEvent>(eventBuffer,
                        new Equipment.WorkBlockFinishedEvent
                        {
                            ConstructionTask = taskEntity,
                            BlockIndex = newBlockIndex < taskBlocks.Length 
                                ? underConstruction.PreviousBlockIndex
                                : underConstruction.PreviousBlockIndex 
                                  | 65536, // Indicate that this is the final construction step
                            IsActiveBlock = true
                        }, false);
                
                // Construction finished?
                if (newBlockIndex >= taskBlocks.Length)
                {
                    // Remove task/construction component and add built component
                    ecb.RemoveComponent<UnderConstruction>(construct.Target);
                    // Removals are deferred, so later reads in this iteration still see the target
                    // as under construction.
                    ecb.RemoveComponent<ConstructionOrdered>(construct.Target);
                    
                    // Is this for a base room?
                    if (HasComponent<Room>(construct.Target))
                    {
                        var roomState = GetComponent<RoomRendererState>(construct.Target);
                        // A managed call made directly inside the loop, allowed because this pass
                        // runs without Burst.
                        GameManager.RoomManager.SetRoomBackgroundBuildingState(roomState.RoomId, false);
                        ecb.RemoveComponent<RoomGraph.State>(construct.Target);
                        numRoomsBuilt += 1;
                        ecb.AddComponent<RoomBuilt>(construct.Target);

                        // A finished room of type CrewQuarters clears the missing-crew-quarters
                        // notification, matching the content case below.
                        if (GetComponent<Room>(construct.Target).Type == RoomType.CrewQuarters)
                            GameEvent.Create(ecb, new NotificationEvent
                            {
                                TextKey = "Notification/NoCrewQuarters",
                                RemoveNotification = true,
                                UserId = -5
                            });
                    }
                    // Is this for a room content?
                    else if (HasComponent<RoomContent>(construct.Target))
                    {
                        // Content changes are reported on the owning room rather than on the
                        // content entity.
                        numContentBuilt += 1;
                        ecb.AddComponent<RoomContentBuilt>(construct.Target);
                        var roomContent = GetComponent<RoomContent>(construct.Target);
                        ecb.AddComponent<RoomContentsChanged>(roomContent.Room);

                        // Restore operator
                        var originalProcessingBlocks = GetBuffer<Equipment.BaseProcessingBlock>(taskEntity);
                        var originalTaskBlocks = GetBuffer<Equipment.ProcessingBlock>(taskEntity);

                        // Writes back the blocks saved at start, replacing the Workload blocks
                        // created for construction.
                        GetBuffer<Equipment.BaseProcessingBlock>(construct.Target).CopyFrom(originalProcessingBlocks);
                        taskBlocks.CopyFrom(originalTaskBlocks);

                        // Special: built crew quarters remove the missing crew quarters notification
                        if (GetComponent<ConstructionData>(construct.Target).ContentType == RoomContentType.CrewQuarters)
                            GameEvent.Create(ecb, new NotificationEvent
                            {
                                TextKey = "Notification/NoCrewQuarters",
                                RemoveNotification = true,
                                UserId = -5
                            });
                    }
                    
                    // Remove current task
                    ecb.RemoveComponent<WorkerActionConstruct>(taskEntity);
                    // Finished and Idle replace the construct components so other task systems can
                    // pick the task up.
                    ecb.RemoveComponent<WorkerActionConstruct.Started>(taskEntity);
                    ecb.AddComponent<WorkerActionConstruct.Finished>(taskEntity);
                    ecb.AddComponent<NPCTask.Idle>(taskEntity);
                    
                    // Remove action
                    actions.RemoveAt(0);
                }
                else
                {
                    // Just update
                    underConstruction.CurrentBlockIndex = newBlockIndex;
                    // The struct read above is a copy, so the advanced index and time only persist
                    // through this SetComponent; the finished branch skips it because the
                    // component is removed.
                    ecb.SetComponent(construct.Target, underConstruction);
                }
            }).Run();

        // Apply
        using (_constructMarker.Auto())
        {
            
            // Events are created before the main buffer removes UnderConstruction and the
            // construct components from the same entities.
            eventBuffer.Playback(EntityManager);
            eventBuffer.Dispose();
            
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
        
        startEntities.Dispose();

        // Runs on every update that passed the early-exit check, whether or not anything finished.
        GameManager.RoomManager.RegenerateGraphRoomGrid();
    }
}
