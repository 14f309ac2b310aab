/*
 * Drives each NPC's interaction animations through a small state machine every frame, running two
 * Burst-compiled chunk jobs on the main thread in a fixed order. The first handles entities tagged
 * NPCInteraction.Finish: it picks a stop animation or an immediate stop and clears the tag. The
 * second advances the None, Starting, Stopping and Canceled states, waiting on the owner's
 * AnimationSystemState before it leaves Starting or Stopping. Both jobs share one command buffer
 * from EndGameSimulationCommandBufferSystem, so animation events and component removals apply only
 * at that system's playback, while State changes are written in place at once.
 */
using System.Runtime.CompilerServices;
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Profiling;
using CodeGeneratedJobForEach = Unity.Entities.CodeGeneratedJobForEach;

[UpdateInGroup( typeof( NPCSystemGroup ) )]
[UpdateAfter( typeof( NPCTaskNextAction ) )]
public partial class NPCInteractionSystem : SystemBase
{
  /// <summary>
  /// Source of the per-frame command buffer; it is looked up once in OnCreate, so that system must
  /// already exist in the world when this one is created.
  /// </summary>
  private EntityCommandBufferSystem   _endSimulationEcbSystem;

  protected override void OnCreate()
  {
    _endSimulationEcbSystem = World.GetExistingSystem<EndGameSimulationCommandBufferSystem>();
  }
#region OnCreate_NPCInteractionSystem_0
    /// <summary>
    /// Query and profiler marker for the Finish pass, set when the system is created.
    /// </summary>
    private EntityQuery __query_1531971016_0;
    private ProfilerMarker __profilerMarker_0;
#endregion

#region OnCreate_NPCInteractionSystem_1
    private EntityQuery __query_1531971016_1;
    private ProfilerMarker __profilerMarker_1;
#endregion

/// <summary>
/// Builds both queries, stores each job's main-thread run method as a static delegate together with
/// a Burst-compiled copy, and creates the two profiler markers; OnUpdate relies on all of these
/// being set.
/// </summary>
protected override void OnCreateForCompiler()
{
    base.OnCreateForCompiler();
#region OnCreate_NPCInteractionSystem_0_GetQueryMethod_0
    __query_1531971016_0 = _FinishInteractionJob_InternalGetEntityQuery(this);
#endregion

#region OnCreate_NPCInteractionSystem_0_LambdaJobDescriptionConstructionMethod_0

  // The plain delegate is kept only so that a Burst-compiled delegate can be made from it;
  // OnUpdate calls the Burst field.
  FinishInteractionJob.s_RunWithoutJobSystemDelegateFieldNoBurst =
  new Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(FinishInteractionJob.RunWithoutJobSystem);
  FinishInteractionJob.s_RunWithoutJobSystemDelegateFieldBurst =
  Unity.Entities.InternalCompilerInterface.BurstCompile(FinishInteractionJob.s_RunWithoutJobSystemDelegateFieldNoBurst);
#endregion

#region OnCreate_NPCInteractionSystem_1_LambdaJobEntityProfilerMarker_0
  // Times the Finish pass in OnUpdate.
  __profilerMarker_0 =
  new ProfilerMarker("OnUpdate_LambdaJob0");
#endregion
#region OnCreate_NPCInteractionSystem_1_GetQueryMethod_0
    __query_1531971016_1 = _UpdateInteractionJob_InternalGetEntityQuery(this);
#endregion

#region OnCreate_NPCInteractionSystem_1_LambdaJobDescriptionConstructionMethod_0

  UpdateInteractionJob.s_RunWithoutJobSystemDelegateFieldNoBurst =
  new Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(UpdateInteractionJob.RunWithoutJobSystem);
  UpdateInteractionJob.s_RunWithoutJobSystemDelegateFieldBurst =
  Unity.Entities.InternalCompilerInterface.BurstCompile(UpdateInteractionJob.s_RunWithoutJobSystemDelegateFieldNoBurst);
#endregion

#region OnCreate_NPCInteractionSystem_2_LambdaJobEntityProfilerMarker_0
  // Times the state-update pass in OnUpdate.
  __profilerMarker_1 =
  new ProfilerMarker("OnUpdate_LambdaJob1");
#endregion
}

