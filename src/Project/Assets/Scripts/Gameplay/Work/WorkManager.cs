/*
 * Hands out pending work to free workers and delivery bots on each planning pass, and only runs
 * while at least one worker is available. AssignOrders collects unassigned, uncancelled work
 * orders plus synthetic operate orders for equipment that needs an operator, then sorts them by
 * priority and walks the list. Each chosen worker or bot is removed from the shared AssignData
 * pools, so it gets at most one task per pass. The AssignWorkMethods helpers handle the delivery
 * and construction cases and pick the worker with the shortest walking path; all entity changes go
 * into a command buffer that is played back after the loop. Two later systems send idle, manually
 * assigned workers to their machine or room once, and resync every order's IsAssigned tag with the
 * live NPC tasks.
 */
using System.Collections.Generic;
using System.Linq;
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Jobs;
using UnityEngine;
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Transforms;



public class WorkManager
{
	/// <summary>
	/// Per-pass working set built by CreateAssignData and handed by ref to the assignment helpers,
	/// so worker removals and used serials are seen by every later order in the same pass.
	/// </summary>
	public struct AssignData : System.IDisposable
	{
		public PathFinder pathFinder;
		/// <summary>
		/// Scratch path buffer reused by every path search; its contents are only valid until the
		/// next search.
		/// </summary>
		public NativeList<PathNode> path;
		/// <summary>
		/// Second scratch buffer, used only by the two-target CheckWorkerPaths so the leg to the
		/// second target does not overwrite the first.
		/// </summary>
		public NativeList<PathNode> toPath;
		/// <summary>
		/// Pool of still-free workers; it shrinks as orders are assigned, and every later order
		/// only sees what remains.
		/// </summary>
		public NativeList<Entity> availableWorkers;
		public NativeList<Entity> availableBots;
		public BufferFromEntity<Worker.Skill> skills;
		public ComponentDataFromEntity<Translation> translations;
		public ComponentDataFromEntity<EquipmentStatus> equipmentStatus;
		public ComponentDataFromEntity<Worker.ManualAssignment> manualAssignments;
		public ComponentDataFromEntity<RoomContent> roomContent;
		public Inventory.LookupData inventoryLookup;
		/// <summary>
		/// The three inventory arrays are the candidate sources and destinations that
		/// CheckDeliveryTargets searches, chosen by the order's delivery type.
		/// </summary>
		public NativeArray<Entity> shopInventories;
		public NativeArray<Entity> warehouseInventories;
		public NativeArray<Entity> warehouseAndOutputsInventories;
		/// <summary>
		/// Buffer on the WorkOrderList singleton entity; it is borrowed, not owned, so Dispose
		/// leaves it alone.
		/// </summary>
		public DynamicBuffer<WorkOrderEntry> orderEntries;
		/// <summary>
		/// Serial numbers already claimed by assigned deliveries, seeded at the start of OnUpdate
		/// and extended by AssignDeliveryOrder, so two orders cannot draw on the same serial.
		/// </summary>
		public NativeHashSet<int> usedSerials;
		public int serial;
		public float gameTime;
		public float secondsPerGameHour;
		public WorkerAssignments.AssignmentData workerAssignments;
		/// <summary>
		/// Seeded per pass in CreateAssignData; used to randomise the choice of warehouse
		/// destination.
		/// </summary>
		public Unity.Mathematics.Random random;

		/// <summary>
		/// Linear search; a worker that is not in the pool is ignored, so calling this twice for
		/// the same worker is harmless.
		/// </summary>
		public void RemoveWorker(Entity worker)
		{
			int index = availableWorkers.IndexOf(worker);
			if (index != -1)
			{
				availableWorkers.RemoveAt(index);
			}
		}

		/// <summary>
		/// The arrays and hash set are checked with IsCreated because a default AssignData may
		/// never have allocated them; the lists are disposed unconditionally and must have been
		/// created.
		/// </summary>
		public void Dispose()
		{
			path.Dispose();
			toPath.Dispose();
			availableWorkers.Dispose();
			availableBots.Dispose();
			if (shopInventories.IsCreated)
			{
				shopInventories.Dispose();
			}
			if (warehouseInventories.IsCreated)
			{
				warehouseInventories.Dispose();
			}
			if (warehouseAndOutputsInventories.IsCreated)
			{
				warehouseAndOutputsInventories.Dispose();
			}
			if (usedSerials.IsCreated)
			{
				usedSerials.Dispose();
			}
		}
	}

	/// <summary>
	/// Sorts the shared pool in place, highest skill first; passing AssignData by value still sorts
	/// the shared list because NativeList is a handle onto the same buffer.
	/// </summary>
	private static void SortWorkersBySkill(AssignData data, Worker.SkillType skill)
	{
		var comp = new WorkerSkillComparer
		{
			skillBuf = data.skills,
			skill = skill
		};
		data.availableWorkers.Sort(comp);
	}

	private static void SortWorkersBySkillAndRoom(AssignData data, Worker.SkillType skill, DynamicBuffer<Room.AssignedWorker> roomWorkers)
	{
		var comp = new WorkerSkillAndRoomComparer
		{
			skillBuf = data.skills,
			skill = skill,
			roomWorkers = roomWorkers.AsNativeArray()
		};
		data.availableWorkers.Sort(comp);
	}

	/// <summary>
	/// Sorts pending orders so the highest GetPriority value comes first.
	/// </summary>
	private struct OrderComparer : IComparer<PendingOrder>
	{
		public float time;
		public float hourMultiplier;
		/// <summary>
		/// Example: priorities 5 for a and 3 for b give 3.CompareTo(5) = -1, so a sorts ahead of b.
		/// </summary>
		public int Compare(PendingOrder a, PendingOrder b)
		{
			// reverse order 1 -> -1
			return b.Order.GetPriority(time, hourMultiplier).CompareTo(a.Order.GetPriority(time, hourMultiplier));
		}
	}

