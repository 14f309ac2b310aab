/*
 * Turns shop purchases into timed fame and then recomputes fame for every customer group and every
 * potion category. ProcessFameEvents runs first and appends a Sales FameEntry to the game state's
 * FameEntry buffer for each purchase made by a known customer group. UpdateFame runs after it and
 * ages and expires those entries. It adds up global fame from placed room content and from entries
 * without a group, and keeps per-group fame from VIP base fame, other entries and capped sales
 * fame. It writes each client group's Fame as a 0–1 fraction and each potion category's fame on a
 * 0–100 scale. VIP base fame per tier is filled from config at game initialization, and reputation
 * tiers are re-read from Dialogue System variables after every load.
 */
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

[UpdateAfter(typeof(PlanningSystemGroup))]
[UpdateInGroup(typeof(GameSimulationGroup))]
public partial class ProcessFameEvents : SystemBase
{
	protected override void OnCreate()
	{
		RequireSingletonForUpdate<GameInitialized>();
	}

	protected override void OnUpdate()
	{
		// Every potion sold this frame makes the buyer's customer group think better of the shop for a while
		DynamicBuffer<FameEntry> fameEntries = GetBuffer<FameEntry>(GetSingletonEntity<GameState>());
		// The duration is configured in days and converted to seconds, the same unit UpdateFame
		// subtracts each tick.
		float saleFame = GameManager.Config.fame.potionSaleFameBonus;
		float saleFameTime = GameTime.WorldTimeToSeconds(new WorldTime { Day = GameManager.Config.fame.potionSaleFameDuration });
		Entities.WithoutBurst().ForEach((in Shop.PurchaseEvent purchase) =>
		{
			// UpdateFame counts entries with an empty group as fame for everyone, so skipping
			// ungrouped purchases keeps a sale from becoming global fame.
			if (purchase.CustomerGroupId == System.Guid.Empty)
			{
				return;
			}
			fameEntries.Add(new FameEntry
			{
				Type = FameType.Sales,
				CustomerGroupId = purchase.CustomerGroupId,
				Value = saleFame,
				TimeRemaining = saleFameTime,
				ItemId = purchase.ItemId
			});
		}).Run();
	}
}

[UpdateAfter(typeof(ProcessFameEvents))]
[UpdateInGroup(typeof(GameSimulationGroup))]
public class UpdateFame : SystemBase
{
	/// <summary>
	/// Customer group id to its current VIP reputation tier, rebuilt in OnAfterLoad; a tier of 0
	/// means the group gets no VIP base fame.
	/// </summary>
	public NativeHashMap<System.Guid, int> factionReputation;

	/// <summary>
	/// Customer group id to eight slots, where slot tier-1 holds the configured base fame for that
	/// tier.
	/// </summary>
	public NativeHashMap<System.Guid, FixedList64<float>> factionBaseFame;

	/// <summary>
	/// Matches placed room content with stat modifiers, leaving out removed items and items that
	/// are planned or still being built.
	/// </summary>
	private EntityQuery _roomContentStatQuery;

	protected override void OnCreate()
	{
		// Persistent allocations outlive frames and are released in OnDestroy.
		factionReputation = new NativeHashMap<System.Guid, int>(16, Allocator.Persistent);
		factionBaseFame = new NativeHashMap<System.Guid, FixedList64<float>>(16, Allocator.Persistent);
		_roomContentStatQuery = GetEntityQuery(new EntityQueryDesc
		{
			All = new ComponentType[2]
			{
				ComponentType.ReadOnly<RoomContent.StatModifier>(),
				ComponentType.ReadOnly<EntityPrefab>()
			},
			None = new ComponentType[3]
			{
				ComponentType.ReadOnly<RoomContent.Removed>(),
				ComponentType.ReadOnly<PlannedForConstruction>(),
				ComponentType.ReadOnly<UnderConstruction>()
			}
		});
		RequireSingletonForUpdate<GameInitialized>();
		// The handler unsubscribes itself, so the tier table is built once.
		GameManager.Instance.OnInitialized += OnGameInitialized;
	}

	protected override void OnDestroy()
	{
		factionReputation.Dispose();
		factionBaseFame.Dispose();
	}