  /// <summary>
  /// Runs the Finish pass before the update pass. A state that the Finish pass sets to Stopping is
  /// therefore seen by the update pass in the same frame, while the removals it records stay
  /// pending until playback.
  /// </summary>
  protected override void OnUpdate()
  {
    // One command buffer serves both passes, so their events and removals play back together in
    // the order they were recorded.
    var displayClass = new InteractionDisplayClass { system = this, ecb = _endSimulationEcbSystem.CreateCommandBuffer() };

    using (__profilerMarker_0.Auto())
    {
      var job = new FinishInteractionJob();
      // Copies the shared buffer into the job and takes fresh read-only lookups; this must happen
      // before the run, which reads these fields.
      job.ScheduleTimeInitialize( this, ref displayClass );
      // Waits for scheduled jobs that touch these components, so the main-thread run can read and
      // write them directly.
      CompleteDependency();
      // Runs the Burst delegate over every chunk of the Finish query on this thread.
      FinishInteractionJob.s_RunWithoutJobSystemDelegateFieldBurst( __query_1531971016_0, job );
    }

    using (__profilerMarker_1.Auto())
    {
      var job = new UpdateInteractionJob();
      job.ScheduleTimeInitialize( this, ref displayClass );
      UpdateInteractionJob.s_RunWithoutJobSystemDelegateFieldBurst( __query_1531971016_1, job );
    }

    // Lets the command buffer system wait for this system's dependency before it plays the buffer
    // back.
    _endSimulationEcbSystem.AddJobHandleForProducer( Dependency );
  }
#region OnCreate_NPCInteractionSystem_0_QueryGetterMethod_0
  /// <summary>
  /// Matches entities that have the Finish tag, a writable NPCInteraction and a read-only NPCTask.
  /// </summary>
  public static EntityQuery _FinishInteractionJob_InternalGetEntityQuery( ComponentSystemBase componentSystem )
  {
    var entityQueryDesc0 = new EntityQueryDesc{ All = new ComponentType[] { ComponentType.ReadOnly<NPCInteraction.Finish>(),typeof(NPCInteraction),ComponentType.ReadOnly<NPCTask>(), }, };

    var entityQueryDesc = new [] { entityQueryDesc0 };

    var query = componentSystem.GetEntityQuery(entityQueryDesc);

    return query;
  }
#endregion

#region OnCreate_NPCInteractionSystem_1_QueryGetterMethod_0
  /// <summary>
  /// Matches every entity with NPCInteraction and NPCTask, including those still tagged Finish,
  /// because the tag removal is deferred.
  /// </summary>
  public static EntityQuery _UpdateInteractionJob_InternalGetEntityQuery( ComponentSystemBase componentSystem )
  {
    var entityQueryDesc0 = new EntityQueryDesc{ All = new ComponentType[] { typeof(NPCInteraction),ComponentType.ReadOnly<NPCTask>(), }, };

    var entityQueryDesc = new [] { entityQueryDesc0 };

    var query = componentSystem.GetEntityQuery(entityQueryDesc);

    return query;
  }
#endregion

/// <summary>
/// Carries the command buffer from OnUpdate into each job; the jobs copy only ecb out of it.
/// </summary>
private struct InteractionDisplayClass
{
  public NPCInteractionSystem system;
  public EntityCommandBuffer ecb;
}

[BurstCompile]
[NoAlias]
[global::Unity.Entities.DOTSCompilerGenerated]
private partial struct FinishInteractionJob : IJobChunk
{
  /// <summary>
  /// Recording target for events and removals, copied from the display class when the job is
  /// prepared.
  /// </summary>
  public EntityCommandBuffer ecb;
#region OnUpdate_LambdaJobDescriptionConstructionMethod_0_RefRW_NPCInteraction_Execute_0 (3)
  /// <summary>
  /// Read-only lookup of a target's animation set, by the entity stored in NPCInteraction.Target.
  /// </summary>
  [Unity.Collections.ReadOnly]
  [NoAlias]
  private ComponentDataFromEntity<NPCInteractAnimations> _ComponentDataFromEntity_NPCInteractAnimations_0;

