using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Jobs;
using Unity.Profiling;
using UnityEngine;
using Unity.Transforms;
using Unity.Burst;
using Unity.Assertions;
using UnityEngine.Assertions;
using UnityEngine.Serialization;
using BovineLabs.Event.Systems;

public partial class Inventory
{
	public struct BottlerInput : IComponentData
	{
	}

	public struct Initialized : IComponentData
	{
	}

	public struct InventoryRequestCompleted : IComponentData
	{
	}

	public struct MachineOutputInventory : IComponentData
	{
	}

	public struct Restockable : IComponentData
	{
	}

	public struct UpdateAutomaticFilter : IComponentData
	{
	}

	public struct WarehouseInventory : IComponentData
	{
	}

	// InitializeInventorySystem sets this at startup
	public static InventoryDatabase Database;

	// Inventories can have a LINKED FILTER.
	//
	// Filters define which items CAN BE PUT into the inventory. Without a filter,
	// all items are accepted into the inventory until it's full. With a filter,
	// you can only add items if the current filter settings allow it.
	//
	// If the filter is made with an ingredient (or potion) in mind, then we are
	// dealing with a "storage type" inventory, otherwise it is a "carry type".
	// Storage inventories can contain a lot of items that aren't suitable for the
	// carry types, they just don't make sense for that (e.g. non-processed
	// ingredients). Some big inventory types (e.g. chests or shelves) are
	// "dual-type", which means they take any kind of item into the inventory, no
	// filtering is applied. For these, the "LinkedFilter" will point to itself,
	// that is, its own inventory ID.
	//
	// Because of the above, only the following inventory types can be:
	//
	//  - Shop cabinet shelves
	//  - Shop storage chests
	//  - Warehouse cabinet shelves
	//  - Warehouse storage chests
	//  - Storage rack shelves
	//  - Magistra shelves, chests, [insert crucial big inventory types here]. The other tabs "inherit" the settings.
	//
	// Player inventory will ignore the linked filter.

	public static EntityQuery InventoryManagerQuery;

	// There are two types of inventories when it comes to filters:
	//
	//  - Inventories that store ITEMS, that is, both potions and mixtures (called "carry types").
	//  - Inventories that store CRATES, that is, items boxed as individual items or crates of 2+ items (called "storage types").
	//
	// (Crates containing mixtures look like items to all intents-and-purposes,
	// so they should be treated the same as mixtures.)
	//
	// The "carrier" types should only contain individual items or crates. You
	// cannot put the camera or any tool or anything else into a carrier, and they
	// can't accept raw ingredients or meat cuts. This way they can be used in all
	// areas where the player should carry x number of potions.
	//
	// The "storage" types should only contain ingredients. This way they can be
	// used for e.g. shop counters, merchant butchery table and ingredient
	// storages, where we don't want to put potions.
	//
	// The inventory types not listed above (e.g. "item shelves") accept all kind
	// of items.

	// =============================================================================
	// ADDING AND REMOVING ITEMS

	public static int AddItems(Entity inventory, InventoryUnit unit, int stackCount)
	{
		// Uses the default world's EntityManager, so this runs on the main thread only.
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		InventoryHolder inventoryComp = manager.GetComponentData<InventoryHolder>(inventory);
		DynamicBuffer<InventoryUnit> slots = manager.GetBuffer<InventoryUnit>(inventory);
		int numAdded = DoAddItems(ref inventoryComp, slots, unit, stackCount);
		if (numAdded > 0)
		{
			// The holder is a struct copy and must be written back for ChangedThisFrame to stick.
			// The slots buffer was already changed in place.
			manager.SetComponentData<InventoryHolder>(inventory, inventoryComp);
		}

		return numAdded;
	}

	// Add items to an inventory
	// Returns the number of items that were successfully added.
	public static int AddItems(EntityManager manager, Entity inventory,
		InventoryUnit unit, int stackCount)
	{
		InventoryHolder inventoryComp = manager.GetComponentData<InventoryHolder>(inventory);
		var slots = manager.GetBuffer<InventoryUnit>(inventory);
		int numAdded = DoAddItems(ref inventoryComp, slots, unit, stackCount);
		if (numAdded > 0)
		{
			manager.SetComponentData<InventoryHolder>(inventory, inventoryComp);
		}

		return numAdded;
	}

	public static int AddItems(
		ComponentDataFromEntity<InventoryHolder> inventoryFromEntity, BufferFromEntity<InventoryUnit> slotsFromEntity,
		Entity inventory, InventoryUnit unit, int stackCount)
	{
		InventoryHolder inventoryComp = inventoryFromEntity[inventory];
		int numAdded = DoAddItems(ref inventoryComp, slotsFromEntity[inventory], unit, stackCount);
		if (numAdded > 0)
		{
			inventoryFromEntity[inventory] = inventoryComp;
		}

		return numAdded;
	}

	internal static int DoAddItems(ref InventoryHolder inventory, DynamicBuffer<InventoryUnit> slots,
		InventoryUnit unit, int stackCount)
	{
		int origStackCount = stackCount;

		// Add main loop to ensure we cram every single item as stacked as possible.
		bool foundAnyMatches = true;
		// Every pass places at least one item, so the loop ends once everything is placed or no
		// stack with space and no free slot is left. Example: a slot with MaxStack 10 holding 7
		// takes 3 of 5, and the next pass puts the other 2 in a new slot if MaxSlots allows.
		while (stackCount > 0 && foundAnyMatches)
		{
			foundAnyMatches = false;

			int addedToStack = 0;
			// Look if there is an existing entry where we can add the unit++

			int index = FindSlotIndex(slots, unit, true);

			// If there's an existing slot, then we can just add to the stack and be done
			if (index != -1)
			{
				InventoryUnit existing = slots[index];
				int prevStackCount = existing.StackCount;
				existing.StackCount += stackCount;
				if (existing.MaxStack > 0)
				{
					// MaxStack 0 means unlimited, so the whole amount goes into this stack.
					existing.StackCount = math.min(existing.StackCount, existing.MaxStack);
				}

				slots[index] = existing;

				addedToStack = existing.StackCount - prevStackCount;
				stackCount -= addedToStack;
				foundAnyMatches = true;
			}
			// Existing slot not found, but can we just add one to the end? We can if we have an
			// unlimited slot inventory or if we have room for more slots.
			else if (inventory.MaxSlots == 0 || slots.Length < inventory.MaxSlots)
			{
				addedToStack =
					inventory.MaxSlotStack > 0 ? math.min(stackCount, inventory.MaxSlotStack) : stackCount;
				stackCount -= addedToStack;
				var toAdd = unit;
				toAdd.StackCount = addedToStack;
				if (inventory.MaxSlotStack > 0)
				{
					// New slots take the inventory's per-slot limit. With MaxSlotStack 0 the slot
					// keeps whatever MaxStack the given unit carries.
					toAdd.MaxStack = inventory.MaxSlotStack;
				}

				slots.Add(toAdd);
				foundAnyMatches = true;
			}
		}

		if (origStackCount != stackCount)
		{
			// Set only on a real change, which is why the wrappers write the holder back only when
			// something was added.
			inventory.ChangedThisFrame = true;
		}

		return origStackCount - stackCount;
	}

