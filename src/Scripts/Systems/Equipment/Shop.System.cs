/*
 * Places cash register entities and drives, every frame, a state machine that turns queued
 * customers into sales. InstantiateCashRegister spawns a register from a prefab, centres it on its
 * tile, gives it an empty customer queue and records it in its room. Each update of
 * ProcessCashRegisterQueue first schedules an idle job that flags registers with a non-empty,
 * changed queue with NeedsOperator. It then completes all dependencies and runs an active job on
 * the main thread over registers that have both NeedsOperator and HasOperator, stepping each
 * through None, ServingCustomer and EndingTransaction. That job defers entity changes to the
 * equipment command buffer and sums goal counts that OnUpdate reports afterwards.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Entities;
using Unity.Entities.CodeGeneratedJobForEach;
using UnityEngine;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;
using Debug = UnityEngine.Debug;
using DataBase = Database;
using PixelCrushers.DialogueSystem;

using Math = Unity.Mathematics.math;
using Profiler = Unity.Profiling.ProfilerMarker;
using ProfilerScope = Unity.Profiling.ProfilerMarker.AutoScope;
using Random = Unity.Mathematics.Random;
using static Unity.Mathematics.math;


public partial class Shop
{
	/// <summary>
	/// Instantiates a cash register with a provided prefab for an entity at the tile position in the
	/// default game object injection world.
	/// </summary>
	/// <param name="prefab"> The entity prefab used for instantiation </param>
	/// <param name="tilePosition"> The XYZ tile dimension in LOCAL space (not world space) </param>
	/// <param name="room"> The room for bookkeeping </param>
	/// <returns> The entity that is the CashRegister </returns>
	public static Entity InstantiateCashRegister(Entity prefab, Vector3 tilePosition, Entity room)
	{
		// Structural changes (Instantiate, AddBuffer) go straight through the default world's
		// EntityManager, so this must run on the main thread and not inside a job.
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var entity = entityManager.Instantiate(prefab);

		// The prefab must carry EntityPrefab, DebugName, ConstructionData and Translation, because
		// GetComponentData and SetComponentData throw for a missing component.
		var prefabTag = entityManager.GetComponentData<EntityPrefab>(entity);
		entityManager.SetComponentData(entity, new DebugName() { Value = prefabTag.PrefabName});

		var construction = entityManager.GetComponentData<ConstructionData>(entity);

		// The register is offset from the tile base by half its footprint width in x and by 0.5 in
		// z. For example, Size.x = 3 gives an offset of (1.5, 0, 0.5), since the float division
		// keeps the half.
		entityManager.SetComponentData(entity, new Translation { 
			Value = House.TileBaseToWorld(tilePosition) + new Vector3(construction.Size.x/2f, 0, 0.5f)});

		// Both register queries require this buffer, so a register created without it would never
		// be processed.
		entityManager.AddBuffer<CustomerQueueEntry>(entity);

		Room.AddContent(entityManager, room, entity, tilePosition, RoomContentType.Shop);
		return entity;
	}


	/// <summary>
	/// Handles the NPC buying potions at the CashRegister. Runs in the EquipmentSystemGroup.
	/// </summary>
	[UpdateInGroup(typeof(EquipmentSystemGroup))]
	public partial class ProcessCashRegisterQueue : SystemBase
	{
		/// <summary>
		/// Changes recorded by both jobs are played back only when this command buffer system runs,
		/// so they are not visible to the active job in the same update.
		/// </summary>
		private EquipmentCommandBufferSystem _ecbSystem;

		protected override void OnCreate()
		{
			_ecbSystem = World.GetExistingSystem<EquipmentCommandBufferSystem>();

			// OnUpdate is skipped until an entity with GameInitialized exists.
			RequireSingletonForUpdate<GameInitialized>();
		}

		/// <summary>
		/// _Register_Idle selects registers that are not yet flagged and whose queue buffer
		/// changed. _Register_Active selects flagged registers that have an operator.
		/// </summary>
		EntityQuery _Register_Idle, _Register_Active;
		Profiler _Process_CashRegister;


		protected override void OnCreateForCompiler()
		{
			base.OnCreateForCompiler();

			_Register_Idle = CreateIdleRegisterQuery(this);
			_Register_Active = CreateActiveRegisterQuery(this);

			// OnUpdate invokes this static delegate directly rather than scheduling the active
			// job, so it must be assigned before the first update.
			LambdaJobChunk_ActiveOp.s_RunWithoutJobSystemDelegateFieldNoBurst = new InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(LambdaJobChunk_ActiveOp.RunWithoutJobSystem);

_Process_CashRegister = new Profiler($"Process_CashRegister");

// GetSingleton and GetSingletonEntity on these queries throw unless exactly one GameTime and one
// Ledger entity exist.
_SingletonEntityQuery_GameTime_143 = GetEntityQuery(ComponentType.ReadOnly<GameTime>());
_SingletonEntityQuery_Ledger_144 = GetEntityQuery(ComponentType.ReadOnly<Ledger>());
		}

		protected override void OnUpdate()
		{
			// GameTime is read once per update, so both jobs see the same Time and DeltaTime.
			var gameTime = _SingletonEntityQuery_GameTime_143.GetSingleton<GameTime>();
			// A fresh struct is built each update, so the three progress counters start at zero
			// every frame and only count sales finished in this update.
			var captures = new LambdaCaptures
			{
				ecb = _ecbSystem.CreateCommandBuffer(),
				gameTime = gameTime,
				system = this,
				purchaseDuration = GameManager.Config.customers.purchaseAnimationDuration,
				deltaTime = gameTime.DeltaTime,
				recordBuf = GetBuffer<CustomerRecord>(_SingletonEntityQuery_Ledger_144.GetSingletonEntity()),
				bargainGoal = DataBase.GetItem<DataBase.Goal>("Bargain"),
				culturalIconGoal = DataBase.GetItem<DataBase.Goal>("CulturalIcon"),
				highSocietyGoal = DataBase.GetItem<DataBase.Goal>("HighSociety"),
				xpGain = GameManager.Config.workers.xpGainPerStaminaUsed
			};

			var idleJob = new LambdaJobChunk_IdleOp();
			idleJob.ScheduleTimeInitialize(this, ref captures);
			// The idle job runs through the job system and is chained onto Dependency, so the
			// CompleteDependency call below also waits for it.
			Dependency = idleJob.Schedule(_Register_Idle, Dependency);

			using (_Process_CashRegister.Auto())
			{
				var activeJob = new LambdaJobChunk_ActiveOp();
				activeJob.ScheduleTimeInitialize(this, ref captures);
				// The active job reads and writes component data directly on the main thread and
				// calls managed game objects, so every job still touching these components has to
				// finish first.
				CompleteDependency();
				// Boxing once means every chunk's Execute mutates the same instance, and the cast
				// back copies that instance's final counters into captures.
				object jobData = activeJob;
				LambdaJobChunk_ActiveOp.s_RunWithoutJobSystemDelegateFieldNoBurst(_Register_Active, jobData);
				((LambdaJobChunk_ActiveOp)jobData).WriteToDisplayClass(ref captures);
			}

			// This registers the dependency with the command buffer system, so playback waits for
			// the idle job's recorded commands.
			_ecbSystem.AddJobHandleForProducer(Dependency);

			// Counters are sent once per goal per update and only when positive, always to subgoal
			// 0. For example, three qualifying sales in one frame produce a single call with 3.
			if (captures.bargainGoalProgress > 0)
				GameManager.Goals.IncrementSubgoalProgress(captures.bargainGoal.Id, 0, captures.bargainGoalProgress);
			if (captures.culturalIconProgress > 0)
				GameManager.Goals.IncrementSubgoalProgress(captures.culturalIconGoal.Id, 0, captures.culturalIconProgress);
			if (captures.highSocietyProgress > 0)
				GameManager.Goals.IncrementSubgoalProgress(captures.highSocietyGoal.Id, 0, captures.highSocietyProgress);
		}

		public static EntityQuery CreateIdleRegisterQuery(ComponentSystemBase componentSystem)
		{
			// The None clause keeps already-flagged registers out, so each register gets
			// NeedsOperator at most once until the active job removes it.
			var query = componentSystem.GetEntityQuery(new EntityQueryDesc
			{
				All = new[]{
					ComponentType.ReadOnly<CustomerQueueEntry>(),
					ComponentType.ReadOnly<CashRegister>()
				},
				None = new[]{
					ComponentType.ReadWrite<Equipment.NeedsOperator>()
				}
			});
			// The change filter works per chunk: a chunk is visited only if some queue buffer in
			// it was opened for writing since this system last ran, so the lambda still checks the
			// length itself.
			query.SetChangedVersionFilter(ComponentType.ReadWrite<CustomerQueueEntry>());
			return query;
		}

		public static EntityQuery CreateActiveRegisterQuery(ComponentSystemBase componentSystem)
		{
			// A register is processed here only once it has both the NeedsOperator flag from the
			// idle job and a HasOperator naming its worker.
			var query = componentSystem.GetEntityQuery(new EntityQueryDesc
			{
				All = new[]{
					ComponentType.ReadWrite<CashRegister>(),
					ComponentType.ReadOnly<Equipment.NeedsOperator>(),
					ComponentType.ReadWrite<CustomerQueueEntry>(),
					ComponentType.ReadOnly<Equipment.HasOperator>()
				}
			});
			return query;
		}

		[ReadOnly] EntityQuery _SingletonEntityQuery_GameTime_143;
		[ReadOnly] EntityQuery _SingletonEntityQuery_Ledger_144;

/// <summary>
/// These are the values handed to both jobs at schedule time. The three progress ints are outputs,
/// filled by the active job and read back after it runs.
/// </summary>
internal struct LambdaCaptures
{
	public EntityCommandBuffer ecb;
	public GameTime gameTime;
	public ProcessCashRegisterQueue system;
	public float purchaseDuration;
	public float deltaTime;
	public DynamicBuffer<CustomerRecord> recordBuf;
	public Database.Goal bargainGoal;
	public int bargainGoalProgress;
	public Database.Goal culturalIconGoal;
	public int culturalIconProgress;
	public Database.Goal highSocietyGoal;
	public int highSocietyProgress;
	/// <summary>
	/// xpGain is the experience granted to the worker per completed customer, not per item.
	/// </summary>
	public int xpGain;
}


[global::System.Runtime.CompilerServices.CompilerGenerated]
[DOTSCompilerGenerated]
[BurstCompile]
[NoAlias]
internal partial struct LambdaJobChunk_IdleOp : IJobChunk
{
	/// <summary>
	/// Both fields are copied from the captures at schedule time and only read inside the job.
	/// </summary>
	public EntityCommandBuffer ecb;
	public GameTime gameTime;
	LambdaParameterValueProviders _lambdaParameterValueProviders;
	[NativeDisableUnsafePtrRestriction]
	unsafe LambdaParameterValueProviders.Runtimes* _runtimes;

	[global::System.Runtime.CompilerServices.MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
	internal void OriginalLambdaBody(Entity registerEntity, in DynamicBuffer<CustomerQueueEntry> queue, in CashRegister register)
	{
		var queueBuf = queue;
		if (queueBuf.Length > 0)
		{
			ecb.AddComponent(registerEntity, new Equipment.NeedsOperator
			{
				Timestamp = gameTime.Time,
				Priority = register.TaskPriority
			});
		}
	}

	public void ReadFromDisplayClass(ref LambdaCaptures displayClass)
	{
		ecb = displayClass.ecb;
		gameTime = displayClass.gameTime;
	}

	/// <summary>
	/// Visits every entity in the chunk and fetches its entity id, queue buffer and register value
	/// by index before calling the body.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	void IterateEntities(ref ArchetypeChunk chunk, [NoAlias] ref LambdaParameterValueProviders.Runtimes runtimes)
	{
		int count = chunk.Count;
		for (int internalIndex = 0; internalIndex < count; ++internalIndex)
		{
			ref var _this = ref this;
			Entity registerEntity = runtimes.runtime_registerEntity.For(internalIndex);
			DynamicBuffer<CustomerQueueEntry> queue = runtimes.runtime_queue.For(internalIndex);
			CashRegister register = runtimes.runtime_register.For(internalIndex);
			_this.OriginalLambdaBody(registerEntity, queue, register);
		}
	}

	/// <summary>
	/// This must run before Schedule: it sets up the per-type accessors for the current system and
	/// then copies the captured values into the job.
	/// </summary>
	public void ScheduleTimeInitialize(ProcessCashRegisterQueue componentSystem, [NoAlias] ref LambdaCaptures displayClass)
	{
		_lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
		ReadFromDisplayClass(ref displayClass);
	}

	public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
	{
		// Accessors are prepared per chunk, so the indexed For calls in IterateEntities read from
		// that chunk's arrays.
		var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunkIndex, chunk.Count);
		IterateEntities(ref chunk, ref runtimes);
	}

	[global::System.Runtime.CompilerServices.CompilerGenerated]
	[DOTSCompilerGenerated]
	private struct LambdaParameterValueProviders
	{
		[NoAlias]
		[ReadOnly]
		LambdaParameterValueProvider_Entity forParameter_registerEntity;
		[NoAlias]
		[ReadOnly]
		LambdaParameterValueProvider_DynamicBuffer<CustomerQueueEntry> forParameter_queue;
		[NoAlias]
		[ReadOnly]
		LambdaParameterValueProvider_IComponentData<CashRegister> forParameter_register;

		/// <summary>
		/// All three parameters are requested read-only, which matches a body that only reads the
		/// queue and register and records its change through the command buffer.
		/// </summary>
		public void ScheduleTimeInitialize(ProcessCashRegisterQueue componentSystem)
		{
			forParameter_registerEntity.ScheduleTimeInitialize(componentSystem, true);
			forParameter_queue.ScheduleTimeInitialize(componentSystem, true);
			forParameter_register.ScheduleTimeInitialize(componentSystem, true);
		}

		public Runtimes PrepareToExecuteOnEntitiesInMethod(ref ArchetypeChunk p0, int p1, int p2)
		{
			Runtimes returnValue = default;
			returnValue.runtime_registerEntity = forParameter_registerEntity.PrepareToExecuteOnEntitiesIn(ref p0);
			returnValue.runtime_queue = forParameter_queue.PrepareToExecuteOnEntitiesIn(ref p0);
			returnValue.runtime_register = forParameter_register.PrepareToExecuteOnEntitiesIn(ref p0);
			return returnValue;
		}

		[NoAlias]
		public struct Runtimes
		{
			[NoAlias]
			public LambdaParameterValueProvider_Entity.Runtime runtime_registerEntity;
			[NoAlias]
			public LambdaParameterValueProvider_DynamicBuffer<CustomerQueueEntry>.Runtime runtime_queue;
			[NoAlias]
			public LambdaParameterValueProvider_IComponentData<CashRegister>.Runtime runtime_register;
		}
	}
}


[global::System.Runtime.CompilerServices.CompilerGenerated]
[DOTSCompilerGenerated]
internal partial struct LambdaJobChunk_ActiveOp : IJobChunk
{
	/// <summary>
	/// Because one boxed instance runs over every chunk, these progress counters accumulate across
	/// all registers in the update.
	/// </summary>
	public EntityCommandBuffer ecb;
	public float purchaseDuration;
	public float deltaTime;
	public DynamicBuffer<CustomerRecord> recordBuf;
	public GameTime gameTime;
	public Database.Goal bargainGoal;
	public int bargainGoalProgress;
	public Database.Goal culturalIconGoal;
	public int culturalIconProgress;
	public Database.Goal highSocietyGoal;
	public int highSocietyProgress;
	public int xpGain;
	/// <summary>
	/// Every per-entity lookup is read-only except the InventoryUnit and WorkerTraitEntry buffers.
	/// Writes to customer actions and stamina therefore go through the command buffer instead.
	/// </summary>
	[NoAlias]
	[ReadOnly]
	ComponentDataFromEntity<Worker.Resting> _ComponentDataFromEntity_Resting_0;
	[NoAlias]
	[ReadOnly]
	ComponentDataFromEntity<Worker.MoodBreak> _ComponentDataFromEntity_MoodBreak_1;
	[NoAlias]
	[ReadOnly]
	ComponentDataFromEntity<CustomerActionPurchase> _ComponentDataFromEntity_CustomerActionPurchase_2;
	[NoAlias]
	[ReadOnly]
	ComponentDataFromEntity<Customer.State> _ComponentDataFromEntity_State_3;
	[NoAlias]
	[ReadOnly]
	ComponentDataFromEntity<NPC.State> _ComponentDataFromEntity_State_4;
	[NoAlias]
	BufferFromEntity<InventoryUnit> _BufferFromEntity_InventoryUnit_5;
	[NoAlias]
	[ReadOnly]
	ComponentDataFromEntity<Potion> _ComponentDataFromEntity_Potion_6;
	[NoAlias]
	[ReadOnly]
	ComponentDataFromEntity<Worker.State> _ComponentDataFromEntity_State_7;
	[NoAlias]
	[ReadOnly]
	ComponentDataFromEntity<NPC.Stamina> _ComponentDataFromEntity_Stamina_8;
	[NoAlias]
	BufferFromEntity<WorkerTraitEntry> _BufferFromEntity_WorkerTraitEntry_9;
	LambdaParameterValueProviders _lambdaParameterValueProviders;
	[NativeDisableUnsafePtrRestriction]
	unsafe LambdaParameterValueProviders.Runtimes* _runtimes;
	internal static InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;

	/// <summary>
	/// Advances one register by one step. In None it starts serving the front customer. In
	/// ServingCustomer it counts down and then completes the sale of every item in that customer's
	/// inventory. In EndingTransaction it counts down a thank-you pause, then frees the worker and
	/// releases the register if the queue is empty.
	/// </summary>
	internal void OriginalLambdaBody(Entity registerEntity, ref CashRegister register, ref DynamicBuffer<CustomerQueueEntry> queue, in Equipment.HasOperator hasOperator)
	{
		var worker = hasOperator.Worker;
		// While the worker is resting or on a mood break, the register is switched off and nothing
		// else happens. State and AnimationTime are not advanced, so a running countdown pauses
		// until the worker returns.
		if (_ComponentDataFromEntity_Resting_0.HasComponent(worker) || _ComponentDataFromEntity_MoodBreak_1.HasComponent(worker))
		{
			GameEvent.Create(ecb, new AnimationChange
			{
				Entity = registerEntity,
				Flags = AnimationUpdateFlags.Animation,
				Animation = "Off"
			}, true);
			return;
		}


		// Serving begins only when the front customer's purchase action is WaitingInQueue.
		// Otherwise the register waits in None. The indexer throws if the PurchaseTask entity
		// lacks CustomerActionPurchase.
		if (register.State == CashRegisterState.None && queue.Length > 0)
		{
			var customerAction = _ComponentDataFromEntity_CustomerActionPurchase_2[queue[0].PurchaseTask];
			if (customerAction.State == CustomerActionPurchase.ActionState.WaitingInQueue)
			{
				GameEvent.Create(ecb, new AnimationChange{
					Entity = worker,
					Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.ForceUpdate,
					HorizontalFlip = false,
					Animation = "Sitting Down Service"
				}, true);
				GameEvent.Create(ecb, new AnimationChange
				{
					Entity = registerEntity,
					Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.ForceUpdate,
					Animation = "On"
				}, true);

				// The countdown is in the same units as deltaTime. For example, a duration of 3
				// with deltaTime 0.5 reaches 0 on the sixth serving update and completes then.
				register.AnimationTime = purchaseDuration;
				register.State = CashRegisterState.ServingCustomer;
				
				// The local copy is changed and written back through the command buffer, so the
				// customer side sees Purchase only after playback.
				customerAction.State = CustomerActionPurchase.ActionState.Purchase;
				ecb.SetComponent(queue[0].PurchaseTask, customerAction);
			}
		} 
		else if (register.State == CashRegisterState.ServingCustomer)
		{
			// If the queue emptied mid-service, the register returns to None but keeps
			// NeedsOperator and its On animation.
			if (queue.Length == 0)
			{
				// queue is empty and customer left, bail
				register.State = CashRegisterState.None;
				return; 
			}

			register.AnimationTime -= deltaTime;
			if (register.AnimationTime <= 0.0f)
			{
				var customer = queue[0].Customer;
				var customerState = _ComponentDataFromEntity_State_3[customer];

				var actionTask = _ComponentDataFromEntity_CustomerActionPurchase_2[queue[0].PurchaseTask];
				var actionData = actionTask;
				actionData.State = CustomerActionPurchase.ActionState.Done;
				ecb.SetComponent(queue[0].PurchaseTask, actionData);

				var customerNpcState = _ComponentDataFromEntity_State_4[customer];
				// The customer's NPC.State points at a separate inventory entity. Every unit in
				// that buffer is sold as its own sale, with one transaction of Amount 1, one
				// PurchaseEvent and one CustomerRecord each.
				var inventoryForCustomer = _BufferFromEntity_InventoryUnit_5[customerNpcState.Inventory];
				foreach(var item in inventoryForCustomer)
				{
					var unit = Inventory.Database.GetUnit(item.ItemId);
					// The price is taken from the potion entity behind the inventory unit, not
					// from the buffer entry.
					var price = Potion.GetPrice(unit.entity);

					Ledger.CreateTransaction(ecb, new Ledger.TransactionEvent{
						Type = Ledger.TransactionType.Sales,
						DatabaseId = item.ItemId,
						Amount = 1,
						Credits = price
					});

					GameEvent.Create(ecb, new PurchaseEvent{
						ItemId = item.ItemId,
						CustomerGroupId = customerState.CustomerGroupId,
						Profile = customerState.Profile,
						Price = price,
						CashRegister = registerEntity
					}, lateUpdate: false);

					recordBuf.Add(new CustomerRecord{
						Timestamp = gameTime.Time,
						Type = CustomerRecord.EventType.Purchase,
						CustomerGroupId = customerState.CustomerGroupId,
						Product = unit.entity
					});

					GlobalStats.AddValue(GlobalStatType.NumPotionsSold, 1);
					GameManager.Instance.Achievements.IncrementStat("TotalPotionsSold", 1);
					GameManager.Tutorial.ActivateTutorial("TB_01.7");

					var potion = _ComponentDataFromEntity_Potion_6[unit.entity];
					if (potion.PriceRange == PriceSegment.Premium)
					{
						GameManager.Instance.Achievements.IncrementStat("TotalPremiumPotionsSold", 1);
					}

					// Only Sorcery, Provisions and Health sales feed category stats, and any other
					// category adds nothing here.
					if (potion.Category == PotionCategory.Sorcery)
					{
						GlobalStats.AddValue(GlobalStatType.NumSorceryPotionSales, 1);
					}
					else if (potion.Category == PotionCategory.Provisions)
					{
						GlobalStats.AddValue(GlobalStatType.NumProvisionsPotionSales, 1);
					} 
					else if (potion.Category == PotionCategory.Health)
					{
						GlobalStats.AddValue(GlobalStatType.NumHealthPotionSales, 1);
					}

					var attrs = Potion.GetAttributes(unit.entity);
					if (Potion.HasTag(attrs, PotionTag.Trend_Hot))
					{
						GlobalStats.AddValue(GlobalStatType.NumHotPotionSales, 1);
					}

					if (Potion.HasTag(attrs, PotionTag.Trend_Hyped))
					{
						GlobalStats.AddValue(GlobalStatType.NumHypedPotionSales, 1);
					}
					
					// Goal counting only happens while a goal is Unlocked. Bargain counts Health
					// potions tagged Bargain or Blowout, CulturalIcon counts every item, and
					// HighSociety counts Premium potions of Grade 10 or more. For example, a
					// Premium potion of grade 9.5 does not count.
					if (GameManager.Goals.GetGoalStatus(bargainGoal.Id) == DataBase.Goal.Status.Unlocked)
					{
						if(Potion.HasTag(attrs, PotionTag.Price_Bargain) || Potion.HasTag(attrs, PotionTag.Price_Blowout))
						{
							if(potion.Category == PotionCategory.Health)
							{
								bargainGoalProgress++;
							}
						}
					}

					if (GameManager.Goals.GetGoalStatus(culturalIconGoal.Id) == DataBase.Goal.Status.Unlocked)
					{
						culturalIconProgress++;
					}

					if (GameManager.Goals.GetGoalStatus(highSocietyGoal.Id) == DataBase.Goal.Status.Unlocked)
					{
						if(potion.PriceRange == PriceSegment.Premium && potion.Grade >= 10.0f)
						{
							highSocietyProgress++;
						}
					}
				}

				// The served customer leaves the queue only after all items are processed. The
				// next customer then moves to index 0 and is picked up in a later None step.
				queue.RemoveAt(0);

				var state = _ComponentDataFromEntity_State_7[worker];
				var stamina = _ComponentDataFromEntity_Stamina_8[worker];
				// Stamina drops by one StaminaRate per customer served, however many items were
				// bought.
				stamina.CurrentStamina -= state.StaminaRate;

				var traits = _BufferFromEntity_WorkerTraitEntry_9[worker];
				// With the Go_Getter trait, a roll between 0 and 100 below the first value
				// restores the second value. For example, a value of 25 gives roughly a
				// one-in-four chance of the refund.
				WorkerTraits.GetValues(traits, WorkerTrait.Go_Getter, out var goGetterMultiplier, out var goGetterStaminaConsumption);

				if(UnityEngine.Random.Range(0f, 100f) < goGetterMultiplier)
				{
					stamina.CurrentStamina += goGetterStaminaConsumption;
				}

				GameEvent.Create(ecb, new ExperienceGained{
					Worker = worker,
					Experience = xpGain
				}, true);

				// The stamina lookup is read-only, so the changed value is written through the
				// command buffer.
				ecb.SetComponent(worker, stamina);

				GameEvent.Create(ecb, new AnimationChange{
					Entity = worker,
					Flags = AnimationUpdateFlags.Animation,
					Animation = "Sitting Down Thanking"
				}, true);

				// The thank-you pause is a fixed 2 in deltaTime units, independent of
				// purchaseDuration.
				register.AnimationTime = 2f;
				register.State = CashRegisterState.EndingTransaction;
			}
		}
		else if (register.State == CashRegisterState.EndingTransaction)
		{
			register.AnimationTime -= deltaTime;
			if (register.AnimationTime <= 0)
			{
				// CheckRest is added after every transaction, and its handling lies outside this
				// body.
				ecb.AddComponent<Worker.CheckRest>(worker); 

				GameEvent.Create(ecb, new AnimationChange{
					Entity = worker,
					Flags = AnimationUpdateFlags.Animation,
					Animation = "Sitting Down"
				}, true);

				register.State = CashRegisterState.None;

				// With customers still waiting, the register stays flagged and On, and the next
				// update starts the next sale from None. With none waiting, it is switched off and
				// the flag removed, which makes it eligible for the idle query again once its
				// queue changes.
				if (queue.Length == 0)
				{
					GameEvent.Create(ecb, new AnimationChange
					{
						Entity = registerEntity,
						Flags = AnimationUpdateFlags.Animation,
						Animation = "Off"
					}, true);

					ecb.RemoveComponent<Equipment.NeedsOperator>(registerEntity);
				}
			}
		}
	}

	public void ReadFromDisplayClass(ref LambdaCaptures displayClass)
	{
		ecb = displayClass.ecb;
		purchaseDuration = displayClass.purchaseDuration;
		deltaTime = displayClass.deltaTime;
		recordBuf = displayClass.recordBuf;
		gameTime = displayClass.gameTime;
		bargainGoal = displayClass.bargainGoal;
		bargainGoalProgress = displayClass.bargainGoalProgress;
		culturalIconGoal = displayClass.culturalIconGoal;
		culturalIconProgress = displayClass.culturalIconProgress;
		highSocietyGoal = displayClass.highSocietyGoal;
		highSocietyProgress = displayClass.highSocietyProgress;
		xpGain = displayClass.xpGain;
	}

	/// <summary>
	/// This is the path by which the counters summed across all chunks reach OnUpdate. The other
	/// fields are copied back unchanged.
	/// </summary>
	public void WriteToDisplayClass(ref LambdaCaptures displayClass)
	{
		displayClass.ecb = ecb;
		displayClass.purchaseDuration = purchaseDuration;
		displayClass.deltaTime = deltaTime;
		displayClass.recordBuf = recordBuf;
		displayClass.gameTime = gameTime;
		displayClass.bargainGoal = bargainGoal;
		displayClass.bargainGoalProgress = bargainGoalProgress;
		displayClass.culturalIconGoal = culturalIconGoal;
		displayClass.culturalIconProgress = culturalIconProgress;
		displayClass.highSocietyGoal = highSocietyGoal;
		displayClass.highSocietyProgress = highSocietyProgress;
		displayClass.xpGain = xpGain;
	}

	void IterateEntities(ref ArchetypeChunk chunk, ref LambdaParameterValueProviders.Runtimes runtimes)
	{
		int count = chunk.Count;
		for (int internalIndex = 0; internalIndex < count; ++internalIndex)
		{
			ref var _this = ref this;
			Entity registerEntity = runtimes.runtime_registerEntity.For(internalIndex);
			// The register is taken by ref, so State and AnimationTime changes land directly in
			// the chunk's component data.
			ref CashRegister register = ref runtimes.runtime_register.For(internalIndex);
			DynamicBuffer<CustomerQueueEntry> queue = runtimes.runtime_queue.For(internalIndex);
			_this.OriginalLambdaBody(registerEntity, ref register, ref queue, runtimes.runtime_hasOperator.For(internalIndex));
		}
	}

	public void ScheduleTimeInitialize(ProcessCashRegisterQueue componentSystem, ref LambdaCaptures displayClass)
	{
		_lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
		ReadFromDisplayClass(ref displayClass);
		// These lookups are fetched again at every schedule, so they reflect the current frame's
		// data.
		_ComponentDataFromEntity_Resting_0 = componentSystem.GetComponentDataFromEntity<Worker.Resting>(true);
		_ComponentDataFromEntity_MoodBreak_1 = componentSystem.GetComponentDataFromEntity<Worker.MoodBreak>(true);
		_ComponentDataFromEntity_CustomerActionPurchase_2 = componentSystem.GetComponentDataFromEntity<CustomerActionPurchase>(true);
		_ComponentDataFromEntity_State_3 = componentSystem.GetComponentDataFromEntity<Customer.State>(true);
		_ComponentDataFromEntity_State_4 = componentSystem.GetComponentDataFromEntity<NPC.State>(true);
		// Passing false requests write access to these buffers, while every component lookup above
		// passes true for read-only.
		_BufferFromEntity_InventoryUnit_5 = componentSystem.GetBufferFromEntity<InventoryUnit>(false);
		_ComponentDataFromEntity_Potion_6 = componentSystem.GetComponentDataFromEntity<Potion>(true);
		_ComponentDataFromEntity_State_7 = componentSystem.GetComponentDataFromEntity<Worker.State>(true);
		_ComponentDataFromEntity_Stamina_8 = componentSystem.GetComponentDataFromEntity<NPC.Stamina>(true);
		_BufferFromEntity_WorkerTraitEntry_9 = componentSystem.GetBufferFromEntity<WorkerTraitEntry>(false);
	}

	public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
	{
		var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunkIndex, chunk.Count);
		IterateEntities(ref chunk, ref runtimes);
	}

	// Runs on the boxed job itself, so that the counts it adds up reach WriteToDisplayClass.
	public static void RunWithoutJobSystem(EntityQuery query, object jobData)
	{
		// chunkIndex counts chunks, and firstEntityIndex is the running total of entities in
		// earlier chunks. For example, chunks of 4 and 6 entities receive 0 and 4.
		int chunkIndex = 0, firstEntityIndex = 0;
		foreach (var chunk in query.CreateArchetypeChunkArray(Allocator.Temp))
		{
			((IJobChunk)jobData).Execute(chunk, chunkIndex++, firstEntityIndex);
			firstEntityIndex += chunk.Count;
		}
	}
	
	[global::System.Runtime.CompilerServices.CompilerGenerated]
	[DOTSCompilerGenerated]
	private struct LambdaParameterValueProviders
	{
		[ReadOnly]
		LambdaParameterValueProvider_Entity forParameter_registerEntity;
		LambdaParameterValueProvider_IComponentData<CashRegister> forParameter_register;
		LambdaParameterValueProvider_DynamicBuffer<CustomerQueueEntry> forParameter_queue;
		[ReadOnly]
		LambdaParameterValueProvider_IComponentData<Equipment.HasOperator> forParameter_hasOperator;
		public void ScheduleTimeInitialize(ProcessCashRegisterQueue componentSystem)
		{
			forParameter_registerEntity.ScheduleTimeInitialize(componentSystem, true);
			// The register and queue are requested writable because the body changes register
			// state in place and removes served customers from the queue.
			forParameter_register.ScheduleTimeInitialize(componentSystem, false);
			forParameter_queue.ScheduleTimeInitialize(componentSystem, false);
			forParameter_hasOperator.ScheduleTimeInitialize(componentSystem, true);
		}
	
		public Runtimes PrepareToExecuteOnEntitiesInMethod(ref ArchetypeChunk p0, int p1, int p2)
		{
			Runtimes returnValue = default;
			returnValue.runtime_registerEntity = forParameter_registerEntity.PrepareToExecuteOnEntitiesIn(ref p0);
			returnValue.runtime_register = forParameter_register.PrepareToExecuteOnEntitiesIn(ref p0);
			returnValue.runtime_queue = forParameter_queue.PrepareToExecuteOnEntitiesIn(ref p0);
			returnValue.runtime_hasOperator = forParameter_hasOperator.PrepareToExecuteOnEntitiesIn(ref p0);
			return returnValue;
		}
		
		public struct Runtimes
		{
			public LambdaParameterValueProvider_Entity.Runtime runtime_registerEntity;
			public LambdaParameterValueProvider_IComponentData<CashRegister>.Runtime runtime_register;
			public LambdaParameterValueProvider_DynamicBuffer<CustomerQueueEntry>.Runtime runtime_queue;
			public LambdaParameterValueProvider_IComponentData<Equipment.HasOperator>.Runtime runtime_hasOperator;
		}
	}
}
	}

	/// <summary>
	/// State is the step of the serving cycle, and AnimationTime is what remains of the current
	/// countdown. TaskPriority is copied into NeedsOperator when the register requests an operator.
	/// </summary>
	public struct CashRegister : IComponentData
	{
		public CashRegisterState State;
		public float AnimationTime;
		public float TaskPriority;
	}

	/// <summary>
	/// The order of steps is None, then ServingCustomer, then EndingTransaction, then None again.
	/// ServingCustomer can also fall back straight to None when its queue empties.
	/// </summary>
	public enum CashRegisterState
	{
		None,
		ServingCustomer,
		EndingTransaction
	}

	/// <summary>
	/// The entry at index 0 is the customer being served, and PurchaseTask is the entity whose
	/// CustomerActionPurchase state the register drives.
	/// </summary>
	public struct CustomerQueueEntry : IBufferElementData
	{
		public Entity Customer;
		public Entity PurchaseTask;
	}

	public struct PriceTag : IComponentData
	{
		public int Price;
		public int PricePoint;
	}

	/// <summary>
	/// One PurchaseEvent is raised for every item sold, carrying the sale price and the register
	/// that made the sale.
	/// </summary>
	public struct PurchaseEvent : IComponentData
	{
		public Guid ItemId;
		public Guid CustomerGroupId;
		public Customer.ProfileType Profile;
		public int Price;
		public Entity CashRegister;
	}

}