	/// <summary>
	/// Orders workers by descending level in one skill; the skill buffer is indexed by the enum
	/// value, so every worker's buffer needs an entry at that position.
	/// </summary>
	private struct WorkerSkillComparer : IComparer<Entity>
	{
		public BufferFromEntity<Worker.Skill> skillBuf;
		public Worker.SkillType skill;

		public int Compare(Entity w1, Entity w2)
		{
			var skills1 = skillBuf[w1];
			var skills2 = skillBuf[w2];

			Worker.Skill skill2 = skills2[(int)skill];

			// Comparing skill2 against skill1 rather than the reverse is what makes the order
			// descending.
			return skill2.Value.CompareTo(skills1[(int)skill].Value);
		}
	}

	/// <summary>
	/// Orders workers so those listed among the room's assigned workers come first, optionally
	/// weighting skill level as well.
	/// </summary>
	private struct WorkerSkillAndRoomComparer : IComparer<Entity>
	{
		// If true, checks the skill level first and sorts it higher
		public bool compareSkills;
		public BufferFromEntity<Worker.Skill> skillBuf;
		public Worker.SkillType skill;
		public NativeArray<Room.AssignedWorker> roomWorkers;
		public int Compare(Entity w1, Entity w2)
		{
			int value1, value2;

			if (compareSkills)
			{
				var skills1 = skillBuf[w1];
				var skills2 = skillBuf[w2];
				value1 = skills1[(int) skill].Value;
				value2 = skills2[(int) skill].Value;
			}
			else
			{
				value1 = 0;
				value2 = 0;
			}

			// Focus heavily on workers that are assigned to the relevant room.
			foreach (var assigned in roomWorkers)
			{
				if (assigned.Worker == w1)
				{
					value1 += 100;
				}
				if (assigned.Worker == w2)
				{
					value2 += 100;
				}
			}

			// Reversed comparison puts the larger score first.
			return value2.CompareTo(value1);
		}
	}

	// Returns index to the chosen worker from 'workers' list.
	private static int CheckWorkerPaths(AssignData data, NativeList<Entity> workers, float3 targetPos, PathFinderFlags flags = PathFinderFlags.None)
	{
		var shortestDist = float.MaxValue;
		int index = -1;

		for (int i = 0; i < workers.Length; i++)
		{
			var worker = workers[i];
			var pos = data.translations[worker].Value;

			// The path is cleared before each search so a failed search cannot leave the previous
			// worker's nodes behind for GetWalkingDistance.
			data.path.Clear();
			if (data.pathFinder.FindPath(pos, targetPos, data.path, flags))
			{
				var dist = PathFinder.GetWalkingDistance(data.path, targetPos);
				if (dist < shortestDist)
				{
					index = i;
					shortestDist = dist;
				}
			}
		}

		return index;
	}

	// Returns index to the chosen worker from 'workers' list.
	private static int CheckWorkerPathsWithFilter(AssignData data, NativeList<Entity> workers, float3 targetPos, Entity room, PathFinderFlags flags = PathFinderFlags.None)
	{
		var shortestDist = float.MaxValue;
		int index = -1;

		for (int i = 0; i < workers.Length; i++)
		{
			if (data.workerAssignments.IsAllowed(workers[i], room))
			{
				var worker = workers[i];
				var pos = data.translations[worker].Value;

				data.path.Clear();
				if (data.pathFinder.FindPath(pos, targetPos, data.path, flags))
				{
					var dist = PathFinder.GetWalkingDistance(data.path, targetPos);
					if (dist < shortestDist)
					{
						index = i;
						shortestDist = dist;
					}
				}
			}
		}

		return index;
	}

	/// <summary>
	/// A worker qualifies only if both targets are reachable from its position, but it is ranked by
	/// walking distance to target1 alone.
	/// </summary>
	private static int CheckWorkerPaths(AssignData data, NativeList<Entity> workers, float3 target1, float3 target2)
	{
		var shortestDist = float.MaxValue;
		int index = -1;

		for (int i = 0; i < workers.Length; i++)
		{
			var worker = workers[i];
			var pos = data.translations[worker].Value;

			if (data.pathFinder.FindPath(pos, target1, data.path, PathFinderFlags.None) &&
				data.pathFinder.FindPath(pos, target2, data.toPath, PathFinderFlags.None))
			{
				var dist = PathFinder.GetWalkingDistance(data.path, target1);
				if (dist < shortestDist)
				{
					index = i;
					shortestDist = dist;
				}
			}
		}

		return index;
	}

	// To sort pending orders
	private struct PendingOrder
	{
		public WorkOrder.OrderType Type;
		public Entity OrderEntity;
		public WorkOrder Order;
	}

	[UpdateInGroup(typeof(PlanningSystemGroup))]
	[UpdateAfter(typeof(WorkOrderPlanner.CreateWorkOrders))]
	public class AssignOrders : SystemBase
	{
		// to get workers
		public EntityQuery workerQuery;
		public EntityQuery workerTraitQuery;

		// both work differently, but they are placed into the workers/bots lists at the start of the pass
		public EntityQuery availableWorkerQuery;
		public EntityQuery availableBotQuery;

		public EntityQuery storageQuery;

		/// <summary>
		/// Orders not yet assigned and not cancelled; assigned orders drop out here until
		/// UpdateWorkOrderIsAssigned removes their tag again.
		/// </summary>
		public EntityQuery orderQuery;

		/// <summary>
		/// Machines wanting an operator, minus those already given one, blocked on output or still
		/// under construction.
		/// </summary>
		public EntityQuery needsOperatorQuery;