  /// <summary>
  /// Per-parameter accessors that hand each entity's Entity, NPCInteraction and NPCTask to the
  /// body.
  /// </summary>
  private LambdaParameterValueProviders _lambdaParameterValueProviders;

  [NativeDisableUnsafePtrRestriction]
  private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

  /// <summary>
  /// Filled once at system creation; OnUpdate invokes the Burst copy held in the next field.
  /// </summary>
  internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate
    s_RunWithoutJobSystemDelegateFieldNoBurst;
  internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate
    s_RunWithoutJobSystemDelegateFieldBurst;

/// <summary>
/// Ends an interaction. With no stop animation, the state goes straight to Stopped and the
/// post-stop options apply now; otherwise the NPC plays its stop animation once and the state waits
/// in Stopping until the update pass sees it complete. The target's off animation plays in both
/// cases if one is set. Targets without NPCInteractAnimations are skipped.
/// </summary>
[MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal void OriginalLambdaBody(Entity taskEntity, ref NPCInteraction interaction, in NPCTask task)
  {
    if (!_ComponentDataFromEntity_NPCInteractAnimations_0.HasComponent(interaction.Target))
      return;

    var animations = _ComponentDataFromEntity_NPCInteractAnimations_0[interaction.Target];
    // Example: an empty NPCStopAnimation with PlayIdleAfterStopping and RemoveAfterStopping both
    // true sends Idle to the owner and records the removal of NPCInteraction in this same call.
    if (animations.NPCStopAnimation.IsEmpty)
    {
      interaction.State = NPCInteractionState.Stopped;
      if (interaction.PlayIdleAfterStopping)
      {
        GameEvent.Create(ecb, new AnimationChange { Entity = task.Owner, Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.EnableSortingGroup, Animation = "Idle" });
      }
      if (interaction.RemoveAfterStopping)
      {
        // Deferred, so the update pass later this frame still visits this entity, finds it Stopped
        // and does nothing.
        ecb.RemoveComponent<NPCInteraction>(taskEntity);
      }
    }
    else
    {
      interaction.State = NPCInteractionState.Stopping;
      // Played with NoLoop; the Stopping case of the update pass waits for the owner's
      // AnimationSystemState to report completion.
      GameEvent.Create(ecb, new AnimationChange { Entity = task.Owner, Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.NoLoop, Animation = animations.NPCStopAnimation });
    }

    if (!animations.OffAnimation.IsEmpty)
    {
      GameEvent.Create(ecb, new AnimationChange { Entity = interaction.Target, Flags = AnimationUpdateFlags.Animation, Animation = animations.OffAnimation });
    }

    // always take out the import bit because of callbacks
    ecb.RemoveComponent<NPCInteraction.Finish>(taskEntity);

  }
#endregion
  /// <summary>
  /// Copies the shared command buffer in; called from ScheduleTimeInitialize.
  /// </summary>
  public void ReadFromDisplayClass(ref InteractionDisplayClass displayClass)
  {
    ecb = displayClass.ecb;
  }

  public void WriteToDisplayClass(ref InteractionDisplayClass displayClass)
  {
    displayClass.ecb = ecb;
  }

  /// <summary>
  /// Calls the body once for each entity in the chunk, in chunk order, using the accessors prepared
  /// for that chunk.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void IterateEntities(ref ArchetypeChunk chunk, [NoAlias] ref LambdaParameterValueProviders.Runtimes runtimes )
  {
    var chunkEntityCount = chunk.Count;
    for (var entityIndex = 0; entityIndex < chunkEntityCount; ++entityIndex)
    {
      OriginalLambdaBody(
        runtimes.runtime_taskEntity.For( entityIndex ), ref runtimes.runtime_interaction.For( entityIndex ), in runtimes.runtime_task.For( entityIndex )
      );
    }
  }

  /// <summary>
  /// Called each frame on a new job, so the accessors and the lookup reflect the world as it is
  /// now.
  /// </summary>
  public void ScheduleTimeInitialize( NPCInteractionSystem componentSystem, ref InteractionDisplayClass displayClass )
  {
    _lambdaParameterValueProviders.ScheduleTimeInitialize( componentSystem );
    ReadFromDisplayClass( ref displayClass );

    _ComponentDataFromEntity_NPCInteractAnimations_0 = ((ComponentSystemBase)componentSystem).GetComponentDataFromEntity<NPCInteractAnimations>(true );
  }

  /// <summary>
  /// Entry point for one chunk: builds that chunk's accessors, then iterates its entities.
  /// </summary>
  public void Execute( ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex )
  {
    var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod( ref chunk, chunkIndex, firstEntityIndex );
    IterateEntities( ref chunk, ref runtimes );
  }

  /// <summary>
  /// Unboxes the job data and runs it over the query synchronously on the calling thread.
  /// </summary>
  public static void RunWithoutJobSystem( EntityQuery query, object jobData )
  {
    ((FinishInteractionJob)jobData).Run( query );
  }

  /// <summary>
  /// One accessor per body parameter: the entity, NPCInteraction read-write and NPCTask read-only.
  /// </summary>
  private struct LambdaParameterValueProviders
  {
    [NoAlias]
    [Unity.Collections.ReadOnly]
    private CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity forParameter_taskEntity;
    [NoAlias]
    private CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCInteraction> forParameter_interaction;
    [Unity.Collections.ReadOnly]
    [NoAlias]
    private CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCTask> forParameter_task;

    /// <summary>
    /// The bool marks read-only access; only NPCInteraction is requested writable, because the body
    /// assigns State.
    /// </summary>
    public void ScheduleTimeInitialize( NPCInteractionSystem componentSystem )
    {
      forParameter_taskEntity.ScheduleTimeInitialize( componentSystem, true );
      forParameter_interaction.ScheduleTimeInitialize( componentSystem, false );
      forParameter_task.ScheduleTimeInitialize( componentSystem, true );
    }

    public Runtimes PrepareToExecuteOnEntitiesInMethod( ref ArchetypeChunk p0, int unfilteredChunkIndex, int indexInEntityQuery )
    {
      return new Runtimes{
        runtime_taskEntity = forParameter_taskEntity.PrepareToExecuteOnEntitiesIn( ref p0 )
        , runtime_interaction = forParameter_interaction.PrepareToExecuteOnEntitiesIn( ref p0 )
        , runtime_task = forParameter_task.PrepareToExecuteOnEntitiesIn( ref p0 )
      };
    }

    /// <summary>
    /// Chunk-bound views that return each entity's values by its index within the chunk.
    /// </summary>
    [NoAlias]
    public struct Runtimes
    {
      [NoAlias]
      public CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime runtime_taskEntity;
      [NoAlias]
      public CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCInteraction>.Runtime runtime_interaction;
      [NoAlias]
      public CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCTask>.Runtime runtime_task;
    }
  }
}
[BurstCompile]
[global::Unity.Entities.DOTSCompilerGenerated]
[NoAlias]
private partial struct UpdateInteractionJob : IJobChunk
{
  /// <summary>
  /// The same shared command buffer as the Finish pass, copied in when the job is prepared.
  /// </summary>
  public EntityCommandBuffer ecb;
#region OnUpdate_LambdaJobDescriptionConstructionMethod_0_RefRW_NPCInteraction_Execute_0 (3)
  [Unity.Collections.ReadOnly]
  [NoAlias]
  private ComponentDataFromEntity<NPCInteractAnimations> _ComponentDataFromEntity_NPCInteractAnimations_0;
  /// <summary>
  /// Read-only lookup of the owner's animation playback state, checked through IsComplete to see
  /// when a start or stop animation has finished.
  /// </summary>
  [Unity.Collections.ReadOnly]
  [NoAlias]
  private ComponentDataFromEntity<AnimationSystemState> _ComponentDataFromEntity_AnimationSystemState_1;
  private LambdaParameterValueProviders _lambdaParameterValueProviders;