	protected override void OnUpdate()
	{
		float deltaTime = GetSingleton<GameTime>().DeltaTime;
		Entity singletonEntity = GetSingletonEntity<GameState>();
		DynamicBuffer<ClientGroup> buffer = GetBuffer<ClientGroup>(singletonEntity);
		// The first map holds per-group fame that is not from sales, seeded with VIP base fame.
		// The second holds per-group sales fame, capped separately.
		NativeHashMap<System.Guid, float> nativeHashMap = new NativeHashMap<System.Guid, float>(buffer.Length, Allocator.Temp);
		NativeHashMap<System.Guid, float> nativeHashMap2 = new NativeHashMap<System.Guid, float>(buffer.Length, Allocator.Temp);
		// Global fame, added to every group and to every potion category's major groups.
		float num = 0f;
		// Prefab ids that have already contributed Fame. A non-stackable modifier counts only when
		// its prefab id has not contributed before. Two placed copies of a prefab with a
		// non-stackable +5 add 5, while a stackable +5 adds 10.
		NativeHashSet<System.Guid> nativeHashSet = new NativeHashSet<System.Guid>(64, Allocator.Temp);
		NativeArray<Entity> nativeArray = _roomContentStatQuery.ToEntityArray(Allocator.Temp);
		NativeArray<EntityPrefab> nativeArray2 = _roomContentStatQuery.ToComponentDataArray<EntityPrefab>(Allocator.Temp);
		BufferFromEntity<RoomContent.StatModifier> statModifiersLookup = GetBufferFromEntity<RoomContent.StatModifier>(isReadOnly: true);
		for (int i = 0; i < nativeArray.Length; i++)
		{
			System.Guid id = nativeArray2[i].Id;
			foreach (RoomContent.StatModifier item in statModifiersLookup[nativeArray[i]])
			{
				if (item.Stat == StatType.Fame && (item.IsStackable || !nativeHashSet.Contains(id)))
				{
					// The cast truncates, so a modifier of 2.7 adds 2.
					num += (int)item.Value;
					nativeHashSet.Add(id);
				}
			}
		}
		nativeHashSet.Dispose();
		for (int j = 0; j < buffer.Length; j++)
		{
			System.Guid customerGroupId = buffer[j].CustomerGroupId;
			// Groups without a reputation, with tier 0, or with no configured tiers start at 0.
			if (factionReputation.ContainsKey(customerGroupId) && factionReputation[customerGroupId] != 0 && factionBaseFame.ContainsKey(customerGroupId))
			{
				FixedList64<float> fixedList = factionBaseFame[customerGroupId];
				// Tier 3 reads slot 2.
				nativeHashMap[customerGroupId] = fixedList[factionReputation[customerGroupId] - 1];
			}
			else
			{
				nativeHashMap[customerGroupId] = 0f;
			}
		}
		// The cap on each group's summed sales fame is the configured maximum plus the Gossiper
		// trait total over the workers found by the work manager's trait query.
		NativeHashMap<int, WorkerTraitData> lookup = World.DefaultGameObjectInjectionWorld.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup;
		NativeArray<Entity> entityArray = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerTraitQuery.ToEntityArray(Allocator.Temp);
		BufferFromEntity<WorkerTraitEntry> traitLookup = GetBufferFromEntity<WorkerTraitEntry>(isReadOnly: true);
		float value = GameManager.Config.fame.maxRecentSalesFame;
		WorkerTraits.GetTotalValues(in lookup, in traitLookup, in entityArray, WorkerTrait.Gossiper, out float total, out float _);
		value += total;
		DynamicBuffer<FameEntry> buffer2 = GetBuffer<FameEntry>(singletonEntity);
		NativeArray<FameEntry> nativeArray3 = buffer2.AsNativeArray();
		// The index advances only when an entry is kept, because RemoveAt shifts the next entry
		// into the current slot.
		for (int k = 0; k < nativeArray3.Length;)
		{
			FameEntry value2 = nativeArray3[k];
			// Entries with infinite time never expire.
			if (value2.TimeRemaining != float.PositiveInfinity)
			{
				value2.TimeRemaining -= deltaTime;
			}
			if (value2.TimeRemaining <= 0f)
			{
				buffer2.RemoveAt(k);
				// The buffer changed, so the array view is taken again before reading on.
				nativeArray3 = buffer2.AsNativeArray();
				continue;
			}
			if (value2.CustomerGroupId == System.Guid.Empty)
			{
				// Entries without a customer group raise fame for all groups.
				num += value2.Value;
			}
			else if (value2.Type == FameType.Sales)
			{
				nativeHashMap2.TryGetValue(value2.CustomerGroupId, out var result);
				// Example: with a cap of 20, existing sales fame of 15 and an entry worth 10, the
				// group's sales fame becomes 20.
				result = math.min(result + value2.Value, value);
				nativeHashMap2[value2.CustomerGroupId] = result;
			}
			else
			{
				nativeHashMap.TryGetValue(value2.CustomerGroupId, out var result2);
				result2 += value2.Value;
				nativeHashMap[value2.CustomerGroupId] = result2;
			}
			// Writes the reduced time back into the buffer through the array view.
			nativeArray3[k] = value2;
			k++;
		}
		Entity playerEntity = GameState.GetPlayerEntity(0);
		DynamicBuffer<Department> buffer3 = GetBuffer<Department>(playerEntity);
		EntityQuery existingSystem = base.World.GetExistingSystem<Departments.UpdateDepartments>().segmentLeaderQuery;
		DynamicBuffer<MarketSegmentLeader> buffer4 = GetBuffer<MarketSegmentLeader>(existingSystem.GetSingletonEntity());
		bool flag = false;
		// Each group's fame is global plus non-sales plus sales plus the department bonus, clamped
		// to 0–100 and divided by 100. For example 30 + 10 + 20 + 5 gives 0.65, and a total of 130
		// gives 1.
		for (int l = 0; l < buffer.Length; l++)
		{
			ClientGroup value3 = buffer[l];
			float num2 = num;
			if (nativeHashMap.TryGetValue(buffer[l].CustomerGroupId, out var result3))
			{
				num2 += result3;
			}
			if (nativeHashMap2.TryGetValue(buffer[l].CustomerGroupId, out var result4))
			{
				num2 += result4;
			}
			num2 += Departments.GetFameBonus(buffer3, buffer4, playerEntity, buffer[l].CustomerGroupId);
			num2 = math.clamp(num2, 0f, 100f) / 100f;
			// Any group whose fame moved beyond float tolerance triggers a single
			// ClientGroupsUpdated event after all groups are written.
			if (!Mathf.Approximately(num2, value3.Fame))
			{
				flag = true;
			}
			value3.Fame = num2;
			buffer[l] = value3;
		}
		base.World.GetExistingSystem<Database.DatabaseSystem>();
		DynamicBuffer<PotionCategoryFame> buffer5 = GetBuffer<PotionCategoryFame>(singletonEntity);
		PotionCategory[] values = (PotionCategory[])System.Enum.GetValues(typeof(PotionCategory));
		foreach (PotionCategory potionCategory in values)
		{
			// None and Exquisites get no category fame entry.
			if (potionCategory == PotionCategory.None || potionCategory == PotionCategory.Exquisites)
			{
				continue;
			}
			int num3 = -1;
			for (int num4 = 0; num4 < buffer5.Length; num4++)
			{
				if (buffer5[num4].Category == potionCategory)
				{
					num3 = num4;
					break;
				}
			}
			// A category missing from the buffer gets a new entry at the end, so every other
			// category ends up with exactly one entry.
			if (num3 == -1)
			{
				buffer5.Add(new PotionCategoryFame
				{
					Category = potionCategory
				});
				num3 = buffer5.Length - 1;
			}
			Database.PotionCategoryCustomerGroups customerGroupsForPotionCategory = Database.GetCustomerGroupsForPotionCategory(potionCategory);
			float num5 = 0f;
			foreach (System.Guid majorGroup in customerGroupsForPotionCategory.majorGroups)
			{
				nativeHashMap.TryGetValue(majorGroup, out var result5);
				nativeHashMap2.TryGetValue(majorGroup, out var result6);
				// Global fame is added per major group, so the average counts it once. With global
				// fame 30 and two groups carrying 10 and 20 more, the result is (40 + 50) / 2 =
				// 45.
				num5 += num + result5 + result6;
			}
			PotionCategoryFame value4 = buffer5[num3];
			value4.Fame = ((customerGroupsForPotionCategory.majorGroups.Count != 0) ? (num5 / customerGroupsForPotionCategory.majorGroups.Count) : 0f);
			// Department, Famous and Influencer bonuses are added on top of the average without
			// being scaled. Unlike client group fame, the result is capped only at 100 and not
			// turned into a fraction.
			value4.Fame += Departments.GetFameBonus(buffer3, buffer4, playerEntity, potionCategory, out total);
			WorkerTraits.GetTotalValues(in lookup, in traitLookup, in entityArray, WorkerTrait.Famous, out var total2, out total);
			value4.Fame += total2;
			WorkerTraits.GetTotalValues(in lookup, in traitLookup, in entityArray, WorkerTrait.Influencer, out total2, out total);
			value4.Fame += total2;
			value4.Fame = Mathf.Min(value4.Fame, 100f);
			buffer5[num3] = value4;
		}
		if (flag)
		{
			GameEvent.Create<ClientGroupsUpdated>(new ClientGroupsUpdated());
		}
		nativeHashMap.Dispose();
		nativeHashMap2.Dispose();
	}