        protected override void OnCreate()
        {
	        workerQuery = GetEntityQuery(
		        new EntityQueryDesc
		        {
			        All = new ComponentType[]
			        {
				        ComponentType.ReadOnly<Worker.State>(),
				        ComponentType.ReadOnly<NPC.State>()
			        },
			        None = new ComponentType[]
			        {
				        ComponentType.ReadOnly<Worker.Dismissed>()
			        }
		        }
	        );
	        
	        workerTraitQuery = GetEntityQuery(
		        ComponentType.ReadOnly<WorkerTraitEntry>()
	        );

	        availableWorkerQuery = GetEntityQuery(
		        new EntityQueryDesc
		        {
			        All = new ComponentType[]
			        {
				        ComponentType.ReadOnly<Worker.State>()
			        },
			        Any = new ComponentType[]
			        {
				        ComponentType.ReadOnly<NPC.Idle>(),
				        ComponentType.ReadOnly<NPC.AvailableForTasking>()
			        },
			        None = new ComponentType[]
			        {
				        ComponentType.ReadOnly<NPC.SwitchTask>(),
						ComponentType.ReadOnly<Worker.Resting>(),
						ComponentType.ReadOnly<Worker.MoodBreak>(),
				        ComponentType.ReadOnly<Worker.Dismissed>()
			        }
		        }
	        );

	        availableBotQuery = GetEntityQuery(
		        new EntityQueryDesc
		        {
			        All = new ComponentType[]
			        {
				        ComponentType.ReadOnly<DeliveryBot>()
			        },
			        Any = new ComponentType[]
			        {
				        ComponentType.ReadOnly<NPC.Idle>(),
				        ComponentType.ReadOnly<NPC.AvailableForTasking>(),
				        ComponentType.ReadOnly<DeliveryBot.Available>()
			        },
			        None = new ComponentType[]
			        {
				        ComponentType.ReadOnly<NPC.SwitchTask>(),
				        ComponentType.ReadOnly<Worker.Dismissed>()
			        }
		        }
	        );

	        storageQuery = GetEntityQuery(
		        typeof(Inventory.InventoryHolder),
		        typeof(Storage.StorageUnit),
		        typeof(Inventory.OpenInventory)
	        );

	        orderQuery = GetEntityQuery(
		        new EntityQueryDesc
		        {
			        All = new ComponentType[]
			        {
				        ComponentType.ReadOnly<WorkOrder>()
			        },
			        None = new ComponentType[]
			        {
				        ComponentType.ReadOnly<WorkOrder.IsAssigned>(),
				        ComponentType.ReadOnly<WorkOrder.Cancel>()
			        }
		        }
	        );

	        needsOperatorQuery = GetEntityQuery(
		        new EntityQueryDesc
		        {
			        All = new ComponentType[]
			        {
				        ComponentType.ReadOnly<Equipment.CanHaveOperator>(),
				        ComponentType.ReadOnly<Equipment.NeedsOperator>()
			        },
			        None = new ComponentType[]
			        {
				        ComponentType.ReadOnly<Equipment.OperatorFound>(),
				        ComponentType.ReadOnly<Equipment.OutputBlocked>(),
				        ComponentType.ReadOnly<UnderConstruction>()
			        }
		        }
	        );

	        // With no available worker the system skips its update entirely, even when delivery
	        // bots are free.
	        RequireForUpdate(availableWorkerQuery);
        }