  [NativeDisableUnsafePtrRestriction]
  private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

  /// <summary>
  /// Set up at system creation in the same way as the Finish job's pair.
  /// </summary>
  internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate
    s_RunWithoutJobSystemDelegateFieldNoBurst;
  internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate
    s_RunWithoutJobSystemDelegateFieldBurst;

/// <summary>
/// Advances one interaction per frame. None chooses between Starting and going straight to Active,
/// Starting and Stopping wait for the owner's current animation to complete, and Canceled stops at
/// once. Active and Stopped have no case and are left alone, as are interactions whose target lacks
/// NPCInteractAnimations.
/// </summary>
[MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal void OriginalLambdaBody(Entity taskEntity, ref NPCInteraction interaction, in NPCTask task)
  {
    if (!_ComponentDataFromEntity_NPCInteractAnimations_0.HasComponent(interaction.Target))
      return;

    var animations = _ComponentDataFromEntity_NPCInteractAnimations_0[interaction.Target];

    switch (interaction.State)
    {
      case NPCInteractionState.None:
        animations = _ComponentDataFromEntity_NPCInteractAnimations_0[interaction.Target];
        // Example: an empty NPCStartAnimation with NPCLoopAnimation and OnAnimation set reaches
        // Active now, sending the loop to the owner and the on animation to the target in one
        // frame.
        if (animations.NPCStartAnimation.IsEmpty)
        {
          interaction.State = NPCInteractionState.Active;
          GameEvent.Create(ecb, new AnimationChange { Entity = task.Owner, Flags = AnimationUpdateFlags.ForceUpdate, Animation = animations.NPCLoopAnimation });
          if (!animations.OnAnimation.IsEmpty)
            GameEvent.Create(ecb, new AnimationChange { Entity = interaction.Target, Flags = AnimationUpdateFlags.Animation, Animation = animations.OnAnimation });
        }
        else
        {
          interaction.State = NPCInteractionState.Starting;
          // The start animation plays once with the sorting group disabled; the Starting case
          // below waits for it to finish.
          GameEvent.Create(ecb, new AnimationChange { Entity = task.Owner, Flags = AnimationUpdateFlags.ForceUpdate | AnimationUpdateFlags.DisableSortingGroup | AnimationUpdateFlags.NoLoop, Animation = animations.NPCStartAnimation });
        }
        break;
      case NPCInteractionState.Starting:
        // An owner without AnimationSystemState never leaves Starting, since both conditions must
        // hold.
        if (_ComponentDataFromEntity_AnimationSystemState_1.HasComponent(task.Owner) &&
            _ComponentDataFromEntity_AnimationSystemState_1[task.Owner].IsComplete)
        {
          interaction.State = NPCInteractionState.Active;
          GameEvent.Create(ecb, new AnimationChange { Entity = task.Owner, Flags = AnimationUpdateFlags.ForceUpdate, Animation = animations.NPCLoopAnimation });
          if (!animations.OnAnimation.IsEmpty)
            GameEvent.Create(ecb, new AnimationChange { Entity = interaction.Target, Flags = AnimationUpdateFlags.Animation, Animation = animations.OnAnimation });
        }

        break;
      case NPCInteractionState.Stopping:
        // The same completion test as Starting; once it passes, the post-stop options apply, as on
        // the immediate path of the Finish pass.
        if (_ComponentDataFromEntity_AnimationSystemState_1.HasComponent(task.Owner) &&
            _ComponentDataFromEntity_AnimationSystemState_1[task.Owner].IsComplete)
        {
          interaction.State = NPCInteractionState.Stopped;
          if (interaction.PlayIdleAfterStopping)
          {
            GameEvent.Create(ecb, new AnimationChange { Entity = task.Owner, Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.EnableSortingGroup, Animation = "Idle" });
          }
          if (interaction.RemoveAfterStopping)
          {
            // Deferred until playback; the entity keeps its Stopped state until then.
            ecb.RemoveComponent<NPCInteraction>(taskEntity);
          }
        }
        break;
      // Canceled does not consult PlayIdleAfterStopping or RemoveAfterStopping and sends no NPC
      // stop animation; it reaches Stopped within one frame.
      case NPCInteractionState.Canceled:
        if (!animations.OffAnimation.IsEmpty)
        {
          GameEvent.Create(ecb, new AnimationChange { Entity = interaction.Target, Flags = AnimationUpdateFlags.Animation, Animation = animations.OffAnimation });
        }

        // also send an animation event so that the patron's idle variant doesn't play
        GameEvent.Create(ecb, new AnimationChange { Entity = task.Owner, Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.EnableSortingGroup, Animation = "Idle" });
        // Setting Stopped after the events are queued keeps this case from running again next
        // frame.
        interaction.State = NPCInteractionState.Stopped;
        break;
    }
  }
#endregion
  /// <summary>
  /// Copies the shared command buffer in while the job is prepared.
  /// </summary>
  public void ReadFromDisplayClass(ref InteractionDisplayClass displayClass)
  {
    ecb = displayClass.ecb;
  }

  public void WriteToDisplayClass(ref InteractionDisplayClass displayClass)
  {
    displayClass.ecb = ecb;
  }

  /// <summary>
  /// Walks every entity of the chunk in order and passes its values to the body.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void IterateEntities(ref ArchetypeChunk chunk, [NoAlias] ref LambdaParameterValueProviders.Runtimes runtimes )
  {
    var chunkEntityCount = chunk.Count;
    for (var entityIndex = 0; entityIndex < chunkEntityCount; ++entityIndex)
    {
      OriginalLambdaBody(
        runtimes.runtime_taskEntity.For( entityIndex ), ref runtimes.runtime_interaction.For( entityIndex ), in runtimes.runtime_task.For( entityIndex )
      );
    }
  }

  /// <summary>
  /// Refreshes the accessors, the buffer and both read-only lookups for this frame's run.
  /// </summary>
  public void ScheduleTimeInitialize( NPCInteractionSystem componentSystem, ref InteractionDisplayClass displayClass )
  {
    _lambdaParameterValueProviders.ScheduleTimeInitialize( componentSystem );
    ReadFromDisplayClass( ref displayClass );

    _ComponentDataFromEntity_NPCInteractAnimations_0 = ((ComponentSystemBase)componentSystem).GetComponentDataFromEntity<NPCInteractAnimations>(true );
    _ComponentDataFromEntity_AnimationSystemState_1 = ((ComponentSystemBase)componentSystem).GetComponentDataFromEntity<AnimationSystemState>(true );
  }

  public void Execute( ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex )
  {
    var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod( ref chunk, chunkIndex, firstEntityIndex );
    IterateEntities( ref chunk, ref runtimes );
  }

  /// <summary>
  /// Unboxes the job and runs it synchronously over the query.
  /// </summary>
  public static void RunWithoutJobSystem( EntityQuery query, object jobData )
  {
    ((UpdateInteractionJob)jobData).Run( query );
  }

  /// <summary>
  /// The same three parameters as the Finish job: the entity, a writable NPCInteraction and a
  /// read-only NPCTask.
  /// </summary>
  private struct LambdaParameterValueProviders
  {
    [Unity.Collections.ReadOnly]
    [NoAlias]
    private CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity forParameter_taskEntity;
    [NoAlias]
    private CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCInteraction> forParameter_interaction;
    [Unity.Collections.ReadOnly]
    [NoAlias]
    private CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCTask> forParameter_task;

    public void ScheduleTimeInitialize( NPCInteractionSystem componentSystem )
    {
      forParameter_taskEntity.ScheduleTimeInitialize( componentSystem, true );
      forParameter_interaction.ScheduleTimeInitialize( componentSystem, false );
      forParameter_task.ScheduleTimeInitialize( componentSystem, true );
    }

    public Runtimes PrepareToExecuteOnEntitiesInMethod( ref ArchetypeChunk p0, int unfilteredChunkIndex, int indexInEntityQuery )
    {
      return new Runtimes{
        runtime_taskEntity = forParameter_taskEntity.PrepareToExecuteOnEntitiesIn( ref p0 )
        , runtime_interaction = forParameter_interaction.PrepareToExecuteOnEntitiesIn( ref p0 )
        , runtime_task = forParameter_task.PrepareToExecuteOnEntitiesIn( ref p0 )
      };
    }

    [NoAlias]
    public struct Runtimes
    {
      [NoAlias]
      public CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime runtime_taskEntity;
      [NoAlias]
      public CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCInteraction>.Runtime runtime_interaction;
      [NoAlias]
      public CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCTask>.Runtime runtime_task;
    }
  }
}
}