	public static int RemoveItems(Entity inventory, InventoryUnit unit, int stackCount)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		InventoryHolder inventoryComp = manager.GetComponentData<InventoryHolder>(inventory);
		DynamicBuffer<InventoryUnit> slots = manager.GetBuffer<InventoryUnit>(inventory);
		int numRemoved = DoRemoveItems(ref inventoryComp, slots, unit, stackCount);
		if (numRemoved > 0)
		{
			manager.SetComponentData<InventoryHolder>(inventory, inventoryComp);
		}

		return numRemoved;
	}

	public static int RemoveItems(
		ComponentDataFromEntity<InventoryHolder> inventoryFromEntity, BufferFromEntity<InventoryUnit> slotsFromEntity,
		Entity inventory, InventoryUnit unit, int stackCount)
	{
		InventoryHolder inventoryComp = inventoryFromEntity[inventory];
		int numRemoved = DoRemoveItems(ref inventoryComp, slotsFromEntity[inventory], unit, stackCount);
		if (numRemoved > 0)
		{
			inventoryFromEntity[inventory] = inventoryComp;
		}

		return numRemoved;
	}

	// Remove items from an inventory.
	// Returns the number of items that were successfully removed.
	internal static int DoRemoveItems(ref InventoryHolder inventory, DynamicBuffer<InventoryUnit> slots,
		InventoryUnit unit, int stackCount, bool checkSerial = false)
	{
		// Each pass searches on from the slot just handled, so matching slots are drained in
		// buffer order until stackCount is met. With checkSerial, a unit serial of 0 matches any
		// slot.
		int index = FindSlotIndex(slots, unit, false, 0, checkSerial);
		int stackLeft = stackCount;
		while (index != -1 && stackLeft > 0)
		{
			// Update index before we start modifying stuff
			int foundIndex = index + 1;

			// Found a spot to take the unit from
			InventoryUnit existing = slots[index];
			int thisRemove = math.min(stackLeft, existing.StackCount);
			// Slots left at zero by KeepEmptySlots still match. A zero removal is skipped here, so
			// the search moves past them instead of looping.
			if (thisRemove > 0)
			{
				existing.StackCount -= thisRemove;
				if (existing.StackCount <= 0 && !inventory.KeepEmptySlots)
				{
					// Slot became empty, but shouldn't remain empty.
					// First swap with the head, then remove from the end
					slots[index] = slots[slots.Length - 1];
					// The last slot now sits at the freed index, so slot order is not kept.
					// Removing index 0 of [A, B, A'] leaves [A', B], and index 0 is searched
					// again.
					slots.RemoveAt(slots.Length - 1);

					// Since we just replaced the head, we should re-check the same
					// slot.
					--foundIndex;
				}
				else
				{
					slots[index] = existing;
				}

				inventory.ChangedThisFrame = true;

				stackLeft -= thisRemove;
			}

			index = FindSlotIndex(slots, unit, false, foundIndex, checkSerial);
		}

		return stackCount - stackLeft;
	}

	public static void RemoveFromAllSlots(Entity inventory, int stackCount)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		InventoryHolder inventoryComp = manager.GetComponentData<InventoryHolder>(inventory);
		DynamicBuffer<InventoryUnit> slots = manager.GetBuffer<InventoryUnit>(inventory);
		DoRemoveFromAllSlots(ref inventoryComp, slots, stackCount);
		manager.SetComponentData<InventoryHolder>(inventory, inventoryComp);
	}

	public static void RemoveFromAllSlots(
		ComponentDataFromEntity<InventoryHolder> inventoryFromEntity, BufferFromEntity<InventoryUnit> slotsFromEntity,
		Entity inventory, int stackCount)
	{
		InventoryHolder inventoryComp = inventoryFromEntity[inventory];
		DoRemoveFromAllSlots(ref inventoryComp, slotsFromEntity[inventory], stackCount);
		inventoryFromEntity[inventory] = inventoryComp;
	}

	internal static void DoRemoveFromAllSlots(ref InventoryHolder inventory, DynamicBuffer<InventoryUnit> slots,
		int stackCount)
	{
		Debug.Log($"*** REMOVEALL {inventory.Id} {stackCount}");

		for (int i = 0; i < slots.Length; ++i)
		{
			InventoryUnit slot = slots[i];
			// Every slot loses the same amount and is clamped at zero. Emptied slots stay in the
			// buffer whatever KeepEmptySlots says. Example: stacks 5 and 2 minus 3 become 2 and 0.
			slot.StackCount -= stackCount;
			slot.StackCount = math.max(slot.StackCount, 0);
			slots[i] = slot;
		}

		// Set even when nothing changed, such as with an empty buffer or a count of 0, so the
		// wrappers always write back.
		inventory.ChangedThisFrame = true;
	}

	// Move items from one inventory to another
	// Returns the number of items that were successfully moved.
	public static int MoveItems(Entity fromInventory, Entity toInventory,
		InventoryUnit unit, int stackCount)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		InventoryHolder from = manager.GetComponentData<InventoryHolder>(fromInventory);
		DynamicBuffer<InventoryUnit> fromSlots = manager.GetBuffer<InventoryUnit>(fromInventory);
		InventoryHolder to = manager.GetComponentData<InventoryHolder>(toInventory);
		DynamicBuffer<InventoryUnit> toSlots = manager.GetBuffer<InventoryUnit>(toInventory);

		int numRemoved = DoMoveItems(ref from, ref to, fromSlots, toSlots, unit, stackCount);
		if (numRemoved > 0)
		{
			manager.SetComponentData<InventoryHolder>(fromInventory, from);
			manager.SetComponentData<InventoryHolder>(toInventory, to);
		}

		return numRemoved;
	}

	public static int MoveItems(
		ComponentDataFromEntity<InventoryHolder> inventoryFromEntity, BufferFromEntity<InventoryUnit> slotsFromEntity,
		Entity fromInventory, Entity toInventory,
		InventoryUnit unit, int stackCount)
	{
		InventoryHolder from = inventoryFromEntity[fromInventory];
		InventoryHolder to = inventoryFromEntity[toInventory];
		int numRemoved = DoMoveItems(ref from, ref to, slotsFromEntity[fromInventory], slotsFromEntity[toInventory],
			unit, stackCount);
		if (numRemoved > 0)
		{
			inventoryFromEntity[fromInventory] = from;
			inventoryFromEntity[toInventory] = to;
		}

		return numRemoved;
	}

	internal static int DoMoveItems(
		ref InventoryHolder fromInventory, ref InventoryHolder toInventory,
		DynamicBuffer<InventoryUnit> fromSlots, DynamicBuffer<InventoryUnit> toSlots,
		InventoryUnit unit, int stackCount, bool checkSerial = false)
	{
		bool removeOne = false;
		InventoryUnit unitToMove = unit;

		int index = FindSlotIndex(fromSlots, unitToMove, false, 0, checkSerial);
		if (index == -1)
		{
			return 0;
		}

		var existingFrom = fromSlots[index];

		if (unit.IsCrate && toInventory.UnboxCrates)
		{
			// We're trying to move a crate into an inventory that allows loose crates.
			// Expand the crate to individual items first.
			removeOne = true;
			unit.IsCrate = false;
			// Unboxing turns a crate count into an item count using the source slot's crate size.
			// Moving 2 crates of size 6 asks the target for 12 items.
			stackCount *= existingFrom.CrateSize;
		}

		// Without unboxing, the source slot itself is added, serial number and all, instead of the
		// requested unit.
		int numAdded = DoAddItems(ref toInventory, toSlots, removeOne ? unit : existingFrom, stackCount);
		if (numAdded > 0)
		{
			DoRemoveItems(ref fromInventory, fromSlots, existingFrom,
				removeOne ? (numAdded + existingFrom.CrateSize - 1) / existingFrom.CrateSize : numAdded, checkSerial);
		}

		return numAdded;
	}

	// =============================================================================
	// MAKING REQUESTS TO MOVE ITEMS
	//
	// These functions append a request to the inventory manager's request buffer.

	public static void AddRequest(Entity inventoryManager, EntityCommandBuffer ecb, InventoryRequest request)
	{
		// The append happens when the command buffer plays back, not now.
		ecb.AppendToBuffer<InventoryRequest>(inventoryManager, request);
	}

	public static void AddRequest(InventoryRequest request)
	{
		// GetSingletonEntity throws unless exactly one inventory manager exists. The request is
		// added immediately, on the main thread.
		var
			inventoryManager = InventoryManagerQuery
				.GetSingletonEntity();
		var requests = World.DefaultGameObjectInjectionWorld.EntityManager
			.GetBuffer<InventoryRequest>(inventoryManager);
		requests.Add(request);
	}

	// Create a new inventory entity for the given owner.
	public static (Entity, InventoryHolder) CreateInventory(Entity owner, bool isOpen, string debugName = "")
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		GameState gameState = GameManager.Instance.GetGameState();
		Entity inventoryEntity = manager.CreateEntity();
		// Id takes the game state's serial number, which is then advanced. The game state is
		// stored back below so the next inventory gets a new Id.
		var holder = new InventoryHolder
		{
			Id = gameState.SerialNumber++,
			Owner = owner,
		};
		manager.AddComponentData<InventoryHolder>(inventoryEntity, holder);
		if (isOpen)
		{
			manager.AddComponent<OpenInventory>(inventoryEntity);
		}

		manager.AddBuffer<InventoryUnit>(inventoryEntity);
		manager.AddComponentData(inventoryEntity, new DebugName() { Value = new FixedString64(debugName) });

		// The owner's LinkedEntityGroup gets the owner itself as an element, as Unity requires for
		// the root of a group.
		var linkedEntities = manager.AddBuffer<LinkedEntityGroup>(owner);
		linkedEntities.Add(new LinkedEntityGroup { Value = owner });

		GameManager.Instance.SetGameState(gameState);
		return (inventoryEntity, holder);
	}

	// =============================================================================
	// SYSTEM DOMAINNNNNN

	[UpdateInGroup(typeof(InitializationSystemGroup))]
	public class InitializeInventorySystem : SystemBase
	{
		// Cache ingredient Id -> group Id
		public NativeHashMap<Guid, Guid> IngredientGroupCache;

		public NativeHashMap<Guid, InventoryDatabaseEntry> InventorySKUDatabase;

		protected override void OnCreate()
		{
			RequireSingletonForUpdate<GameInitialized>();
			// InventoryManagerQuery is static and is used by AddRequest and the request systems,
			// so they rely on this system having been created.
			InventoryManagerQuery = GetEntityQuery(typeof(InventoryManager));
		}

		protected override void OnDestroy()
		{
			if (Database != null)
			{
				// The persistent maps are released here, at the end of this system's life.
				Database.Cleanup();
			}

			if (IngredientGroupCache.IsCreated) IngredientGroupCache.Dispose();
			if (InventorySKUDatabase.IsCreated) InventorySKUDatabase.Dispose();
		}

		protected override void OnUpdate()
		{
			// WithStructuralChanges is needed because buffers and components are added inside the
			// loop. WithNone<Initialized> makes this run once per manager entity.
			Entities
				.WithStructuralChanges()
				.WithNone<Inventory.Initialized>()
				.ForEach((Entity entity, in InventoryManager manager) =>
				{
					EntityManager.AddBuffer<InventoryRequest>(entity);

					// Initialize database
					Database = new InventoryDatabase();
					
					// Make system run only once per game run
					EntityManager.AddComponent(entity, typeof(Initialized));

					// The IsCreated checks keep a second manager entity from allocating the
					// persistent maps again.
					if (!IngredientGroupCache.IsCreated)
					{
						Debug.Log("INITIALIZE INVENTORY");
						var ings = global::Database.GetItems<Database.Ingredient>();
						IngredientGroupCache =
							new NativeHashMap<Guid, Guid>(ings.Count, Allocator.Persistent);
						foreach (var i in ings)
						{
							IngredientGroupCache.Add(i.Id, i.GroupId);
						}
					}

					if (!InventorySKUDatabase.IsCreated)
					{
						// This is only the starting capacity, and the map grows when full.
						const int DEFAULT_INVENTORY_SKU_DATABASE_CAPACITY = 1024;
						InventorySKUDatabase = new NativeHashMap<Guid, InventoryDatabaseEntry>(
							DEFAULT_INVENTORY_SKU_DATABASE_CAPACITY, Allocator.Persistent);
					}
				}).Run();
		}
	}

	/// <summary>
	/// Runs first in the group so cancellations are applied before ProcessInventoryRequestsSystem
	/// handles the same frame's queue.
	/// </summary>
	[UpdateInGroup(typeof(InventorySystemGroup), OrderFirst = true)]
	public class CancelInventoryRequestsSystem : SystemBase
	{
		EntityQuery _query;

		protected override void OnCreate()
		{
			// Initialized exists only once InitializeInventorySystem has added the request buffer,
			// so this never reads a missing buffer.
			RequireSingletonForUpdate<Inventory.Initialized>();
		}

		protected override void OnUpdate()
		{
			var buffer = EntityManager.GetBuffer<InventoryRequest>(InventoryManagerQuery.GetSingletonEntity());
			var ecb = new EntityCommandBuffer(Allocator.TempJob);
			Entities
				.WithName("Cancel_Inventory_Requests_System_Job")
				.WithStoreEntityQueryInField(ref _query)
				.WithBurst()
				.ForEach((Entity entity, ref CancelInventoryRequest request) =>
				{
					// Loop backward so we can safely remove elements
					for (int i = buffer.Length - 1; i >= 0; --i)
					{
						if (buffer[i].Owner == request.Owner)
						{
							buffer.RemoveAt(i);
						}
					}

					// Destroyed through the command buffer because ForEach cannot make structural
					// changes. Playback happens after the loop.
					ecb.DestroyEntity(entity);
				})
				.Run();

			ecb.Playback(EntityManager);
			ecb.Dispose();
		}
	}

	// Handle moving items into inventories
	[UpdateInGroup(typeof(InventorySystemGroup))]
	[UpdateAfter(typeof(CancelInventoryRequestsSystem))]
	public class ProcessInventoryRequestsSystem : SystemBase
	{
		protected override void OnCreate()
		{
			RequireSingletonForUpdate<Inventory.Initialized>();
		}

		protected override void OnUpdate()
		{
			var entity = InventoryManagerQuery.GetSingletonEntity();
			var buffer = EntityManager.GetBuffer<InventoryRequest>(entity);
			if (buffer.Length == 0) return;

			var inventories = GetComponentDataFromEntity<InventoryHolder>(false);
			var slotsFromEntity = GetBufferFromEntity<InventoryUnit>(false);

			var toRemoveFromQueue = new NativeList<int>(Allocator.Temp);

			EntityCommandBuffer ecb = new EntityCommandBuffer(Allocator.Temp);
			for (int i = 0; i < buffer.Length; ++i)
			{
				InventoryRequest item = buffer[i];

				// Requests whose source or target no longer has an InventoryHolder are dropped
				// without completing.
				if (!inventories.HasComponent(item.FromInventory) ||
				    !inventories.HasComponent(item.ToInventory))
				{
					toRemoveFromQueue.Add(i);
					continue;
				}

				InventoryHolder fromInv = inventories[item.FromInventory];
				InventoryHolder toInv = inventories[item.ToInventory];

				int numMoved = 0;

				if (item.CopyItem)
				{
					// Copying is capped by the source's current stock and leaves the source
					// untouched.
					int numInInventory = GetStock(slotsFromEntity[item.FromInventory], item.Unit);
					// Copy only
					numMoved = DoAddItems(ref toInv, slotsFromEntity[item.ToInventory],
						item.Unit, math.min(numInInventory, item.StackCount));
				}
				else
				{
					// Move items (remove and add)
					numMoved = DoMoveItems(ref fromInv, ref toInv,
						slotsFromEntity[item.FromInventory], slotsFromEntity[item.ToInventory],
						item.Unit, item.StackCount, true /* check serialnumber */);
				}

				// Only update inventories if changes were made
				if (numMoved > 0)
				{
					// Both holders are written back because a move sets ChangedThisFrame on both.
					inventories[item.FromInventory] = fromInv;
					inventories[item.ToInventory] = toInv;
				}

				// If the inventory didn't even have the stuff the player asked, we should just remove it from the queue.
				item.StackCount -= numMoved;
				// A partly met request stays queued with its reduced count and is retried next
				// frame. Only a fully met request marks its owner as completed.
				if (item.StackCount <= 0)
				{
					// Added through the command buffer because a structural change here would
					// invalidate the request buffer and lookups that the loop still uses.
					ecb.AddComponent<InventoryRequestCompleted>(item.Owner);
					Debug.Log("request completed");
					toRemoveFromQueue.Add(i);
				}
				else
				{
					buffer[i] = item;
				}
			}

			// Loop backwards over the request to make removing easy
			for (var i = toRemoveFromQueue.Length - 1; i >= 0; --i)
			{
				// Indices were collected in ascending order, so removing from the back keeps the
				// earlier ones valid.
				buffer.RemoveAt(toRemoveFromQueue[i]);
			}

			toRemoveFromQueue.Dispose();

			ecb.Playback(EntityManager);
			ecb.Dispose();
		}
	}

	/// <summary>
	/// Runs in the initialization group before the frame's simulation, so ChangedThisFrame reflects
	/// only changes made during the current frame.
	/// </summary>
	[UpdateInGroup((typeof(InitializationSystemGroup)))]
	public class ResetInventoryChangesSystem : SystemBase
	{
		protected override void OnUpdate()
		{
			Entities
				.WithName("Inventory_Reset_Stock_System")
				.ForEach((ref InventoryHolder inventory) =>
				{
					inventory.ChangedThisFrame = false;
				}).ScheduleParallel();
		}
	}

	// =============================================================================
	// INVENTORY UTILITY FUNCTIONS

	// Find the slot index of the unit.
	// Returns -1 if the unit is not found.
	public static int FindSlotIndex(DynamicBuffer<InventoryUnit> slots, InventoryUnit unit,
		bool withSpace = false, int startingIndex = 0, bool checkSerial = false)
	{
		for (var i = startingIndex; i < slots.Length; ++i)
		{
			if (slots[i].Equals(unit))
			{
				// MaxStack 0 counts as unlimited, so such a slot always has space.
				if (!withSpace || slots[i].MaxStack == 0 || slots[i].StackCount < slots[i].MaxStack)
				{
					// A unit serial number of 0 matches any slot serial.
					if (!checkSerial || unit.SerialNumber == 0 || unit.SerialNumber == slots[i].SerialNumber)
					{
						return i;
					}
				}
			}
		}

		return -1;
	}

	// Finds the first slot that has something in it.
	// Returns -1 if the inventory is entirely empty.
	public static int FindFirstNonEmptySlot(DynamicBuffer<InventoryUnit> slots)
	{
		for (var i = 0; i < slots.Length; ++i)
		{
			(InventoryUnit unit, int stock) = (slots[i], slots[i].StackCount);
			// Skips zero-count slots left by KeepEmptySlots or RemoveFromAllSlots.
			if (stock > 0)
			{
				return i;
			}
		}

		return -1;
	}

	// Count how many of the unit is in stock
	public static int GetStock(DynamicBuffer<InventoryUnit> slots, InventoryUnit unit)
	{
		int total = 0;
		for (var i = 0; i < slots.Length; ++i)
		{
			(InventoryUnit u, int stock) = (slots[i], slots[i].StackCount);
			// Serial numbers are ignored, and every matching slot counts.
			if (u.Equals(unit))
			{
				total += stock;
			}
		}

		return total;
	}

	// Total number of units in all slots of the inventory.
	public static int GetNumItems(DynamicBuffer<InventoryUnit> slots)
	{
		int stock = 0;

		for (int i = 0; i < slots.Length; ++i)
		{
			InventoryUnit u = slots[i];
			stock += u.StackCount;
		}

		return stock;
	}

	// Does the inventory have enough space to put in all the units
	public static bool HasEnoughSpace(InventoryHolder inventory, DynamicBuffer<InventoryUnit> slots,
		InventoryUnit unit)
	{
		// Any free slot counts as enough space, whatever the amount or MaxSlotStack.
		if (inventory.MaxSlots == 0 || slots.Length < inventory.MaxSlots)
		{
			// Unlimited slots means unlimited space.
			return true;
		}

		int numToFit = unit.StackCount;

		for (int i = 0; i < slots.Length; ++i)
		{
			if (slots[i].Equals(unit))
			{
				if (slots[i].MaxStack == 0)
				{
					// Unlimited stack size means we always have room here.
					return true;
				}

				// Free room is summed over all matching slots. Needing 5 with matching slots that
				// have room for 2 and 3 returns true.
				numToFit -= slots[i].MaxStack - slots[i].StackCount;

				if (numToFit <= 0)
				{
					// This stack now has room.
					return true;
				}
			}
		}

		return false;
	}

	// How many free in the same stack (capped at max stack)
	// -1 means unlimited amount fits in the stack until it runs out of slots.
	public static int GetSlotFreeCount(InventoryHolder inventory, DynamicBuffer<InventoryUnit> slots,
		InventoryUnit unit)
	{
		// Only the first matching slot is looked at. A result of 0 means either no match or a full
		// first match.
		for (int i = 0; i < slots.Length; ++i)
		{
			if (slots[i].Equals(unit))
			{
				if (slots[i].MaxStack <= 0)
				{
					// Unlimited stack
					return -1;
				}

				return slots[i].MaxStack - slots[i].StackCount;
			}
		}

		return 0;
	}

	// Is the matching slot filled with stock and at max stock capacity?
	// If the slot isn't stockable (max stack == 0) then this function will return false.
	public static bool IsSlotFull(InventoryHolder inventory, DynamicBuffer<InventoryUnit> slots,
		InventoryUnit unit)
	{
		// Uses the first matching slot, even when another matching slot still has room.
		int slot = FindSlotIndex(slots, unit);
		if (slot == -1)
		{
			return false;
		}

		if (slots[slot].MaxStack == 0)
		{
			// Unlimited stack can never be full
			return false;
		}

		return slots[slot].StackCount >= slots[slot].MaxStack;
	}

	// Given a NativeArray of inventory entities with their respective buffers, find the first inventory
	// that has at least 1 of the item given.
	public static Entity FindInventoryWithStock(InventoryUnit unit,
		NativeArray<Entity> inventoryEntities, BufferFromEntity<InventoryUnit> inventories)
	{
		for (int i = 0; i < inventoryEntities.Length; ++i)
		{
			Entity inventoryEntity = inventoryEntities[i];
			if (Inventory.GetStock(inventories[inventoryEntity], unit) > 0)
			{
				return inventoryEntity;
			}
		}

		return Entity.Null;
	}

	// Given a NativeArray of inventory entities with their respective buffers, find the first inventory
	// that has at least 1 of the item given. Also provides the serialnumber of the
	// unit found. It will exclude usedSerials.
	public static Entity FindInventoryWithStock(InventoryUnit unit,
		NativeArray<Entity> inventoryEntities, BufferFromEntity<InventoryUnit> inventories,
		out int serial, NativeHashSet<int> usedSerials)
	{
		serial = -1;
		for (int i = 0; i < inventoryEntities.Length; ++i)
		{
			Entity inventoryEntity = inventoryEntities[i];
			int stock = 0;
			var slots = inventories[inventoryEntity];
			for (int j = 0; j < slots.Length; ++j)
			{
				// Per inventory, only the first matching slot with an unused serial is considered.
				// If that slot is empty, the inventory is skipped.
				if (slots[j].Equals(unit) && !usedSerials.Contains(slots[j].SerialNumber))
				{
					stock = slots[j].StackCount;
					serial = slots[j].SerialNumber;
					break;
				}
			}

			if (stock > 0)
			{
				return inventoryEntity;
			}
		}

		return Entity.Null;
	}
	
	// Given a NativeArray of inventory entities with their respective buffers, find an inventory
	// that can contain the given unit. Bail with null if no suitable inventories could be found.
	public static Entity FindInventoryWithSpace(InventoryUnit unit, NativeArray<Entity> inventoryEntities, Inventory.LookupData data)
	{
		Inventory.FilterType filterType = Inventory.FilterType.None;
		var ingredientGroupId = new Guid();
		if (unit.Type == InventoryUnitType.Ingredient)
		{
			filterType = unit.Processes.Value == 0 ? FilterType.RawIngredient : FilterType.ProcessedIngredient;
			// The item must be in the ingredient group cache, since NativeHashMap's indexer throws
			// for a missing key.
			ingredientGroupId = data.ingredientGroups[unit.ItemId];
		}
		else if (unit.Type == InventoryUnitType.Item)
		{
			if (unit.ItemType == InventoryItemType.Mixture)
			{
				filterType = FilterType.PotionMixture;
			}
			else if (unit.ItemType == InventoryItemType.Potion)
			{
				filterType = FilterType.PotionCrate;
			}
		}

		for (int i = 0; i < inventoryEntities.Length; ++i)
		{
			Entity inventoryEntity = inventoryEntities[i];
			DynamicBuffer<InventoryUnit> slots = data.slots[inventoryEntity];

			if (!IsItemAllowed(unit, filterType, ingredientGroupId, inventoryEntity, data))
			{
				// This storage doesn't support this item
				continue;
			}

			for (int j = 0; j < slots.Length; ++j)
			{
				// An existing stack qualifies only if the whole unit.StackCount fits into it.
				if (slots[j].Equals(unit) && (slots[j].MaxStack == 0 ||
				                              slots[j].StackCount + unit.StackCount <= slots[j].MaxStack))
				{
					return inventoryEntity; // Stock with space found
				}
			}

			// With no stack to join, any free slot makes the inventory acceptable.
			if (data.holders[inventoryEntity].MaxSlots == 0 || // Unlimited slots
			    slots.Length < data.holders[inventoryEntity].MaxSlots) // Unused slots left
			{
				// no suitable slots found, return first free slot
				return inventoryEntity;
			}
		}

		return Entity.Null;
	}

	/// <summary>
	/// random is a struct passed by value, so the caller's generator does not advance, and the same
	/// Random gives the same pick on every call.
	/// </summary>
	public static Entity FindBestInventoryWithSpace(InventoryUnit unit, NativeArray<Entity> inventoryEntities, Inventory.LookupData data, Unity.Mathematics.Random random)
	{
		if (inventoryEntities.Length == 0)
		{
			return Entity.Null;
		}

		// Figure out what type of filter areas we can go through
		FilterType filterType = GetFilterType(unit, data, out var ingredientGroupId);

		// We're iterating through the inventories, looking for the one that has as many
		// of this item as possible.
		// CAPACITY: Constant malloc
		var bestInventory = new NativeList<InventoryComparison>(128, Allocator.Temp);
		int numInventoriesWaitingForPallet = 0;
		for (int i = 0; i < inventoryEntities.Length; ++i)
		{
			Entity inventoryEntity = inventoryEntities[i];
			DynamicBuffer<InventoryUnit> slots = data.slots[inventoryEntity];

			if (!IsItemAllowed(unit, filterType, ingredientGroupId, inventoryEntity, data))
			{
				// This storage doesn't support this item
				continue;
			}

			int stock = 0;
			for (int j = 0; j < slots.Length; ++j)
			{
				if (slots[j].Equals(unit))
				{
					stock += slots[j].StackCount;
				}
			}

			// Only inventories with a free slot are candidates, even when they already hold the
			// unit in stacks with room.
			if (data.holders[inventoryEntity].MaxSlots == 0 || // Unlimited slots
			    slots.Length < data.holders[inventoryEntity].MaxSlots) // Unused slots left
			{
				var comparison = new InventoryComparison()
				{
					inventory = inventoryEntity,
					numExistingUnits = stock,
				};
				
				// Counts as loading a pallet only when the inventory also carries a Filter buffer.
				if (data.isLoadingPallet.HasComponent(inventoryEntity) && data.filters.HasComponent(inventoryEntity))
				{
					numInventoriesWaitingForPallet++;
					comparison.isLoadingPallet = true;
				}
				
				bestInventory.Add(comparison);
			}
		}
		
		if (bestInventory.Length == 0)
		{
			return Entity.Null;
		}
		
		// Sorted by the most existing units first. On a tie, inventories not loading a pallet come
		// first.
		bestInventory.Sort(new InventoryComparer());

		// Take randomly among the best inventories
		var numBestInventories = 1;
		var currentHighestMatch = bestInventory[0].numExistingUnits;
		var bestMatchingPalletState = bestInventory[0].isLoadingPallet;
		// Counts the leading run with the same unit count and pallet state. Counts 5, 5, 5
		// (pallet), 2 pick randomly between the first two.
		while (numBestInventories < bestInventory.Length &&
		       bestMatchingPalletState == bestInventory[numBestInventories].isLoadingPallet &&
		       bestInventory[numBestInventories].numExistingUnits == currentHighestMatch)
		{
			numBestInventories++;
		}
		
		var randomInventoryIndex = random.NextInt(0, numBestInventories);

		return bestInventory[randomInventoryIndex].inventory;
	}

	public struct InventoryComparer : IComparer<InventoryComparison>
	{
		public int Compare(InventoryComparison a, InventoryComparison b)
		{
			if (a.numExistingUnits == b.numExistingUnits)
			{
				// false sorts before true, so inventories not loading a pallet win ties.
				return a.isLoadingPallet.CompareTo(b.isLoadingPallet);
			}
			
			return b.numExistingUnits.CompareTo(a.numExistingUnits);
		}
	}

	public static FilterType GetFilterType(InventoryUnit unit, Inventory.LookupData data, out Guid ingredientGroupId)
	{
		FilterType filterType = Inventory.FilterType.None;
		ingredientGroupId = new Guid();
		if (unit.Type == InventoryUnitType.Ingredient)
		{
			filterType = unit.Processes.Value == 0 ? FilterType.RawIngredient : FilterType.ProcessedIngredient;
			ingredientGroupId = data.ingredientGroups[unit.ItemId];
		}
		else if (unit.Type == InventoryUnitType.Item)
		{
			if (unit.ItemType == InventoryItemType.Mixture)
			{
				filterType = FilterType.PotionMixture;
			}
			else if (unit.ItemType == InventoryItemType.Potion)
			{
				filterType = FilterType.PotionCrate;
			}
		}

		return filterType;
	}

	// Check to see if the inventory accepts the unit by checking its filter settings.
	public static bool IsItemAllowed(InventoryUnit unit, FilterType filterType,
		Guid ingredientGroupId, Entity inventory, Inventory.LookupData data)
	{
		// An inventory with no LinkedFilter is checked against its own filter buffer.
		Entity filterEntity = data.holders[inventory].LinkedFilter != Entity.Null
			? data.holders[inventory].LinkedFilter
			: inventory;

		// With no filter buffer, or no entry for this type and ingredient group, everything is
		// allowed.
		if (data.filters.HasComponent(filterEntity))
		{
			var filterBuf = data.filters[filterEntity];
			int idx = Inventory.Filter.FindIndex(filterBuf, filterType, ingredientGroupId);
			if (idx != -1)
			{
				var filter = filterBuf[idx];
				// An entry without an item list denies everything of its type.
				if (filter.ItemIds == Entity.Null)
				{
					// Nothing is allowed at all
					return false;
				}

				var bufflist = data.filterIds[filter.ItemIds];
				bool itemFound = false;
				foreach (var ident in bufflist)
				{
					if (ident.Id == unit.ItemId)
					{
						// Processed ingredients must also match the processes bits exactly, while
						// other types match on the id alone. An empty list denies everything.
						if (filterType != FilterType.ProcessedIngredient ||
						    ident.Processes.Value == unit.Processes.Value)
						{
							itemFound = true;
							break;
						}
					}
				}

				if (!itemFound)
				{
					return false;
				}
			}
		}

		return true;
	}

	public static HashSet<Guid> GetIngredientsInStock()
	{
		var result = new HashSet<Guid>();

		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>()
			.warehouseInventoriesQuery;
		// Needs the NPCDeliverItems system to exist. The TempJob array is disposed before
		// returning.
		var wareHouses = query.ToEntityArray(Allocator.TempJob);

		foreach (var warehouse in wareHouses)
		{
			var slots = manager.GetBuffer<InventoryUnit>(warehouse);
			foreach (var slot in slots)
			{
				if (slot.StackCount <= 0) continue;
				if (slot.Type != InventoryUnitType.Ingredient) continue;
				result.Add(slot.ItemId);
			}
		}

		wareHouses.Dispose();
		return result;
	}

	// Find how many individual units there is in all warehouses
	public static int GetNumUnitsInStock(InventoryUnit unit)
	{
		var query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>()
			.warehouseInventoriesQuery;
		var wareHouses = query.ToEntityArray(Allocator.TempJob);
		int result = GetNumUnitsInInventories(unit, wareHouses);
		wareHouses.Dispose();
		return result;
	}

	public static int GetNumUnitsInShopCabinets(InventoryUnit unit)
	{
		var query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>()
			.shopInventoriesQuery;
		var shopCabinets = query.ToEntityArray(Allocator.TempJob);
		int result = GetNumUnitsInInventories(unit, shopCabinets);
		shopCabinets.Dispose();
		return result;
	}

	public static int GetNumUnitsInInventories(InventoryUnit unit, NativeArray<Entity> inventories)
	{
		int result = 0;

		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;

		foreach (var inventory in inventories)
		{
			var slots = manager.GetBuffer<InventoryUnit>(inventory);
			foreach (var slot in slots)
			{
				if (slot.StackCount <= 0) continue;
				if (!slot.Equals(unit)) continue;
				result += slot.StackCount;
			}
		}

		return result;
	}

	public static int GetNumUnitsInInventories(
		InventoryUnit unit,
		NativeArray<Entity> inventories,
		BufferFromEntity<InventoryUnit> slotsFromEntity)
	{
		int result = 0;

		foreach (var inventory in inventories)
		{
			var slots = slotsFromEntity[inventory];
			foreach (var slot in slots)
			{
				if (slot.StackCount <= 0) continue;
				if (!slot.Equals(unit)) continue;
				result += slot.StackCount;
			}
		}

		return result;
	}

	// The inventories the workers carry, in a new array that the caller disposes.
	public static NativeArray<Entity> GetWorkerInventoryEntities(Allocator allocator)
	{
		var workerQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
		var states = workerQuery.ToComponentDataArray<NPC.State>(Allocator.Temp);
		// The caller owns the result and must dispose it. It holds one entry per worker, in query
		// order.
		var result = new NativeArray<Entity>(states.Length, allocator);
		for (int i = 0; i < states.Length; i++)
		{
			result[i] = states[i].Inventory;
		}
		states.Dispose();
		return result;
	}

	public static void DeleteItemsFromWarehouse(
		List<InventoryUnit> items,
		int amount)
	{
		NPCDeliverItems.DeliveryData deliveryData = new();
		World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>()
			.GetDeliveryData(ref deliveryData);

		var remainingForItem = new Dictionary<InventoryUnit, int>();
		foreach (var item in items)
		{
			// Duplicate units in items make Dictionary.Add throw. Each value counts how many have
			// been removed so far.
			remainingForItem.Add(item, 0);
		}

		foreach (var warehouse in deliveryData.warehouseInventories)
		{
			var completeAccountings = 0;
			foreach (var item in items)
			{
				if (remainingForItem[item] >= amount)
				{
					// We've already reached the necessary amount for this item and can thus
					// skip all further operations for it, bumping up the count of "complete"
					// items
					completeAccountings++;
					continue;
				}

				// Asks only for what is still missing, so warehouses are drained in the order
				// given until each item reaches amount.
				var amountRemoved = RemoveItems(deliveryData.inventoryLookup.holders,
					deliveryData.inventoryLookup.slots,
					warehouse, item, amount - remainingForItem[item]);
				remainingForItem[item] += amountRemoved;

				if (remainingForItem[item] >= amount)
				{
					completeAccountings++;
				}
			}

			// If we had complete accounting for all items we can simply break the loop entirely
			if (completeAccountings >= items.Count)
			{
				break;
			}
		}

		deliveryData.Dispose();
	}

	// =============================================================================
	// DATAAAAAAA

	public enum FilterType
	{
		None,
		PotionMixture,
		PotionCrate,
		RawIngredient,
		ProcessedIngredient,
	}

	// Filter is a component on inventories that have a PAIRED FILTER.
	//
	// Inventories that have a linked filter will only accept a limited number of and type of
	// items, i.e. tools and all raw material inventories. The object's falter determines which
	// items are allowed into that inventory.
	public struct Filter : IBufferElementData
	{
		public FilterType Type;

		// Not used in INVENTORY_FILTER_POTION_MIXTURE or INVENTORY_FILTER_POTION_CRATE
		// This is used to dermine which ingredient was used to determine this filter.
		[Unity.Properties.DontCreatePropertyAttribute]
		public Guid IngredientGroupId;

		// (nullable) Contains all the items for:
		//
		//  - INVENTORY_FILTER_POTION_MIXTURE
		//  - INVENTORY_FILTER_POTION_CRATE
		//  - INVENTORY_FILTER_RAW_INGREDIENT
		//  - INVENTORY_FILTER_PROCESSED_INGREDIENT

		public Entity ItemIds;

		// Every time we create or change the ingredient/potion of an inventory we MUST first clear all filters.
		// Other systems may use the filter for their own game logic purposes.
		public static void Clear(Entity storageEntity)
		{
			var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
			// Filters are read and written only on the storage's first inventory.
			var inventoryEntity = manager.GetBuffer<InventoryEntities>(storageEntity)[0].Value;
			if (!manager.HasComponent<Filter>(inventoryEntity))
			{
				manager.AddBuffer<Filter>(inventoryEntity);
				return;
			}

			var ecb = new EntityCommandBuffer(Allocator.Temp);

			var filters = manager.GetBuffer<Filter>(inventoryEntity);
			foreach (var filter in filters)
			{
				if (filter.ItemIds == Entity.Null) continue;
				RemoveItemIds(manager, inventoryEntity, filter.ItemIds, ecb);
			}

			// Cleared before playback, because destroying entities is a structural change that
			// invalidates this buffer handle.
			filters.Clear();
			ecb.Playback(manager);
			ecb.Dispose();

			filters = manager.GetBuffer<Filter>(inventoryEntity);
		}

		public static void AllowAll(Entity storageEntity, FilterType type, Guid ingredientGroupId)
		{
			var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
			var inventoryEntity = manager.GetBuffer<InventoryEntities>(storageEntity)[0].Value;
			if (!manager.HasComponent<Filter>(inventoryEntity))
			{
				manager.AddBuffer<Filter>(inventoryEntity);
			}

			var filters = manager.GetBuffer<Filter>(inventoryEntity);

			// If this filter already exists, we remove it. The absense of item-wise filters for
			// this type+ingredient means we're allowing everything.
			var index = FindIndex(filters, type, ingredientGroupId);
			if (index != -1)
			{
				Filter filter = filters[index];
				// The entry is removed before RemoveItemIds, which destroys the entity at once and
				// invalidates the filters handle. With no entry left, everything of this type is
				// allowed.
				filters.RemoveAt(index);
				if (filter.ItemIds != Entity.Null)
				{
					RemoveItemIds(manager, inventoryEntity, filter.ItemIds, default);
				}
			}
		}

		public static void DenyAll(Entity storageEntity, FilterType type, Guid ingredientGroupId)
		{
			var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
			var inventoryEntity = manager.GetBuffer<InventoryEntities>(storageEntity)[0].Value;
			if (!manager.HasComponent<Filter>(inventoryEntity))
			{
				manager.AddBuffer<Filter>(inventoryEntity);
			}
			
			var filters = manager.GetBuffer<Filter>(inventoryEntity);

			// If this filter already exists, we only need to remove the allowed items
			// and leave the filter open to use to add items to it.
			var index = FindIndex(filters, type, ingredientGroupId);
			if (index != -1)
			{
				Filter filter = filters[index];
				if (filter.ItemIds != Entity.Null)
				{
					RemoveItemIds(manager, inventoryEntity, filter.ItemIds, default);
					// Fetched again because the immediate destroy invalidated the earlier handle.
					filters = manager.GetBuffer<Filter>(inventoryEntity);
					filter.ItemIds = Entity.Null;
					filters[index] = filter;
				}
			}
			else
			{
				// A new entry has a null ItemIds, which denies everything of this type.
				filters.Add(new Filter
				{
					Type = type,
					IngredientGroupId = ingredientGroupId,
				});
			}
		}

		public static void AllowList(Entity storageEntity, FilterType type, Guid ingredientGroupId,
			IEnumerable<InventoryUnit> items)
		{
			var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
			var inventories = manager.GetBuffer<InventoryEntities>(storageEntity);
			var inventoryEntity = inventories[0].Value;
			if (!manager.HasComponent<Filter>(inventoryEntity))
			{
				manager.AddBuffer<Filter>(inventoryEntity);
			}
			
			var filter = new Filter
			{
				Type = type,
				IngredientGroupId = ingredientGroupId,
			};

			var filters = manager.GetBuffer<Filter>(inventoryEntity);

			// Check if there is an existing ItemIds buffer that we can re-use and just clear.
			var index = FindIndex(filters, type, ingredientGroupId);
			if (index != -1)
			{
				filter = filters[index];
			}

			var ecb = new EntityCommandBuffer(Allocator.TempJob);
			DynamicBuffer<FilterId> filterBuff;
			if (filter.ItemIds != Entity.Null)
			{
				filterBuff = manager.GetBuffer<FilterId>(filter.ItemIds);
				// The old ids are cleared now, and the new ones are appended when the command
				// buffer plays back below.
				filterBuff.Clear();
			}
			else
			{
				filter.ItemIds = manager.CreateEntity();

				ecb.AddComponent(filter.ItemIds,
					new DebugName()
						{ Value = new FixedString64($"Inventory filter ({inventoryEntity})") });
				
				filterBuff = ecb.AddBuffer<FilterId>(filter.ItemIds);

				// Link the item id entity to the inventory so they get destroyed together
				if (!manager.HasComponent<LinkedEntityGroup>(inventoryEntity))
				{
					// The group's first element must be the root entity itself, so the inventory
					// is added before its filter entity.
					ecb.AddBuffer<LinkedEntityGroup>(inventoryEntity);
					ecb.AppendToBuffer(inventoryEntity, new LinkedEntityGroup { Value = inventoryEntity });
				}

				// Linked so that destroying the inventory also destroys this id list.
				ecb.AppendToBuffer(inventoryEntity, new LinkedEntityGroup { Value = filter.ItemIds });
			}

			foreach (var item in items)
			{
				// An empty items list leaves an empty id list, which denies every item of this
				// type.
				ecb.AppendToBuffer(filter.ItemIds, new FilterId
				{
					Id = item.ItemId,
					Processes = item.Processes
				});
			}
			
			ecb.Playback(manager);
			ecb.Dispose();

			// Playback is a structural change, so the buffer must be fetched again before the
			// entry is written.
			filters = manager.GetBuffer<Filter>(inventoryEntity);
			
			if (index == -1)
			{
				filters.Add(filter);
			}
			else
			{
				filters[index] = filter;
			}
		}

		public static int FindIndex(DynamicBuffer<Filter> filterBuf, FilterType type,
			Guid ingredientGroupId)
		{
			for (int i = 0; i < filterBuf.Length; ++i)
			{
				var existing = filterBuf[i];
				if (existing.Type != type)
				{
					continue;
				}

				if (existing.Type != FilterType.RawIngredient &&
				    existing.Type != FilterType.ProcessedIngredient)
				{
					// Potion filters ignore the ingredient group, so the first entry of the type
					// matches.
					return i; // potion type filter; it's always the same regardless
				}

				// Check the ingredient group to make sure it's the one we want
				if (existing.IngredientGroupId != ingredientGroupId)
				{
					continue;
				}

				return i;
			}

			return -1;
		}

		public static void RemoveItemIds(EntityManager manager, Entity inventoryEntity, Entity itemEntity,
			EntityCommandBuffer ecb)
		{
			var linkedEntities = manager.GetBuffer<LinkedEntityGroup>(inventoryEntity);
			for (int i = 0; i < linkedEntities.Length; ++i)
			{
				if (linkedEntities[i].Value == itemEntity)
				{
					// The link is removed first so the group never refers to a destroyed entity.
					linkedEntities.RemoveAt(i);
					break;
				}
			}

			// A default command buffer is not created, so callers passing default get an immediate
			// destroy, which invalidates any buffers they fetched earlier.
			if (ecb.IsCreated)
			{
				ecb.DestroyEntity(itemEntity);
			}
			else
			{
				manager.DestroyEntity(itemEntity);
			}
		}
	}

	// Filter to which items the inventory should accept.
	public struct FilterId : IBufferElementData
	{
		// What item is allowed or denied
		[Unity.Properties.DontCreatePropertyAttribute]
		public Guid Id;

		// Only used for denying ingredient ids, i.e. when raw ingredients are
		// not allowed.
		[Unity.Properties.DontCreatePropertyAttribute]
		public Unity.Collections.BitField32 Processes;
	}

	public enum AutomaticFilterType
	{
		None,
		RoomContent, // Filter content from all currently in-stock ingredients in given room, if none, NOTHING
		AdjacentContent, // Filter content from all currently in-stock ingredients in given room, if none, ALL
	}

	public struct AutomaticFilter : IComponentData
	{
		public AutomaticFilterType Type;

		public int Version; // Incremented for each time the filter needs an update
	}

	// Request to cancel all pending inventory requests of the given owner.
	public struct CancelInventoryRequest : IComponentData
	{
		public Entity Owner;
	}

	// We use this as a means to tag that the shopper is in a certain state (cooldown !
	// inCooldown) or that there needs to be a change happening on the shop inventory.
	// (e.g. wares just changed).
	public struct ShopInventory : IComponentData
	{
		[Flags]
		public enum PurchaseFlags
		{
			None = 0,
			Hot = 1 << 0,
			Superior = 1 << 1,
			TooExpensive = 1 << 2,
			WrongPriceSegment = 1 << 3,
		}

		public float LastPurchaseTime;
		public PurchaseFlags LastPurchaseFlags;
	}

	public struct InventoryComparison
	{
		public Entity inventory;
		public int numExistingUnits;
		public bool isLoadingPallet;
	}

	// The inventory entities belonging to a storage entity.
	public struct InventoryEntities : IBufferElementData
	{
		public Entity Value;
	}

	public struct InventoryHolder : IComponentData
	{
		/// <summary>
		/// Taken from the game state's serial number in CreateInventory.
		/// </summary>
		public int Id; // unique identifier
		public Entity Owner;

		// If true, the inventory will not remove slots when an InventoryUnit is removed from a slot.
		// This will leave empty slots in its stead.
		// Use with caution, this should be used with very few instances of inventory buffers, as it has
		// potential to clog up the buffer with "stale" slots if not maintained.
		//
		// Don't set MaxSlots too high on an inventory with this property, since all slots will gradually
		// fill up with stale slots, and the choices will be limited.
		public bool KeepEmptySlots;

		// Maximum number of slots in this inventory.
		// 0 = unlimited.
		public int MaxSlots;

		// Maximum amount of the same unit in a single slot
		// 0 = unlimited.
		public int MaxSlotStack;

		// If true, if we add a crate unit to this inventory we will unbox the crates too individual units.
		public bool UnboxCrates;
		/// <summary>
		/// Entity.Null means the inventory's own filter buffer is used.
		/// </summary>
		public Entity LinkedFilter;

		// If this inventory got its contents changed this frame, this will be true.
		public bool ChangedThisFrame;
	}

	// A request to move (or copy) units from one inventory to another.
	public struct InventoryRequest : IBufferElementData
	{
		public Entity FromInventory;
		public Entity ToInventory;
		public InventoryUnit Unit;
		public int StackCount;
		public Entity Owner;
		public bool CopyItem;
	}

	public struct LookupData
	{
		public BufferFromEntity<InventoryUnit> slots;
		public ComponentDataFromEntity<InventoryHolder> holders;
		[ReadOnly]
		public ComponentDataFromEntity<LoadingPallet> isLoadingPallet;
		[ReadOnly]
		public BufferFromEntity<Filter> filters;
		[ReadOnly]
		public BufferFromEntity<FilterId> filterIds;
		[ReadOnly]
		public NativeHashMap<Guid, Guid> ingredientGroups;

		// The inventory lookups as seen from the given system, for use inside its jobs.
		public static LookupData Create(ComponentSystemBase system, bool isReadOnly = false)
		{
			// isReadOnly only affects slots and holders, and the other lookups are always
			// read-only. ingredientGroups is owned and disposed by InitializeInventorySystem and
			// is not created until that system has run.
			return new LookupData
			{
				slots = system.GetBufferFromEntity<InventoryUnit>(isReadOnly),
				holders = system.GetComponentDataFromEntity<InventoryHolder>(isReadOnly),
				isLoadingPallet = system.GetComponentDataFromEntity<LoadingPallet>(true),
				filters = system.GetBufferFromEntity<Filter>(true),
				filterIds = system.GetBufferFromEntity<FilterId>(true),
				ingredientGroups = system.World.GetExistingSystem<InitializeInventorySystem>().IngredientGroupCache
			};
		}
	}
}