        protected override void OnUpdate()
        {
	        var data = CreateAssignData();
	        float secondsPerHour = GameManager.Config.time.secondsPerGameHour;
	        float gameTime = GetSingleton<GameTime>().Time;

	        var ecb = new EntityCommandBuffer(Allocator.Temp);

	        var state = GetSingleton<GameState>();
	        int smallestSerial = state.SerialNumber;

	        bool tutorialStatus = TutorialManager.TutorialActive;
	        bool tutorialDone = false;

	        // used serial numbers can be discarded
	        foreach (var entry in data.orderEntries)
	        {
		        if (entry.Type == WorkOrder.OrderType.DeliverItems)
		        {
			        if (entry.SerialNumber > 0 && HasComponent<WorkOrder.IsAssigned>(entry.Entity))
			        {
				        data.usedSerials.Add(entry.SerialNumber);
			        }
		        }
	        }

	        var orders = new NativeList<PendingOrder>(Allocator.TempJob);

	        var orderEntities = orderQuery.ToEntityArray(Allocator.Temp);
	        var orderData = orderQuery.ToComponentDataArray<WorkOrder>(Allocator.Temp);
	        for (int i = 0; i < orderEntities.Length; i++)
	        {
		        var pending = new PendingOrder()
		        {
			        Type = orderData[i].Type,
			        OrderEntity = orderEntities[i],
			        Order = orderData[i]
		        };

		        orders.Add(pending);
	        }
	        orderEntities.Dispose();
	        orderData.Dispose();

	        var operatorEntities = needsOperatorQuery.ToEntityArray(Allocator.Temp);

	        foreach (var entity in operatorEntities)
	        {
		        var needsOp = GetComponent<Equipment.NeedsOperator>(entity);

		        // create an order for this
		        var order = new WorkOrder()
		        {
			        Timestamp = needsOp.Timestamp,
			        Priority = needsOp.Priority,
			        Machine = entity
		        };

		        var pending = new PendingOrder()
		        {
			        Type = WorkOrder.OrderType.Operate,
			        Order = order
		        };

		        orders.Add(pending);
	        }
	        operatorEntities.Dispose();

	        // Scale factor handed to GetPriority together with the current game time; the sort is
	        // computed once per pass.
	        float priorityMultiplier = GameManager.Config.time.secondsPerGameHour * GameManager.Config.workers.taskPriorityHourEquivalent;
	        orders.Sort(new OrderComparer { time = gameTime, hourMultiplier = priorityMultiplier });

	        var allWorkers = workerQuery.ToEntityArray(Allocator.Temp);

	        // Go down the list of pending orders, until we run out of workers
	        for (int i = 0; i < orders.Length; i++)
	        {
		        var order = orders[i];

		        // Deliveries are the only order type that bots can take, hence the check on both
		        // pools.
		        if (order.Type == WorkOrder.OrderType.DeliverItems && (data.availableWorkers.Length > 0 || data.availableBots.Length > 0))
		        {
			        // don't allocate a task to a worker unless there is an inventory available
			        if (WorkManager.AssignWorkMethods.CheckDeliveryTargets(ref data, ref order.OrderEntity, ref order.Order, ref ecb, out var serial))
			        {
				        WorkManager.AssignWorkMethods.AssignDeliveryOrder(ref data, ref order.OrderEntity, ref order.Order, serial, ref ecb, tutorialStatus, tutorialDone);
			        }
			        // The continue makes an unassignable delivery skip the remaining branches
			        // rather than fall through.
			        continue;
		        }
		        if (order.Type == WorkOrder.OrderType.Construction)
		        {
			        float3 pos;
			        if (HasComponent<Room>(order.Order.Target) && data.availableWorkers.Length > 0)
			        {
				        var bounds = GetComponent<Room>(order.Order.Target).Bounds;
				        // Rooms are approached at their lower-left corner, one tile above the
				        // minimum y.
				        pos = new float3(bounds.min.x, bounds.min.y + 1, 0.0f);

				        WorkManager.AssignWorkMethods.AssignRoomConstructionOrder(ref data, ref order.OrderEntity, ref order.Order, ref pos, ref ecb);
			        }
			        else if (HasComponent<Translation>(order.Order.Target) && data.availableWorkers.Length > 0)
			        {
				        pos = data.translations[order.Order.Target].Value;
				        var roomComp = GetComponent<RoomContent>(order.Order.Target);

				        WorkManager.AssignWorkMethods.AssignContentConstructionOrder(ref data, ref order.OrderEntity, ref order.Order, ref pos, ref roomComp.Room, ref ecb);
			        }
		        }
		        else if (order.Type == WorkOrder.OrderType.Operate)
		        {
			        // Without a RequiredSkill component, workers are ranked by Greasing and no
			        // minimum applies.
			        Worker.SkillType skill = Worker.SkillType.Greasing;
			        var minSkillLevel = 0;
			        if (HasComponent<Equipment.RequiredSkill>(order.Order.Machine))
			        {
				        var reqSkill = GetComponent<Equipment.RequiredSkill>(order.Order.Machine);
				        skill = reqSkill.Skill;
				        minSkillLevel = reqSkill.MinimumLevel;
			        }

			        var acceptable = new NativeList<Entity>(data.availableWorkers.Length, Allocator.Temp);
			        var skillWorkers = new NativeList<Entity>(allWorkers.Length, Allocator.Temp);

			        int availableWorkerCount = 0;
			        // Counts every worker on the map, busy or not, that may operate this machine;
			        // skillWorkers is only filled when a minimum level applies.
			        foreach (var worker in allWorkers)
			        {
				        if (data.workerAssignments.IsAllowed(worker, order.Order.Machine))
				        {
					        availableWorkerCount++;
				        }

				        if (minSkillLevel > 0)
				        {
					        var skills = data.skills[worker];
					        if (skills[(int)skill].Value >= minSkillLevel)
					        {
						        skillWorkers.Add(worker);
					        }
				        }
			        }

			        // outputs "operator not found" here if there are no well-skilled workers anywhere on the map
			        if (minSkillLevel > 0 && skillWorkers.Length == 0)
			        {
				        GameEvent.Create(ecb, new EquipmentStatusChange
				        {
					        Equipment = order.Order.Machine,
					        SetStatus = EquipmentStatusType.NoOperatorFound
				        });
				        continue;
			        }

			        if (availableWorkerCount == 0)
			        {
				        GameEvent.Create(ecb, new EquipmentStatusChange
				        {
					        Equipment = order.Order.Machine,
					        SetStatus = EquipmentStatusType.NoOperatorsAssigned
				        });
				        continue;
			        }

			        // Acceptable workers must be free, permitted for this machine and, when a
			        // minimum applies, qualified.
			        foreach (var worker in data.availableWorkers)
			        {
				        // First restrict to assigned operators
				        if (data.workerAssignments.IsAllowed(worker, order.Order.Machine))
				        {
					        if (minSkillLevel == 0 || skillWorkers.Contains(worker))
					        {
						        acceptable.Add(worker);
					        }
				        }
			        }

			        if (acceptable.Length == 0)
			        {
				        GameEvent.Create(ecb, new EquipmentStatusChange
				        {
					        Equipment = order.Order.Machine,
					        SetStatus = EquipmentStatusType.OperatorsBusy
				        });
				        continue;
			        }

			        var comp = new WorkerSkillComparer
			        {
				        skillBuf = data.skills,
				        skill = skill
			        };
			        // Sorting by skill first means the path search's tie-break favours the more
			        // skilled worker at equal distance.
			        acceptable.Sort(comp);

			        var targetPos = data.translations[order.Order.Machine].Value;

			        var candidateIndex = WorkManager.CheckWorkerPaths(data, acceptable, targetPos);
			        if (candidateIndex != -1)
			        {
				        var worker = acceptable[candidateIndex];

				        // remove busy worker from available lists
				        data.RemoveWorker(worker);

				        NPC.CreateTask(ecb, worker, order.OrderEntity, new WorkerTaskOperate
				        {
					        Machine = order.Order.Machine
				        });

				        // OperatorFound removes the machine from needsOperatorQuery, so no new
				        // operate order is created for it on later passes.
				        ecb.AddComponent(order.Order.Machine, new Equipment.OperatorFound()
				        {
					        Worker = worker
				        });

				        Debug.Log($"OperatorFound {order.Order.Machine} {worker}");

				        GameEvent.Create(ecb, new EquipmentStatusChange
				        {
					        Equipment = order.Order.Machine,
					        SetStatus = EquipmentStatusType.AllClear
				        });
			        }
			        else
			        {
				        // Permitted workers exist but none can reach the machine, which is
				        // reported as busy.
				        var evt = new EquipmentStatusChange
				        {
					        Equipment = order.Order.Machine,
					        SetStatus = EquipmentStatusType.OperatorsBusy
				        };

				        var currentStatus = GetComponent<EquipmentStatus>(order.Order.Machine);
				        if (currentStatus.Status != EquipmentStatusType.NoOperatorFound)
				        {
					        // Unless the machine already shows NoOperatorFound, the status change
					        // waits half a game hour; with 60 seconds per game hour the delay is
					        // 30 seconds.
					        evt.DelayTime = secondsPerHour / 2;
				        }

				        GameEvent.Create(ecb, evt);
			        }
		        }
		        else if (order.Type == WorkOrder.OrderType.Banish)
		        {
			        if (data.availableWorkers.Length > 0)
			        {
				        // The monster's spook radius is copied into the task so the worker knows
				        // how far to stay from it.
				        float spookRadius = GetComponent<Monster>(order.Order.Target).SpookRadius;

				        Entity potion = Entity.Null;
				        // An empty item id means no potion is requested; otherwise warehouses and
				        // outputs are searched before shops, and the order waits for a later pass
				        // if neither has stock.
				        if (order.Order.Item.ItemId != System.Guid.Empty)
				        {
					        // Does it exist?
					        potion = Inventory.FindInventoryWithStock(order.Order.Item, data.warehouseAndOutputsInventories, data.inventoryLookup.slots);
					        if (potion == Entity.Null)
					        {
						        potion = Inventory.FindInventoryWithStock(order.Order.Item, data.shopInventories, data.inventoryLookup.slots);
					        }

					        if (potion == Entity.Null)
					        {
						        continue;
					        }
				        }

				        // A copy is sorted so the shared pool keeps its order for later orders.
				        var workers = new NativeList<Entity>(data.availableWorkers.Length, Allocator.Temp);
				        workers.AddRange(data.availableWorkers);

				        var comp = new WorkerSkillComparer
				        {
					        skillBuf = data.skills,
					        skill = Worker.SkillType.Greasing
				        };
				        workers.Sort(comp);

				        // The most skilled worker at Greasing is taken without any path check.
				        var selectedWorker = workers[0];
				        data.RemoveWorker(selectedWorker);

				        // tell cat to move to the monster and fire potion at it
				        if (potion != Entity.Null)
				        {
					        NPC.CreateTask(ecb, selectedWorker, order.OrderEntity, new WorkerTaskBanishMonster
					        {
						        Monster = order.Order.Target,
						        MonsterSpookRadius = spookRadius,
						        Potion = order.Order.Item,
						        Inventory = potion
					        });
				        }
				        else
				        {
					        NPC.CreateTask(ecb, selectedWorker, order.OrderEntity, new WorkerTaskBanishMonster
					        {
						        Monster = order.Order.Target,
						        MonsterSpookRadius = spookRadius,
						        NoPotion = true
					        });
				        }

				        ecb.AddComponent<WorkOrder.IsAssigned>(order.OrderEntity, new WorkOrder.IsAssigned
				        {
					        Worker = selectedWorker
				        });
			        }
		        }
	        }

	        // All tasks, tags and events recorded above take effect only here, so checks inside
	        // the loop rely on the AssignData pools rather than on entity state.
	        ecb.Playback(EntityManager);

	        if (data.serial != state.SerialNumber)
	        {
		        state.SerialNumber = smallestSerial;
		        SetSingleton(state);
	        }

	        orders.Dispose();
	        data.Dispose();
        }