	/// <summary>
	/// Returns the configured base fame for the entry whose faction name matches the group's name
	/// and whose tier equals the group's current reputation, and sets tier to that value. A group
	/// that is unknown or has no matching entry gives 0 with tier 0.
	/// </summary>
	public float GetVIPFame(System.Guid groupId, out int tier)
	{
		tier = 0;
		if (!factionReputation.ContainsKey(groupId))
		{
			return 0f;
		}
		string name = Database.GetItem<Database.CustomerGroup>(groupId).Name;
		VIPFactionTierEntry[] vipFactionTiers = GameManager.Config.VIPFactionTiers;
		for (int i = 0; i < vipFactionTiers.Length; i++)
		{
			VIPFactionTierEntry vIPFactionTierEntry = vipFactionTiers[i];
			if (vIPFactionTierEntry.faction == name && vIPFactionTierEntry.tier == factionReputation[groupId])
			{
				tier = vIPFactionTierEntry.tier;
				return vIPFactionTierEntry.baseFame;
			}
		}
		return 0f;
	}

	private void OnGameInitialized()
	{
		GameManager.Instance.OnInitialized -= OnGameInitialized;
		GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
		// Tiers must lie between 1 and 8, because each group's list has eight slots indexed by
		// tier-1. Several entries for the same faction fill different slots of one list.
		VIPFactionTierEntry[] vipFactionTiers = GameManager.Config.VIPFactionTiers;
		for (int i = 0; i < vipFactionTiers.Length; i++)
		{
			VIPFactionTierEntry vIPFactionTierEntry = vipFactionTiers[i];
			Database.CustomerGroup item = Database.GetItem<Database.CustomerGroup>(vIPFactionTierEntry.faction);
			if (factionBaseFame.TryGetValue(item.Id, out var result))
			{
				result[vIPFactionTierEntry.tier - 1] = vIPFactionTierEntry.baseFame;
				factionBaseFame[item.Id] = result;
				continue;
			}
			FixedList64<float> value = default(FixedList64<float>);
			value.Length = 8;
			value[vIPFactionTierEntry.tier - 1] = vIPFactionTierEntry.baseFame;
			factionBaseFame.Add(item.Id, value);
		}
	}

	/// <summary>
	/// Reputation for every customer group is read from the Dialogue System variable named after
	/// the group plus "_Reputation", replacing whatever was held before the load.
	/// </summary>
	private void OnAfterLoad(EntityManager manager)
	{
		factionReputation.Clear();
		foreach (Database.CustomerGroup item in Database.GetItems<Database.CustomerGroup>())
		{
			factionReputation.Add(item.Id, DialogueLua.GetVariable(item.Name + "_Reputation").AsInt);
		}
	}
}
