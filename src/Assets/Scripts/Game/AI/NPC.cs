/*
 * Defines the NPC components and the two systems that move an NPC from one task to another. On
 * each update, SwitchTasks first destroys every task marked Finished. For each one it removes the
 * task's work order, returns the owner to Idle and moves any switch waiting in Cleanup to Ready.
 * It plays those changes back, then installs the task named in each NPC's SwitchTask, cancelling
 * the old current task first. VerifyAvailableForTasking tags an NPC AvailableForTasking when it
 * has no current task or is still on the task its check names. CreateTask builds a task entity and
 * queues the switch on its owner.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BovineLabs.Event.Systems;
using Unity.Entities;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Properties;
using Debug = UnityEngine.Debug;
using CodeGeneratedJobForEach = Unity.Entities.CodeGeneratedJobForEach;

public partial class NPC
{
	/// <summary>
	/// Tag read by task assignment. VerifyAvailableJob adds it; CreateTask and a completed switch
	/// remove it.
	/// </summary>
	public struct AvailableForTasking : IComponentData
	{
	}

	/// <summary>
	/// Per-NPC data. It is part of every query in this file, so an NPC without it is never switched
	/// or verified.
	/// </summary>
	public struct State : IComponentData
	{
		/// <summary>
		/// Name is also written by SetName, which keeps DebugName in step with it.
		/// </summary>
		[DontCreateProperty]
		public FixedString64 Name;
		public Entity Inventory;
		public Entity CurrentRoom;
		public bool IsCarrying;
        public float UnmodifiedMaxStamina;
        public float MaxStamina;
		public float Stamina;
	}

	public struct Stamina : IComponentData
	{
		public float UnmodifiedMaxStamina;
		public float MaxStamina;
		public float CurrentStamina;
	}
	public struct CurrentActionTarget : IComponentData
	{
        public Entity Target;
	}

	/// <summary>
	/// The task entity the NPC is working on. SwitchTaskJob adds it, and FinishTaskJob removes it
	/// only while it still points at the finishing task.
	/// </summary>
	public struct CurrentTask : IComponentData
	{
		public Entity Task;
	}

	public struct Idle : IComponentData
	{
		/// <summary>
		/// GameTime.Time at the moment FinishTaskJob returned the NPC to idle.
		/// </summary>
		public float Timestamp;
	}

	/// <summary>
	/// Request on an NPC to make Task its current task. CreateTask adds it with State left at None.
	/// </summary>
	public struct SwitchTask : IComponentData
	{
		/// <summary>
		/// None means the old task has not been cancelled yet. Cleanup means it was cancelled but
		/// carries NeedsCleanup, so the switch waits. Ready means FinishTaskJob saw that task
		/// finish, and the next switch pass installs Task without cancelling anything.
		/// </summary>
		public enum SwitchState
		{
			None, Cleanup, Ready
		}
		public Entity Task;
		public SwitchState State;
	}

	public struct CheckAvailableForTasking : IComponentData
	{
		/// <summary>
		/// Compared with the NPC's CurrentTask.Task; a match, or no CurrentTask at all, makes the
		/// NPC available.
		/// </summary>
		public Entity FinishedTask;
	}

	public enum ActionType
	{
		None,

		Move,
		GetItem,
		PutItem,

		Operate,
		Rest,
		Construct,
        CheckCabinet,

        Purchase,
		ExitShop,
		PlayAnimation,
        VisitSalesBooth,
    }

	/// <summary>
	/// One queued step of a task. CreateTask gives every task entity an empty buffer of these.
	/// </summary>
	public struct Action : IBufferElementData
	{
		public ActionType Type;
		public float3 TargetPosition;
        public Entity Target1;
        public Entity Target2;
		public InventoryUnit Item;
		public int Flags;

		[DontCreateProperty]
		public FixedString64 Text;
		[DontCreateProperty]
		public FixedString64 Text2;
		[DontCreateProperty]
		public FixedString64 Text3;
	}

	public struct CancelActions : IComponentData
	{
		public bool ClearQueue;
	}

	[UpdateInGroup(typeof(NPCSystemGroup))]
	[UpdateBefore(typeof(NPCTaskNextAction))]
	public partial class SwitchTasks : SystemBase
	{
		/// <summary>
		/// Singleton queries. GetSingletonEntity and GetSingleton throw unless exactly one entity
		/// has WorkOrderList or GameTime.
		/// </summary>
		[ReadOnly]
		private EntityQuery _SingletonEntityQuery_WorkOrderList_97;
		[ReadOnly]
		private EntityQuery _SingletonEntityQuery_GameTime_98;
		/// <summary>
		/// Tasks that carry both NPCTask and NPCTask.Finished.
		/// </summary>
		private EntityQuery _finishedTaskQuery;
		private ProfilerMarker _finishTaskMarker;
		/// <summary>
		/// NPCs with State and a writable SwitchTask. The switch job changes SwitchTask.State in
		/// place.
		/// </summary>
		private EntityQuery _switchTaskQuery;
		private ProfilerMarker _switchTaskMarker;
		public SwitchTasks()
		{
		}

		/// <summary>
		/// Builds both queries, the plain and Burst-compiled run delegates for each job, and the
		/// profiler markers. OnUpdate uses all of them, so this must run first.
		/// </summary>
		protected override void OnCreateForCompiler()
		{
			base.OnCreateForCompiler();
			this._finishedTaskQuery = GetFinishedTaskQuery(this);
			FinishTaskJob.s_RunWithoutJobSystemDelegateFieldNoBurst = FinishTaskJob.RunWithoutJobSystem;
			FinishTaskJob.s_RunWithoutJobSystemDelegateFieldBurst = Unity.Entities.InternalCompilerInterface.BurstCompile(FinishTaskJob.s_RunWithoutJobSystemDelegateFieldNoBurst);
			this._finishTaskMarker = new ProfilerMarker("NPC_Finish_Task");
			this._switchTaskQuery = GetSwitchTaskQuery(this);
			SwitchTaskJob.s_RunWithoutJobSystemDelegateFieldNoBurst = SwitchTaskJob.RunWithoutJobSystem;
			SwitchTaskJob.s_RunWithoutJobSystemDelegateFieldBurst = Unity.Entities.InternalCompilerInterface.BurstCompile(SwitchTaskJob.s_RunWithoutJobSystemDelegateFieldNoBurst);
			this._switchTaskMarker = new ProfilerMarker("OnUpdate_LambdaJob1");
			this._SingletonEntityQuery_WorkOrderList_97 = this.GetEntityQuery(ComponentType.ReadOnly<WorkOrderList>());
			this._SingletonEntityQuery_GameTime_98 = this.GetEntityQuery(ComponentType.ReadOnly<GameTime>());
		}

		/// <summary>
		/// Two passes, each with its own command buffer. The finish pass is played back before the
		/// switch pass runs, so a switch left in Cleanup can be flipped to Ready and completed
		/// within the same update.
		/// </summary>
		protected override void OnUpdate()
		{
			// Shared state copied into each job. The command buffer is swapped between passes, and
			// gameTime is read once for every Idle stamp written this update.
			var displayClass = new SwitchTasksDisplayClass
			{
				orderBuffer = GetBuffer<WorkOrderEntry>(this._SingletonEntityQuery_WorkOrderList_97.GetSingletonEntity()),
				system = this,
				ecb = new EntityCommandBuffer(Allocator.TempJob),
				gameTime = this._SingletonEntityQuery_GameTime_98.GetSingleton<GameTime>().Time
			};

			using (this._finishTaskMarker.Auto())
			{
				var job = new FinishTaskJob();
				job.ScheduleTimeInitialize(this, ref displayClass);
				// Waits for outstanding jobs on these components, because the job below runs
				// immediately on this thread.
				CompleteDependency();
				// Runs FinishTaskJob synchronously over every finished task.
				FinishTaskJob.s_RunWithoutJobSystemDelegateFieldBurst(this._finishedTaskQuery, job);
			}

			// The finished tasks are gone before the switch step cancels a worker's current task.
			displayClass.ecb.Playback(EntityManager);
			// A disposed command buffer cannot record again, so the switch pass gets a fresh one
			// through the display class.
			displayClass.ecb.Dispose();
			displayClass.ecb = new EntityCommandBuffer(Allocator.TempJob);

			using (this._switchTaskMarker.Auto())
			{
				var job = new SwitchTaskJob();
				// ScheduleTimeInitialize copies the new command buffer from displayClass, so it
				// must come after the swap above.
				job.ScheduleTimeInitialize(this, ref displayClass);
				SwitchTaskJob.s_RunWithoutJobSystemDelegateFieldBurst(this._switchTaskQuery, job);
			}

			// Applies the new CurrentTask, Active and removed components recorded by the switch
			// pass.
			displayClass.ecb.Playback(EntityManager);
			displayClass.ecb.Dispose();
		}

		/// <summary>
		/// Both components are read-only; task entities are only changed through the command
		/// buffer.
		/// </summary>
		public static EntityQuery GetFinishedTaskQuery(ComponentSystemBase componentSystem)
		{
			var queryDesc = new EntityQueryDesc[1];
			var reference = new EntityQueryDesc();
			queryDesc[0] = reference;
			reference.All = new ComponentType[] { ComponentType.ReadOnly<NPCTask>(), ComponentType.ReadOnly<NPCTask.Finished>() };
			var query = componentSystem.GetEntityQuery(queryDesc);
			return query;
		}

		public static EntityQuery GetSwitchTaskQuery(ComponentSystemBase componentSystem)
		{
			var queryDesc = new EntityQueryDesc[1];
			var reference = new EntityQueryDesc();
			queryDesc[0] = reference;
			// SwitchTask is read-write because the job writes State back into the chunk.
			reference.All = new ComponentType[] { ComponentType.ReadOnly<NPC.State>(), ComponentType.ReadWrite<NPC.SwitchTask>() };
			var query = componentSystem.GetEntityQuery(queryDesc);
			return query;
		}

		/// <summary>
		/// Holds the values both jobs share. Each job copies them in ReadFromDisplayClass.
		/// FinishTask and ApplySwitchTask always throw if called; the per-entity work runs in each
		/// job's OriginalLambdaBody.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		internal struct SwitchTasksDisplayClass
		{
			public DynamicBuffer<WorkOrderEntry> orderBuffer;
			public SwitchTasks system;
			public EntityCommandBuffer ecb;
			public float gameTime;
			internal void FinishTask(
						Entity taskEntity,
						in NPCTask task,
						in NPCTask.Finished finished)
			{
				LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
			}

			internal void ApplySwitchTask(
						Entity npcEntity,
						ref NPC.SwitchTask switchTask)
			{
				LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
			}
		}

		[Unity.Burst.BurstCompileAttribute]
		[Unity.Burst.NoAliasAttribute]
		[Unity.Entities.DOTSCompilerGeneratedAttribute]
		internal partial struct FinishTaskJob : IJobChunk
		{
			/// <summary>
			/// The WorkOrderList singleton's buffer. It is edited directly rather than through ecb,
			/// so removals take effect while the job runs.
			/// </summary>
			public DynamicBuffer<WorkOrderEntry> orderBuffer;
			public EntityCommandBuffer ecb;
			public float gameTime;
			/// <summary>
			/// Read-only lookups. Every change the job makes to these components goes through ecb
			/// and lands at playback.
			/// </summary>
			[Unity.Burst.NoAliasAttribute]
			[ReadOnlyAttribute]
			private ComponentDataFromEntity<WorkOrder> _ComponentDataFromEntity_WorkOrder_0;
			[Unity.Burst.NoAliasAttribute]
			[ReadOnlyAttribute]
			private ComponentDataFromEntity<NPC.CurrentTask> _ComponentDataFromEntity_CurrentTask_1;
			[Unity.Burst.NoAliasAttribute]
			[ReadOnlyAttribute]
			private ComponentDataFromEntity<NPC.SwitchTask> _ComponentDataFromEntity_SwitchTask_2;
			LambdaParameterValueProviders _lambdaParameterValueProviders;

			/// <summary>
			/// One accessor per body parameter. It is set up once per run, then bound to each
			/// chunk.
			/// </summary>
			struct LambdaParameterValueProviders
			{
				[ReadOnlyAttribute]
				[Unity.Burst.NoAliasAttribute]
				Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity forParameter_taskEntity;
				[ReadOnlyAttribute]
				[Unity.Burst.NoAliasAttribute]
				Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCTask> forParameter_task;
				[ReadOnlyAttribute]
				[Unity.Burst.NoAliasAttribute]
				Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCTask.Finished> forParameter_finished;
				/// <summary>
				/// The true flag marks each parameter read-only, matching the in parameters of the
				/// body.
				/// </summary>
				public void ScheduleTimeInitialize(
						NPC.SwitchTasks componentSystem)
				{
					forParameter_taskEntity.ScheduleTimeInitialize(componentSystem, true);
					forParameter_task.ScheduleTimeInitialize(componentSystem, true);
					forParameter_finished.ScheduleTimeInitialize(componentSystem, true);
				}

				/// <summary>
				/// Binds each accessor to this chunk's arrays so that For(i) returns entity i's
				/// value.
				/// </summary>
				public Runtimes PrepareToExecuteOnEntitiesInMethod(
						ref ArchetypeChunk chunk,
						int indexOfFirstEntityInQuery,
						int queryLength)
				{
					var runtime = default(Runtimes);
					runtime.runtime_taskEntity = forParameter_taskEntity.PrepareToExecuteOnEntitiesIn(ref chunk);
					runtime.runtime_task = forParameter_task.PrepareToExecuteOnEntitiesIn(ref chunk);
					runtime.runtime_finished = forParameter_finished.PrepareToExecuteOnEntitiesIn(ref chunk);
					return runtime;
				}

				[Unity.Burst.NoAliasAttribute]
				public struct Runtimes
				{
					[Unity.Burst.NoAliasAttribute]
					public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime runtime_taskEntity;
					[Unity.Burst.NoAliasAttribute]
					public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCTask>.Runtime runtime_task;
					[Unity.Burst.NoAliasAttribute]
					public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPCTask.Finished>.Runtime runtime_finished;
				}
			}

			[NativeDisableUnsafePtrRestrictionAttribute]
			private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

			/// <summary>
			/// Handles one finished task. It clears its work order if the task completed, puts the
			/// owner back to Idle, releases a pending switch and destroys the task.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal void OriginalLambdaBody(
						Entity taskEntity,
						in NPCTask task,
						in NPCTask.Finished finished)
			{
				Debug.Log($"*** FINISH TASK {taskEntity} {task.Owner} {task.WorkOrder}");
				// Only a task that was not cancelled and has a work order consumes that order; a
				// cancelled task leaves its order queued.
				if(!finished.WasCanceled && task.WorkOrder != Entity.Null)
				{
					Debug.Log($" -> remove work order {task.WorkOrder}");
					// Swap-remove: with entries [A, B, C] and A matching, A is overwritten by C
					// and the last slot dropped, giving [C, B]. Order is not kept, and only the
					// first match is removed.
					for(int i = 0; i < this.orderBuffer.Length; ++i)
					{
						if(this.orderBuffer[i].Entity == task.WorkOrder)
						{
							this.orderBuffer[i] = this.orderBuffer[this.orderBuffer.Length-1];
							this.orderBuffer.RemoveAt(this.orderBuffer.Length-1);
							break;
						}
					}

					// The order entity may lack WorkOrder; then nothing is notified or destroyed.
					if (this._ComponentDataFromEntity_WorkOrder_0.HasComponent(task.WorkOrder))
					{
						var workOrder = this._ComponentDataFromEntity_WorkOrder_0[task.WorkOrder];
						if(workOrder.IsNotified)
						{
							// Asks for the order's notification, identified by NotificationUserId,
							// to be removed.
							GameEvent.Create<NotificationEvent>(this.ecb, new NotificationEvent
                            {
								RemoveNotification = true,
								UserId = workOrder.NotificationUserId
							}, true);
						}

						this.ecb.DestroyEntity(task.WorkOrder);
					}
				}

				// Every finished task, cancelled or not, sends the owner back to the Idle
				// animation.
				GameEvent.Create<AnimationChange>(this.ecb, new AnimationChange
				{
					Entity = task.Owner,
					Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.EnableSortingGroup,
					Animation = "Idle"
				}, true);

				// If the owner has already switched to another task, its CurrentTask differs and
				// is left untouched, and no Idle is added.
				if (_ComponentDataFromEntity_CurrentTask_1.HasComponent(task.Owner))
				{
					var currentTask = _ComponentDataFromEntity_CurrentTask_1[task.Owner].Task;
					if (currentTask == taskEntity)
					{
						Debug.Log($"REMOVE CURRENT {task.Owner} {currentTask} {task.WorkOrder}");
						this.ecb.RemoveComponent<NPC.CurrentTask>(task.Owner);
						this.ecb.AddComponent<NPC.Idle>(task.Owner, new NPC.Idle
						{
							Timestamp = this.gameTime
						});
					}
				}
				else
				{
					// An owner with no CurrentTask is marked Idle, stamped with this update's game
					// time.
					this.ecb.AddComponent<NPC.Idle>(task.Owner, new NPC.Idle
					{
						Timestamp = this.gameTime
					});
				}

				// The lookup holds the value from before this pass's playback. A switch waiting in
				// Cleanup becomes Ready, so SwitchTaskJob completes it once this buffer has been
				// played back.
				if (_ComponentDataFromEntity_SwitchTask_2.HasComponent(task.Owner))
				{
					var switchTask = _ComponentDataFromEntity_SwitchTask_2[task.Owner];
					if(switchTask.State == NPC.SwitchTask.SwitchState.Cleanup)
					{
						switchTask.State = NPC.SwitchTask.SwitchState.Ready;
						this.ecb.SetComponent<NPC.SwitchTask>(task.Owner, switchTask);
					}
				}

				// Destroyed at playback, after the commands above that refer to it have been
				// recorded.
				this.ecb.DestroyEntity(taskEntity);
			}

			/// <summary>
			/// Copies the struct handles. The buffer and command buffer copies still refer to the
			/// same underlying data as displayClass.
			/// </summary>
			public void ReadFromDisplayClass(ref SwitchTasksDisplayClass displayClass)
			{
				orderBuffer = displayClass.orderBuffer;
				ecb = displayClass.ecb;
				gameTime = displayClass.gameTime;
			}

			public void WriteToDisplayClass(ref SwitchTasksDisplayClass displayClass)
			{
				displayClass.orderBuffer = orderBuffer;
				displayClass.ecb = ecb;
				displayClass.gameTime = gameTime;
			}

			/// <summary>
			/// Calls the body for each entity in the chunk, in index order.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void IterateEntities(
						ref ArchetypeChunk chunk,
						[Unity.Burst.NoAliasAttribute]
						ref LambdaParameterValueProviders.Runtimes runtimes)
			{
				var entityCount = chunk.Count;
				for (int i = 0; i < entityCount; i++)
				{
					this.OriginalLambdaBody(
						runtimes.runtime_taskEntity.For(i),
						in runtimes.runtime_task.For(i),
						in runtimes.runtime_finished.For(i));
				}
			}

			/// <summary>
			/// Must run before the job does: it prepares the accessors, copies the shared state and
			/// fetches the lookups read-only.
			/// </summary>
			public void ScheduleTimeInitialize(
						NPC.SwitchTasks componentSystem,
						ref SwitchTasksDisplayClass displayClass)
			{
				_lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
				ReadFromDisplayClass(ref displayClass);
				this._ComponentDataFromEntity_WorkOrder_0 = componentSystem.GetComponentDataFromEntity<WorkOrder>(true);
				this._ComponentDataFromEntity_CurrentTask_1 = componentSystem.GetComponentDataFromEntity<NPC.CurrentTask>(true);
				this._ComponentDataFromEntity_SwitchTask_2 = componentSystem.GetComponentDataFromEntity<NPC.SwitchTask>(true);
			}

			internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;
			internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldBurst;

			public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
			{
				var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, firstEntityIndex, chunk.Count);
				IterateEntities(ref chunk, ref runtimes);
			}

			/// <summary>
			/// Unboxes the job data and runs it over the query on the calling thread.
			/// </summary>
			public static void RunWithoutJobSystem(EntityQuery query, object jobData)
			{
				((FinishTaskJob)jobData).Run(query);
			}
		}

		[Unity.Burst.NoAliasAttribute]
		[Unity.Burst.BurstCompileAttribute]
		[Unity.Entities.DOTSCompilerGeneratedAttribute]
		internal partial struct SwitchTaskJob : IJobChunk
		{
			/// <summary>
			/// Records the switch changes; SwitchTasks plays them back after this pass.
			/// </summary>
			public EntityCommandBuffer ecb;
			[Unity.Burst.NoAliasAttribute]
			[ReadOnlyAttribute]
			private ComponentDataFromEntity<NPC.CurrentTask> _ComponentDataFromEntity_CurrentTask_0;
			[Unity.Burst.NoAliasAttribute]
			[ReadOnlyAttribute]
			private ComponentDataFromEntity<NPCTask> _ComponentDataFromEntity_NPCTask_1;
			[Unity.Burst.NoAliasAttribute]
			[ReadOnlyAttribute]
			private ComponentDataFromEntity<NPCTask.NeedsCleanup> _ComponentDataFromEntity_NeedsCleanup_2;
			LambdaParameterValueProviders _lambdaParameterValueProviders;

			struct LambdaParameterValueProviders
			{
				[Unity.Burst.NoAliasAttribute]
				[ReadOnlyAttribute]
				Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity forParameter_npcEntity;
				/// <summary>
				/// Created with false, read-write, so the body's ref writes to SwitchTask.State are
				/// stored in the chunk.
				/// </summary>
				[Unity.Burst.NoAliasAttribute]
				Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPC.SwitchTask> forParameter_switchTask;
				public void ScheduleTimeInitialize(
						NPC.SwitchTasks componentSystem)
				{
					forParameter_npcEntity.ScheduleTimeInitialize(componentSystem, true);
					forParameter_switchTask.ScheduleTimeInitialize(componentSystem, false);
				}

				public Runtimes PrepareToExecuteOnEntitiesInMethod(
						ref ArchetypeChunk chunk,
						int indexOfFirstEntityInQuery,
						int queryLength)
				{
					var runtime = default(Runtimes);
					runtime.runtime_npcEntity = forParameter_npcEntity.PrepareToExecuteOnEntitiesIn(ref chunk);
					runtime.runtime_switchTask = forParameter_switchTask.PrepareToExecuteOnEntitiesIn(ref chunk);
					return runtime;
				}

				[Unity.Burst.NoAliasAttribute]
				public struct Runtimes
				{
					[Unity.Burst.NoAliasAttribute]
					public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime runtime_npcEntity;
					[Unity.Burst.NoAliasAttribute]
					public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPC.SwitchTask>.Runtime runtime_switchTask;
				}
			}

			[NativeDisableUnsafePtrRestrictionAttribute]
			private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

			/// <summary>
			/// Installs SwitchTask.Task as the NPC's current task, first cancelling the old one
			/// when the state is None. For example, an NPC on T1 with a request for T2 cancels T1.
			/// If T1 has NeedsCleanup, State becomes Cleanup and nothing else happens until T1
			/// finishes and FinishTaskJob sets Ready. Then this body installs T2.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal void OriginalLambdaBody(
						Entity npcEntity,
						ref NPC.SwitchTask switchTask)
			{
				// Waiting for the old task to finish its cleanup; FinishTaskJob moves the state
				// on.
				if(switchTask.State == NPC.SwitchTask.SwitchState.Cleanup)
				{
					return;
				}

				bool ready = true;
				// Only None cancels. Ready means the old task was cancelled on an earlier pass,
				// and an NPC without CurrentTask has nothing to cancel.
				if (switchTask.State == NPC.SwitchTask.SwitchState.None && _ComponentDataFromEntity_CurrentTask_0.HasComponent(npcEntity))
				{
					var currentTask = _ComponentDataFromEntity_CurrentTask_0[npcEntity];
					Debug.Log($"OLD CURRENT {npcEntity} {currentTask.Task}");
					var task = _ComponentDataFromEntity_NPCTask_1[currentTask.Task];
					// The cancel is recorded into this pass's buffer and takes effect at its
					// playback.
					NPCTask.CancelTask(this.ecb, currentTask.Task, task, npcEntity, true, false);

					// A task with NeedsCleanup must finish before the switch; the Cleanup state is
					// kept on the NPC through the ref parameter.
					if (_ComponentDataFromEntity_NeedsCleanup_2.HasComponent(currentTask.Task))
					{
						ready = false;
						switchTask.State = NPC.SwitchTask.SwitchState.Cleanup;
					}
				}

				if(ready)
				{
					Debug.Log($"NEW CURRENT {npcEntity} {switchTask.Task}");
					// The new task becomes current and Active. The request, Idle and
					// AvailableForTasking are removed so the NPC is no longer treated as free.
					this.ecb.AddComponent<NPC.CurrentTask>(npcEntity, new NPC.CurrentTask
					{
						Task = switchTask.Task
					});
					this.ecb.AddComponent<NPCTask.Active>(switchTask.Task);
					this.ecb.RemoveComponent<NPC.SwitchTask>(npcEntity);
					this.ecb.RemoveComponent<NPC.Idle>(npcEntity);
					this.ecb.RemoveComponent<NPC.AvailableForTasking>(npcEntity);
				}
			}
			/// <summary>
			/// Only the command buffer is shared with this job.
			/// </summary>
			public void ReadFromDisplayClass(ref SwitchTasksDisplayClass displayClass)
			{
				ecb = displayClass.ecb;
			}

			public void WriteToDisplayClass(ref SwitchTasksDisplayClass displayClass)
			{
				displayClass.ecb = ecb;
			}

			/// <summary>
			/// Calls the body for each entity in the chunk, passing SwitchTask by ref so the
			/// chunk's value is edited.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void IterateEntities(
						ref ArchetypeChunk chunk,
						[Unity.Burst.NoAliasAttribute]
						ref LambdaParameterValueProviders.Runtimes runtimes)
			{
				var entityCount = chunk.Count;
				for (int i = 0; i < entityCount; i++)
				{
					this.OriginalLambdaBody(
						runtimes.runtime_npcEntity.For(i),
						ref runtimes.runtime_switchTask.For(i));
				}
			}

			/// <summary>
			/// Must run before the job: accessors first, then the command buffer, then read-only
			/// lookups.
			/// </summary>
			public void ScheduleTimeInitialize(
						NPC.SwitchTasks componentSystem,
						ref SwitchTasksDisplayClass displayClass)
			{
				_lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
				ReadFromDisplayClass(ref displayClass);
				this._ComponentDataFromEntity_CurrentTask_0 = componentSystem.GetComponentDataFromEntity<NPC.CurrentTask>(true);
				this._ComponentDataFromEntity_NPCTask_1 = componentSystem.GetComponentDataFromEntity<NPCTask>(true);
				this._ComponentDataFromEntity_NeedsCleanup_2 = componentSystem.GetComponentDataFromEntity<NPCTask.NeedsCleanup>(true);
			}

			internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;
			internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldBurst;

			public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
			{
				var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, firstEntityIndex, chunk.Count);
				IterateEntities(ref chunk, ref runtimes);
			}

			/// <summary>
			/// Unboxes the job data and runs it over the query on the calling thread.
			/// </summary>
			public static void RunWithoutJobSystem(EntityQuery query, object jobData)
			{
				((SwitchTaskJob)jobData).Run(query);
			}
		}
	}

	[UpdateInGroup(typeof(PlanningSystemGroup), OrderFirst = true)]
	public partial class VerifyAvailableForTasking : SystemBase
	{
		/// <summary>
		/// The same query as _checkAvailableQuery, assigned in OnCreateForCompiler.
		/// </summary>
		private EntityQuery _query;

		/// <summary>
		/// The system skips updates while no NPC has both State and CheckAvailableForTasking. This
		/// relies on _query being set in OnCreateForCompiler, which runs before this method.
		/// </summary>
		protected override void OnCreate()
		{
			RequireForUpdate(_query);
		}

		private EntityQuery _checkAvailableQuery;
		private ProfilerMarker _verifyMarker;

		/// <summary>
		/// Builds the query, the plain and Burst-compiled run delegates and the marker that
		/// OnUpdate uses.
		/// </summary>
		protected override void OnCreateForCompiler()
		{
			base.OnCreateForCompiler();
			this._checkAvailableQuery = GetCheckAvailableQuery(this);
			this._query = this._checkAvailableQuery;
			VerifyAvailableJob.s_RunWithoutJobSystemDelegateFieldNoBurst = VerifyAvailableJob.RunWithoutJobSystem;
			VerifyAvailableJob.s_RunWithoutJobSystemDelegateFieldBurst = Unity.Entities.InternalCompilerInterface.BurstCompile(VerifyAvailableJob.s_RunWithoutJobSystemDelegateFieldNoBurst);
			this._verifyMarker = new ProfilerMarker("Verify_AvailableForTasking");
		}

		/// <summary>
		/// Runs the check synchronously on this thread, then plays back and disposes its command
		/// buffer within the same update.
		/// </summary>
		protected override void OnUpdate()
		{
			var displayClass = new VerifyDisplayClass
			{
				system = this,
				ecb = new EntityCommandBuffer(Allocator.TempJob)
			};

			using (this._verifyMarker.Auto())
			{
				var job = new VerifyAvailableJob();
				job.ScheduleTimeInitialize(this, ref displayClass);
				// Waits for outstanding jobs on these components before the synchronous run below.
				CompleteDependency();
				VerifyAvailableJob.s_RunWithoutJobSystemDelegateFieldBurst(this._checkAvailableQuery, job);
			}

			displayClass.ecb.Playback(EntityManager);
			displayClass.ecb.Dispose();
		}

		/// <summary>
		/// Selects NPCs with State and CheckAvailableForTasking, both read-only.
		/// </summary>
		public static EntityQuery GetCheckAvailableQuery(ComponentSystemBase componentSystem)
		{
			var queryDesc = new EntityQueryDesc[1];
			var reference = new EntityQueryDesc();
			queryDesc[0] = reference;
			reference.All = new ComponentType[] { ComponentType.ReadOnly<NPC.State>(), ComponentType.ReadOnly<NPC.CheckAvailableForTasking>() };
			var query = componentSystem.GetEntityQuery(queryDesc);
			return query;
		}

		/// <summary>
		/// Holds the command buffer copied into VerifyAvailableJob. VerifyAvailable always throws
		/// if called; the work runs in the job's OriginalLambdaBody.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		internal struct VerifyDisplayClass
		{
			public NPC.VerifyAvailableForTasking system;
			public EntityCommandBuffer ecb;
			internal void VerifyAvailable(
						Entity npcEntity,
						in NPC.CheckAvailableForTasking check)
			{
				LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
			}
		}

		[Unity.Entities.DOTSCompilerGeneratedAttribute]
		[Unity.Burst.BurstCompileAttribute]
		[Unity.Burst.NoAliasAttribute]
		internal partial struct VerifyAvailableJob : IJobChunk
		{
			public EntityCommandBuffer ecb;
			[Unity.Burst.NoAliasAttribute]
			[ReadOnlyAttribute]
			private ComponentDataFromEntity<NPC.CurrentTask> _ComponentDataFromEntity_CurrentTask_0;
			LambdaParameterValueProviders _lambdaParameterValueProviders;

			struct LambdaParameterValueProviders
			{
				[ReadOnlyAttribute]
				[Unity.Burst.NoAliasAttribute]
				Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity forParameter_npcEntity;
				[ReadOnlyAttribute]
				[Unity.Burst.NoAliasAttribute]
				Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPC.CheckAvailableForTasking> forParameter_check;
				public void ScheduleTimeInitialize(
						NPC.VerifyAvailableForTasking componentSystem)
				{
					forParameter_npcEntity.ScheduleTimeInitialize(componentSystem, true);
					forParameter_check.ScheduleTimeInitialize(componentSystem, true);
				}

				public Runtimes PrepareToExecuteOnEntitiesInMethod(
						ref ArchetypeChunk chunk,
						int indexOfFirstEntityInQuery,
						int queryLength)
				{
					var runtime = default(Runtimes);
					runtime.runtime_npcEntity = forParameter_npcEntity.PrepareToExecuteOnEntitiesIn(ref chunk);
					runtime.runtime_check = forParameter_check.PrepareToExecuteOnEntitiesIn(ref chunk);
					return runtime;
				}

				[Unity.Burst.NoAliasAttribute]
				public struct Runtimes
				{
					[Unity.Burst.NoAliasAttribute]
					public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime runtime_npcEntity;
					[Unity.Burst.NoAliasAttribute]
					public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<NPC.CheckAvailableForTasking>.Runtime runtime_check;
				}
			}

			[NativeDisableUnsafePtrRestrictionAttribute]
			private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

			/// <summary>
			/// Tags the NPC AvailableForTasking unless it has a CurrentTask other than
			/// check.FinishedTask. With CurrentTask T1 and FinishedTask T1 it is tagged; with
			/// CurrentTask T2 it is not; with no CurrentTask it is tagged.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal void OriginalLambdaBody(
						Entity npcEntity,
						in NPC.CheckAvailableForTasking check)
			{
				bool available = true;
				if(_ComponentDataFromEntity_CurrentTask_0.HasComponent(npcEntity))
				{
					var currentTask = _ComponentDataFromEntity_CurrentTask_0[npcEntity];
					if(currentTask.Task != check.FinishedTask)
						available = false;
				}

				if(available)
				{
					this.ecb.AddComponent<NPC.AvailableForTasking>(npcEntity);
				}
			}

			public void ReadFromDisplayClass(ref VerifyDisplayClass displayClass)
			{
				ecb = displayClass.ecb;
			}

			public void WriteToDisplayClass(ref VerifyDisplayClass displayClass)
			{
				displayClass.ecb = ecb;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void IterateEntities(
						ref ArchetypeChunk chunk,
						[Unity.Burst.NoAliasAttribute]
						ref LambdaParameterValueProviders.Runtimes runtimes)
			{
				var entityCount = chunk.Count;
				for (int i = 0; i < entityCount; i++)
				{
					this.OriginalLambdaBody(
						runtimes.runtime_npcEntity.For(i),
						in runtimes.runtime_check.For(i));
				}
			}

			/// <summary>
			/// Must run before the job: it prepares the accessors, copies the command buffer and
			/// fetches CurrentTask read-only.
			/// </summary>
			public void ScheduleTimeInitialize(
						NPC.VerifyAvailableForTasking componentSystem,
						ref VerifyDisplayClass displayClass)
			{
				_lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
				ReadFromDisplayClass(ref displayClass);
				this._ComponentDataFromEntity_CurrentTask_0 = componentSystem.GetComponentDataFromEntity<NPC.CurrentTask>(true);
			}

			internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;
			internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldBurst;

			public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
			{
				var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, firstEntityIndex, chunk.Count);
				IterateEntities(ref chunk, ref runtimes);
			}

			/// <summary>
			/// Unboxes the job data and runs it over the query on the calling thread.
			/// </summary>
			public static void RunWithoutJobSystem(EntityQuery query, object jobData)
			{
				((VerifyAvailableJob)jobData).Run(query);
			}
		}
	}

	/// <summary>
	/// Records a new task entity with an empty Action buffer, NPCTask, the task-specific state T,
	/// DebugName and NPCTask.Idle. It then asks the owner to switch to it. The returned entity only
	/// has meaning to commands in this same buffer until playback.
	/// </summary>
	public static Entity CreateTask<T>(EntityCommandBuffer ecb, Entity owner, Entity workOrder, T taskState) where T : struct, IComponentData
	{
		var entity = ecb.CreateEntity();
		ecb.AddBuffer<NPC.Action>(entity);
		ecb.AddComponent<NPCTask>(entity, new NPCTask
		{
			Owner = owner,
			WorkOrder = workOrder
		});
		ecb.AddComponent<T>(entity, taskState);
		ecb.AddComponent<DebugName>(entity, new DebugName
		{
			Value = "Task"
		});
		ecb.AddComponent<NPCTask.Idle>(entity);

		// State defaults to None, so SwitchTaskJob will cancel any current task before installing
		// this one.
		ecb.AddComponent<NPC.SwitchTask>(owner, new NPC.SwitchTask
		{
			Task = entity
		});
		// Stops the owner being picked for other work while the switch is pending.
		ecb.RemoveComponent<NPC.AvailableForTasking>(owner);

		Debug.Log($"CreateTask {owner} {workOrder} {entity}");

		return entity;
	}

	/// <summary>
	/// Same as the command-buffer overload, but every change is applied at once through the
	/// EntityManager. It must not be called while jobs use these components.
	/// </summary>
	public static Entity CreateTask<T>(EntityManager manager, Entity owner, Entity workOrder, T taskState) where T : struct, IComponentData
	{
		var entity = manager.CreateEntity();
		manager.AddBuffer<NPC.Action>(entity);
		manager.AddComponentData<NPCTask>(entity, new NPCTask
		{
			Owner = owner,
			WorkOrder = workOrder
		});
		manager.AddComponentData<T>(entity, taskState);
		manager.AddComponentData<DebugName>(entity, new DebugName
		{
			Value = "Task"
		});
		manager.AddComponent<NPCTask.Idle>(entity);

		manager.AddComponentData<NPC.SwitchTask>(owner, new NPC.SwitchTask
		{
			Task = entity
		});
		manager.RemoveComponent<NPC.AvailableForTasking>(owner);

		Debug.Log($"CreateTask {owner} {workOrder} {entity}");

		return entity;
	}

	/// <summary>
	/// Renames an NPC in the default world. Entities without State are ignored.
	/// </summary>
	public static void SetName(Entity entity, string name)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		if(!manager.HasComponent<NPC.State>(entity))
		{
			return;
		}

		var state = manager.GetComponentData<NPC.State>(entity);
		state.Name = name;
		manager.SetComponentData(entity, state);

		// SetComponentData does not add DebugName, so the entity must already have one.
		manager.SetComponentData(entity, new DebugName()
		{
			Value = name
		});
	}
}