        /// <summary>
        /// Builds the per-pass pools and lookups; the worker and bot lists use TempJob memory and
        /// are released by AssignData.Dispose at the end of OnUpdate.
        /// </summary>
        private AssignData CreateAssignData()
        {
	        AssignData ad = default(AssignData);
	        ad.gameTime = GetSingleton<GameTime>().Time;
	        ad.secondsPerGameHour = GameManager.Config.time.secondsPerGameHour;
	        var roomGraph = World.GetExistingSystem<RoomGraph>();
	        ad.pathFinder = roomGraph.PathFinder;
	        ad.path = new NativeList<PathNode>(64, Allocator.Temp);
	        ad.toPath = new NativeList<PathNode>(64, Allocator.Temp);
	        var workers = availableWorkerQuery.ToEntityArray(Allocator.Temp);
	        ad.availableWorkers = new NativeList<Entity>(workers.Length, Allocator.TempJob);
	        ad.availableWorkers.CopyFrom(workers);

	        var bots = availableBotQuery.ToEntityArray(Allocator.Temp);
	        ad.availableBots = new NativeList<Entity>(bots.Length, Allocator.TempJob);
	        ad.availableBots.CopyFrom(bots);

	        // The lookups passed true are read-only; equipmentStatus is requested writable.
	        ad.skills = GetBufferFromEntity<Worker.Skill>(true);
	        ad.translations = GetComponentDataFromEntity<Translation>(true);
	        ad.equipmentStatus = GetComponentDataFromEntity<EquipmentStatus>();
	        ad.manualAssignments = GetComponentDataFromEntity<Worker.ManualAssignment>(true);
	        ad.roomContent = GetComponentDataFromEntity<RoomContent>(true);

	        // inventory lookup stuff
	        ad.inventoryLookup.holders = GetComponentDataFromEntity<Inventory.InventoryHolder>(true);
	        ad.inventoryLookup.slots = GetBufferFromEntity<InventoryUnit>(true);
	        ad.inventoryLookup.isLoadingPallet = GetComponentDataFromEntity<LoadingPallet>(true);
	        ad.inventoryLookup.filters = GetBufferFromEntity<Inventory.Filter>(true);
	        ad.inventoryLookup.filterIds = GetBufferFromEntity<Inventory.FilterId>(true);

	        ad.inventoryLookup.ingredientGroups = World.GetExistingSystem<Inventory.InitializeInventorySystem>().IngredientGroupCache;

	        var deliverSystem = World.GetExistingSystem<NPCDeliverItems>();
	        // Inventory candidates come from the queries owned by the NPCDeliverItems system, so
	        // both systems work from the same inventory sets.
	        ad.shopInventories = deliverSystem.shopInventoriesQuery.ToEntityArray(Allocator.TempJob);
	        ad.warehouseInventories = deliverSystem.warehouseInventoriesQuery.ToEntityArray(Allocator.TempJob);
	        ad.warehouseAndOutputsInventories = deliverSystem.warehouseAndOutputsInventoriesQuery.ToEntityArray(Allocator.TempJob);

	        ad.orderEntries = GetBuffer<WorkOrderEntry>(GetSingletonEntity<WorkOrderList>());

	        ad.usedSerials = new NativeHashSet<int>(32, Allocator.TempJob);

	        ad.workerAssignments = World.GetExistingSystem<WorkerAssignments>().GetAssignmentData();

	        // Unity.Mathematics.Random rejects a zero seed, so the seed is drawn from 1 upward.
	        ad.random = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(1, int.MaxValue));

	        return ad;
        }
    }

	/// <summary>
	/// Sends each idle worker with a manual machine or room assignment towards it, once per
	/// assignment.
	/// </summary>
	[UpdateAfter(typeof(WorkManager.AssignOrders))]
	[UpdateInGroup(typeof(PlanningSystemGroup))]
	public class MoveIdleOperatorsToTarget : SystemBase
	{
		EntityQuery _query;

		protected override void OnCreate()
		{
			RequireForUpdate(_query);
		}

		protected override void OnUpdate()
		{
			// One random source for the whole pass, used to scatter room-bound workers along the
			// floor.
			var random = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(1, int.MaxValue));

			var pathFinder = World.GetExistingSystem<RoomGraph>().PathFinder;
			// Scratch path buffer shared by all workers in the loop and released after it.
			var path = new NativeList<PathNode>(64, Allocator.Persistent);

			var translations = GetComponentDataFromEntity<Translation>(isReadOnly:true);
			var rooms = GetComponentDataFromEntity<Room>(isReadOnly: true);
			var ecb = new EntityCommandBuffer(Allocator.TempJob);
			Entities
				.WithName("Move_Idle_Operators_To_Target")
				.WithReadOnly(translations)
				.WithReadOnly(rooms)
				.WithAll<NPC.Idle>()
				.WithNone<NPC.CurrentTask, NPC.SwitchTask>()
				.WithStoreEntityQueryInField(ref _query)
				.ForEach((Entity worker, ref Worker.ManualAssignment assignment) =>
			{
				// Initialized makes this one-shot; a worker already sent is left alone on later
				// passes.
				if (assignment.Initialized == true)
				{
					return;
				}

				// The flag is set before the target is resolved, so an unknown assignment type or
				// a failed path search is not retried on later passes.
				assignment.Initialized = true;

				NPCTaskMove task = default(NPCTaskMove);
				if (assignment.Type == Worker.ManualAssignmentType.Machine)
				{
					task.TargetPosition = translations[assignment.Target].Value;
				}
				else if (assignment.Type == Worker.ManualAssignmentType.Room)
				{
					var room = rooms[assignment.Target];
					// NextInt excludes its maximum, so with xMin 10 and xMax 20 the tile x lies in
					// 11 to 17, one tile above the room's base y.
					var sp = new Vector3Int(random.NextInt(room.Bounds.xMin + 1, room.Bounds.xMax - 2), room.Bounds.y + 1, 0);
					task.TargetPosition = House.TileFloorToWorld(sp);
				}
				else
				{
					return;
				}

				var pos = translations[worker].Value;
				// The move task is only created when a path exists; the path itself is discarded.
				if (pathFinder.FindPath(pos, task.TargetPosition, path, PathFinderFlags.None))
				{
					assignment.Initialized = true;

					NPC.CreateTask(ecb, worker, Entity.Null, task);
				}
			})
			.WithoutBurst()
			.Run();

			ecb.Playback(EntityManager);
			ecb.Dispose();

			path.Dispose();
		}
	}

	/// <summary>
	/// Rebuilds each order's IsAssigned tag from the NPC tasks that actually exist, so an order
	/// whose task is gone becomes assignable again.
	/// </summary>
	[UpdateAfter(typeof(WorkManager.AssignOrders))]
	[UpdateInGroup(typeof(PlanningSystemGroup))]
	public class UpdateWorkOrderIsAssigned : SystemBase
	{
		private EntityQuery _orderQuery;
		private EntityQuery _taskQuery;

		protected override void OnCreate()
		{
			_orderQuery = GetEntityQuery(ComponentType.ReadOnly<WorkOrder>());
			_taskQuery = GetEntityQuery(ComponentType.ReadOnly<NPCTask>());
		}

		protected override void OnUpdate()
		{
			var ecb = new EntityCommandBuffer(Allocator.TempJob);
			var tasks = _taskQuery.ToComponentDataArray<NPCTask>(Allocator.TempJob);

			var workerStates = GetComponentDataFromEntity<Worker.State>(isReadOnly:true);
			var deliveryBots = GetComponentDataFromEntity<DeliveryBot>(isReadOnly:true);

			Entities
				.WithReadOnly(tasks)
				.WithReadOnly(workerStates)
				.WithReadOnly(deliveryBots)
				.WithName("UpdateIsAssigned")
				.WithAll<WorkOrder>()
				.ForEach((Entity orderEntity, in WorkOrder order) =>
			{
				// Every order scans every task, so the cost grows with orders times tasks.
				bool found = false;
				foreach (var t in tasks)
				{
					// Only tasks that have an owner and point at this order count, and the owner
					// must be a worker or a delivery bot.
					if (t.WorkOrder == orderEntity && t.Owner != Entity.Null)
					{
						if (workerStates.HasComponent(t.Owner) || deliveryBots.HasComponent(t.Owner))
						{
							ecb.AddComponent(orderEntity, new WorkOrder.IsAssigned() { Worker = t.Owner });
							found = true;
							break;
						}
					}
				}

				// Orders with no matching live task lose the tag and reappear in orderQuery on the
				// next assignment pass.
				if (!found)
				{
					ecb.RemoveComponent<WorkOrder.IsAssigned>(orderEntity);
				}
			})
			.WithoutBurst()
			.Run();

			ecb.Playback(EntityManager);
			ecb.Dispose();

			tasks.Dispose();
		}
	}

	// methods to claim tasks from available pools of workers and/or bots, etc
	[BurstCompile]
	public static class AssignWorkMethods
	{
		/// <summary>
		/// Returns true only when both ends of the delivery are resolved; the resolved inventories
		/// are written into the caller's order, which AssignDeliveryOrder then reads.
		/// </summary>
		[BurstCompile]
		public static bool CheckDeliveryTargets(ref AssignData data, ref Entity orderEntity, ref WorkOrder order, ref EntityCommandBuffer ecb, out int serial)
		{
			// First, find an appropriate inventory for the destination
			var fromInventory = order.FromInventory;
			var toInventory = order.ToInventory;
			// Stays -1 unless the source comes from warehouses and outputs, whose search also
			// reports the stock serial and is handed usedSerials.
			serial = -1;

			// Only unset ends are searched; inventories already on the order are kept as they are.
			if (fromInventory == Entity.Null)
			{
				if (order.DeliveryFromType == NPCTaskDeliver.InventoryType.Shop)
				{
					fromInventory = Inventory.FindInventoryWithStock(order.Item, data.shopInventories, data.inventoryLookup.slots);
				}
				else if (order.DeliveryFromType == NPCTaskDeliver.InventoryType.Warehouse)
				{
					fromInventory = Inventory.FindInventoryWithStock(order.Item, data.warehouseInventories, data.inventoryLookup.slots);
				}
				else if (order.DeliveryFromType == NPCTaskDeliver.InventoryType.WarehouseAndOutputs)
				{
					fromInventory = Inventory.FindInventoryWithStock(order.Item, data.warehouseAndOutputsInventories, data.inventoryLookup.slots, out serial, data.usedSerials);
				}
			}
				
			// Only shop and warehouse destinations are searched; any other destination type stays
			// Null unless the order already names one.
			if (toInventory == Entity.Null)
			{
				if (order.DeliveryToType == NPCTaskDeliver.InventoryType.Shop)
				{
					toInventory = Inventory.FindInventoryWithSpace(order.Item, data.shopInventories, data.inventoryLookup);
				}
				else if (order.DeliveryToType == NPCTaskDeliver.InventoryType.Warehouse)
				{
					toInventory = Inventory.FindBestInventoryWithSpace(order.Item, data.warehouseInventories, data.inventoryLookup, data.random);
				}
			}

			// Failure notifies at most once per order, because IsNotified is written back through
			// the command buffer.
			if (fromInventory == Entity.Null || toInventory == Entity.Null)
			{
				if (!order.IsNotified)
				{
					// A missing ingredient is reported against the machine that owns the
					// destination, delayed by half a game hour.
					if ((order.DeliveryFromType == NPCTaskDeliver.InventoryType.Warehouse ||
						 order.DeliveryFromType == NPCTaskDeliver.InventoryType.WarehouseAndOutputs)
					    && order.Item.Type == InventoryUnitType.Ingredient
					    && toInventory != Entity.Null)
					{
						var inventoryHolder = data.inventoryLookup.holders[toInventory];
						GameEvent.Create(ecb, new EquipmentStatusChange()
						{
							Equipment = inventoryHolder.Owner,
							SetStatus = EquipmentStatusType.IngredientMissing,
							Item = order.Item,
							DelayTime = data.secondsPerGameHour / 2
						});
						order.IsNotified = true;
						ecb.SetComponent(orderEntity, order);
					}
				}

				// Potion deliveries from the warehouse into a shop inventory report an empty
				// cabinet only when no stock was found and the cabinet holds none of the item.
				if (!order.IsNotified)
				{
					if (order.DeliveryFromType == NPCTaskDeliver.InventoryType.Warehouse &&
					    data.shopInventories.Contains(toInventory) &&
					    order.Item.ItemType == InventoryItemType.Potion &&
					    fromInventory == Entity.Null)
					{
						var checkItem = order.Item;
						// Stock is checked for the non-crate form of the item.
						checkItem.IsCrate = false;

						var itemStock = Inventory.GetStock(data.inventoryLookup.slots[toInventory], checkItem);
						if (itemStock == 0)
						{
							var inventoryHolder = data.inventoryLookup.holders[toInventory];
							GameEvent.Create(ecb, new EquipmentStatusChange()
							{
								Equipment = inventoryHolder.Owner,
								SetStatus = EquipmentStatusType.CabinetOutOfPotions,
								Item = order.Item,
								DelayTime = data.secondsPerGameHour / 2
							});
							order.IsNotified = true;
							ecb.SetComponent(orderEntity, order);
						}
					}
				}

				return false;
			}
			else
			{
				// The resolved ends are saved on the order entity so later passes reuse them
				// instead of searching again.
				order.FromInventory = fromInventory;
				order.ToInventory = toInventory;

				ecb.SetComponent(orderEntity, order);

				// Workaround that exists because we can add an order for an inventory that doesn't exist as a Holder
				if (!data.inventoryLookup.holders.HasComponent(order.FromInventory) || !data.inventoryLookup.holders.HasComponent(order.ToInventory))
				{
					// Cancelled orders are excluded from orderQuery, so this order is not offered
					// again.
					ecb.AddComponent<WorkOrder.Cancel>(orderEntity);
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Gives a resolved delivery to the last free bot, or else to the nearest suitable worker;
		/// with neither, it returns without assigning and the order stays pending.
		/// </summary>
		[BurstCompile]
		public static void AssignDeliveryOrder(ref AssignData data, ref Entity orderEntity, ref WorkOrder order, int serial, ref EntityCommandBuffer ecb, bool tutorialStatus, bool tutorialDone)
		{
			// Inventory holders' owners give the physical start and end positions used for path
			// checks.
			Entity start = data.inventoryLookup.holders[order.FromInventory].Owner;
			float3 startPos = data.translations[start].Value;

			Entity end = data.inventoryLookup.holders[order.ToInventory].Owner;
			float3 endPos = data.translations[end].Value;

			Entity updatedOrderEntity;
			updatedOrderEntity = orderEntity;

			NativeList<Entity> candidateWorkers;

			Entity startRoom = Entity.Null;
			Entity endRoom = Entity.Null;

			// Owners outside any room leave their room as Null for the worker filter.
			if (data.roomContent.HasComponent(start))
			{
				startRoom = data.roomContent[start].Room;
			}
			if (data.roomContent.HasComponent(end))
			{
				endRoom = data.roomContent[end].Room;
			}

			Entity Selected;

			if (data.availableBots.Length > 0)
			{
				// Bots are taken from the end of the pool, and losing DeliveryBot.Available keeps
				// them out of availableBotQuery afterwards.
				Selected = data.availableBots[data.availableBots.Length - 1];
				data.availableBots.RemoveAt(data.availableBots.Length - 1);
				ecb.RemoveComponent<DeliveryBot.Available>(Selected);
			}
			else
			{
				// Workers are filtered by workerAssignments for the start and end rooms and
				// Greasing skill, then the nearest one that can reach both ends is chosen.
				candidateWorkers = data.workerAssignments.FilterWorkersWithSkill(data.availableWorkers, startRoom, endRoom, Worker.SkillType.Greasing);
				var candidateIndex = WorkManager.CheckWorkerPaths(data, candidateWorkers, startPos, endPos);
				if (candidateIndex == -1)
				{
					return;
				}

				Selected = candidateWorkers[candidateIndex];
				data.RemoveWorker(Selected);
			}

			// PreResolved tells the task that its inventories are already fixed.
			var task = new NPCTaskDeliver
			{
				State = NPCTaskDeliver.DeliveryState.PreResolved,
				FromType = order.DeliveryFromType,
				ToType = order.DeliveryToType,
				FromInventory = order.FromInventory,
				ToInventory = order.ToInventory,
				Machine = order.Machine,
				Item = order.Item
			};

			NPC.CreateTask(ecb, Selected, updatedOrderEntity, task);

			ecb.AddComponent(orderEntity, new WorkOrder.IsAssigned
			{
				Worker = Selected
			});

			// Been waiting for us
			if (order.IsNotified)
			{
				var inventoryHolder = data.inventoryLookup.holders[order.ToInventory];
				var status = data.equipmentStatus[inventoryHolder.Owner].Status;
				if (status == EquipmentStatusType.CabinetOutOfPotions)
				{
					GameEvent.Create(ecb, new EquipmentStatusChange()
					{
						Equipment = inventoryHolder.Owner,
						SetStatus = EquipmentStatusType.AllClear
					});

					order.IsNotified = false;
					ecb.SetComponent(orderEntity, order);
				}
				else
				{
					GameEvent.Create(ecb, new EquipmentStatusChange()
					{
						Equipment = inventoryHolder.Owner,
						SetStatus = EquipmentStatusType.IngredientNoLongerMissing,
						Item = order.Item
					});
				}
			}

			// A claimed serial is reserved for the rest of the pass; this order's buffer entry
			// records it, and other entries whose item carries the same serial are cancelled.
			if (serial > 0)
			{
				data.usedSerials.Add(serial);

				for (int i = 0; i < data.orderEntries.Length; i++)
				{
					var entry = data.orderEntries[i];
					bool match = entry.Item.Equals(order.Item);
					if (match && entry.Entity == orderEntity)
					{
						// If it's the same order, update the *buffer* entry to reflect this. We're not updating the order.

						entry.SerialNumber = serial;
						data.orderEntries[i] = entry;
					}
					else if (entry.Item.SerialNumber == serial)
					{
						ecb.AddComponent<WorkOrder.Cancel>(entry.Entity);
					}
				}
			}

			Debug.Log($"*** {data.gameTime} ASSIGNED ORDER {orderEntity} to {Selected}");
		}

		[BurstCompile]
		public static void AssignRoomConstructionOrder(ref AssignData data, ref Entity orderEntity, ref WorkOrder order, ref float3 targetPos, ref EntityCommandBuffer ecb)
		{
			// Workers only for this
			var index = WorkManager.CheckWorkerPaths(data, data.availableWorkers, targetPos, PathFinderFlags.ConstructionAccess);
			if (index == -1)
			{
				return;
			}

			var entity = data.availableWorkers[index];
			data.RemoveWorker(entity);

			var task = new WorkerTaskConstruct()
			{
				Target = order.Target
			};

			NPC.CreateTask(ecb, entity, orderEntity, task);

			ecb.AddComponent(orderEntity, new WorkOrder.IsAssigned { Worker = entity });

			Debug.Log($"*** {data.gameTime} ASSIGNED ORDER {orderEntity} to {entity}");
		}

		[BurstCompile]
		public static void AssignContentConstructionOrder(ref AssignData data, ref Entity orderEntity, ref WorkOrder order, ref float3 targetPos, ref Entity room, ref EntityCommandBuffer ecb)
		{
			// Workers only for this
			var index = WorkManager.CheckWorkerPathsWithFilter(data, data.availableWorkers, targetPos, room, PathFinderFlags.ConstructionAccess);
			if (index == -1)
			{
				return;
			}

			var entity = data.availableWorkers[index];
			data.RemoveWorker(entity);

			var task = new WorkerTaskConstruct()
			{
				Target = order.Target
			};

			NPC.CreateTask(ecb, entity, orderEntity, task);
			ecb.AddComponent(orderEntity, new WorkOrder.IsAssigned { Worker = entity });

			Debug.Log($"*** {data.gameTime} ASSIGNED ORDER {orderEntity} to {entity}");
		}
	}
}
