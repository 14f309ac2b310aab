/*
 * Runs the wholesale ingredient market. An entity tagged AvailableContracts holds a WholesaleOrder
 * buffer of offers, and the House singleton holds a buffer of orders the player has placed.
 * Initialize builds the offers once. UpdateAvailableContracts refreshes amounts and prices on the
 * wholesale schedule, and UpdateActiveOrders then delivers placed orders into storage and charges
 * for them. MakeOrder reduces the matching offer, appends the order to the house buffer and tags
 * the house with OrderAdded, so delivery also runs outside the schedule. Both update systems
 * compute the same schedule from LastWholesaleUpdateTime, but only UpdateActiveOrders writes it
 * back, which is why it is ordered after.
 */
using System.Linq;
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class Wholesales
{
	/// <summary>
	/// Tag for the entity whose WholesaleOrder buffer holds the offers. It is looked up as a
	/// singleton, and Initialize skips entities that already carry it, so offers are built only
	/// once.
	/// </summary>
	public struct AvailableContracts : IComponentData
	{
	}

	/// <summary>
	/// Tag put on the House by MakeOrder. It makes UpdateActiveOrders run even without a scheduled
	/// tick, and that system removes it at the end of its pass.
	/// </summary>
	public struct OrderAdded : IComponentData
	{
	}

	/// <summary>
	/// Batch orders leave the offers untouched. For other orders, only the first offer with the
	/// same item id is reduced, clamped at zero: an offer of 10 with an order of 4 leaves Amount
	/// and MaxAmount at 6.
	/// </summary>
	public static void MakeOrder(WholesaleOrder order)
	{
		var contracts = World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<WholesaleOrder>(GameManager.Singletons.GetEntity<AvailableContracts>());
		var entity = GameManager.Singletons.GetEntity<House>();
		var orders = World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<WholesaleOrder>(entity);
		if (!order.IsBatchOrder)
		{
			var index = FindIndex(contracts, order.Unit.ItemId);
			if (index != -1)
			{
				var contract = contracts[index];
				contract.Amount = math.max(contract.Amount - order.Amount, 0);
				contract.MaxAmount = contract.Amount;
				contracts[index] = contract;
			}
		}

		// This flag lets an OrderAdded-triggered pass deliver this order right away while skipping
		// older orders. The first full delivery clears it.
		order.FirstDeliveryPending = true;
		orders.Add(order);
		World.DefaultGameObjectInjectionWorld.EntityManager.AddComponent<OrderAdded>(entity);
	}

	/// <summary>
	/// Linear scan that returns the first index whose item id matches, or -1 when none does or the
	/// buffer is empty.
	/// </summary>
	public static int FindIndex(DynamicBuffer<WholesaleOrder> orders, System.Guid ingredientId)
	{
		for (int i = 0; i < orders.Length; i++)
		{
			if (orders[i].Unit.ItemId == ingredientId) return i;
		}

		return -1;
	}

	/// <summary>
	/// Builds one offer from database data. A rare ingredient draws a random amount from 1 up to,
	/// but excluding, its daily maximum, while a common one takes the full maximum. The supply
	/// modifier is then applied as a percentage, so a maximum of 20 with +25 gives 25. The result
	/// is never below 1, because a modifier of -100 would otherwise yield 0.
	/// </summary>
	private static void AddEntry(DynamicBuffer<WholesaleOrder> contracts, Database.Ingredient ingredient,
		bool useNormalPriceTier = false)
	{
		WholesaleOrder contract = new WholesaleOrder();
		contract.IngredientGroup = ingredient.GroupId;
		contract.Unit = InventoryUnit.MakeIngredient(ingredient.Id, System.Array.Empty<IngredientProcessResult>());
		contract.IsRareIngredient = ingredient.Rarity == Database.IngredientRarity.Rare;
		float supplyModifier = ProductModifiers.GetSupplyModifierTotals(contract.Unit.ItemId, IngredientSupplyModifierType.Supply);
		contract.Amount = contract.IsRareIngredient
			? Random.Range(1, ingredient.MaxDailyWholesalesAmount)
			: ingredient.MaxDailyWholesalesAmount;
		contract.Amount = Utils.RoundToInt(contract.Amount * (100f + supplyModifier) / 100f);
		contract.Amount = math.max(contract.Amount, 1);
		contract.MaxAmount = contract.Amount;
		
		if (useNormalPriceTier)
		{
			contract.PriceTier = WholesalePriceTier.Normal;
		}
		else
		{
			// The roll is 0 to 99, giving 10% VeryLow (0–9), 15% Low, 50% Normal, 15% High and 10%
			// VeryHigh (90–99).
			int r = UnityEngine.Random.Range(0, 100);
			if (r < 10)
				contract.PriceTier = WholesalePriceTier.VeryLow;
			else if (r < 25)
				contract.PriceTier = WholesalePriceTier.Low;
			else if (r < 75)
				contract.PriceTier = WholesalePriceTier.Normal;
			else if (r < 90)
				contract.PriceTier = WholesalePriceTier.High;
			else
				contract.PriceTier = WholesalePriceTier.VeryHigh;
		}

		// New offers start with a Normal previous tier, so they show no earlier tier to compare
		// against.
		contract.PreviousPriceTier = WholesalePriceTier.Normal;
		float priceModifier = ProductModifiers.GetSupplyModifierTotals(ingredient.Id, IngredientSupplyModifierType.Price);
		// Price is base × tier multiplier × (100 + modifier)/100; for example, base 10, multiplier
		// 1.5 and +20 gives 18. The multiplier array is indexed by the tier's integer value, so it
		// needs an entry for every tier.
		contract.UnitPrice =
			Utils.RoundToInt(ingredient.BasePrice * GameManager.Config.economy.wholesalePriceMultipliers[(int)contract.PriceTier] * (100f + priceModifier) / 100f);
		contracts.Add(contract);
	}

	/// <summary>
	/// With 50% chance, the tier moves one step by adding to its integer value. At either end it
	/// always moves inward; otherwise the direction is random. PreviousPriceTier records the old
	/// tier even when nothing changes, and the price is recomputed only after a move.
	/// </summary>
	private static void UpdatePrice(DynamicBuffer<WholesaleOrder> contracts, int index, Database.Ingredient ingredient)
	{
		var contract = contracts[index];
		contract.PreviousPriceTier = contract.PriceTier;
		if (UnityEngine.Random.value < 0.5f)
		{
			int shiftValue = 0;
			if (contract.PriceTier == WholesalePriceTier.VeryLow)
				shiftValue = 1;
			else if (contract.PriceTier == WholesalePriceTier.VeryHigh)
				shiftValue = -1;
			else
				shiftValue = UnityEngine.Random.value < 0.5f ? -1 : 1;

			contract.PriceTier += shiftValue;
			float priceModifier = ProductModifiers.GetSupplyModifierTotals(ingredient.Id, IngredientSupplyModifierType.Price);
			contract.UnitPrice =
				Utils.RoundToInt(ingredient.BasePrice * GameManager.Config.economy.wholesalePriceMultipliers[(int)contract.PriceTier] * (100f + priceModifier) / 100f);
		}

		// The contract is a struct copy, so it must be written back for any change to stick.
		contracts[index] = contract;
	}

	/// <summary>
	/// Counts rare-ingredient entries of one group. It is used on the house's placed orders to cap
	/// rare offers.
	/// </summary>
	private static int NumRareOrdersInGroup(DynamicBuffer<WholesaleOrder> orders, System.Guid groupId)
	{
		int num = 0;
		foreach (var order in orders)
		{
			if (order.IsRareIngredient && order.IngredientGroup == groupId) num++;
		}

		return num;
	}


	/// <summary>
	/// Creates the initial wholesale offers for every ingredient group
	/// </summary>
	[UpdateInGroup(typeof(GameSimulationGroup))]
	public class Initialize : SystemBase
	{
		/// <summary>
		/// Waits until the game is initialized before building offers.
		/// </summary>
		protected override void OnCreate()
		{
			base.RequireSingletonForUpdate<GameInitialized>();
		}

		protected override void OnUpdate()
		{
			// WithNone makes this one-shot per entity. Adding the buffer and tag inside the loop
			// is a structural change, which requires WithStructuralChanges and a main-thread Run.
			Entities.WithName("Initialize_Wholesale_Offers").WithNone<AvailableContracts>()
				.ForEach((Entity entity, in GameState state) =>
				{
					var orders = EntityManager.AddBuffer<WholesaleOrder>(entity);
					var ingredientGroups = Database.GetItems<Database.IngredientGroup>();
					var ingredients = Database.GetItems<Database.Ingredient>();
					foreach (var group in ingredientGroups)
					{
						var groupId = group.Id;
						// initialOrderCount marks where this group's entries begin. After the
						// loop, low is one past the last common entry added for the group.
						var initialOrderCount = orders.Length;
						var low = initialOrderCount;
						foreach (var ingredient in ingredients)
						{
							if (ingredient.GroupId != groupId || ingredient.Rarity != Database.IngredientRarity.Common) continue;

							AddEntry(orders, ingredient, true);
							low++;
						}

						// This needs at least three commons in the group. The exclusive Range then
						// picks among just this group's entries: start 4 with 3 added gives
						// indices 4–6. The redraw loop ends because at least three candidates
						// exist.
						if (low - initialOrderCount > 2)
						{
							//  If we added more than 2 orders, we assign one as low and the other as high
							var lowIndex = UnityEngine.Random.Range(initialOrderCount, low);
							var highIndex = UnityEngine.Random.Range(initialOrderCount, low);
							while (highIndex == lowIndex)
							{
								highIndex = UnityEngine.Random.Range(initialOrderCount, low);
							}

							var lowOrder = orders[lowIndex];
							lowOrder.PriceTier = WholesalePriceTier.Low;
							// The multiplier is applied to the price already computed at the
							// Normal tier, not recomputed from the base price.
							lowOrder.UnitPrice =
								Utils.RoundToInt(lowOrder.UnitPrice * GameManager.Config.economy.wholesalePriceMultipliers[(int)lowOrder.PriceTier]);
							orders[lowIndex] = lowOrder;

							var highOrder = orders[highIndex];
							highOrder.PriceTier = WholesalePriceTier.High;
							highOrder.UnitPrice = Utils.RoundToInt(highOrder.UnitPrice *
							                                       GameManager.Config.economy.wholesalePriceMultipliers
								                                       [(int)highOrder.PriceTier]);
							orders[highIndex] = highOrder;
						}

						// Each group also gets one randomly chosen rare offer, with a randomly
						// rolled tier.
						var rareIngredients = Database.GetItems<Database.Ingredient>()
							.Where(i => i.Rarity == Database.IngredientRarity.Rare && i.GroupId == groupId).ToArray();
						if (rareIngredients.Length > 0)
						{
							var index = UnityEngine.Random.Range(0, rareIngredients.Length);
							AddEntry(orders, rareIngredients[index]);
						}
					}

					// Tagging last means later updates match nothing here.
					EntityManager.AddComponent<AvailableContracts>(entity);
				}).WithStructuralChanges().Run();
		}
	}

	/// <summary>
	/// Updates the available wholesale contracts
	/// </summary>
	[UpdateAfter(typeof(Initialize))]
	[UpdateInGroup(typeof(GameSimulationGroup))]
	public class UpdateAvailableContracts : SystemBase
	{
		private EntityQuery _query;

		protected override void OnCreate()
		{
			// Requiring this query means the system only updates on frames where an HourTickEvent
			// exists.
			_query = GetEntityQuery(ComponentType.ReadOnly<HourTickEvent>());
			RequireSingletonForUpdate<Database.Initialized>();
			RequireForUpdate(_query);
		}

		protected override void OnUpdate()
		{
			var shouldUpdate = false;
			var gameState = GetSingleton<GameState>();
			if (HasSingleton<HourTickEvent>())
			{
				if (GameManager.Config.economy.wholesaleUpdateInterval > 0)
				{
					var gameTime = GetSingleton<GameTime>().Time;
					// The next update is due one interval of game hours after the last one, minus
					// one second of slack. With interval 24, 60 seconds per hour and last 1000, it
					// is due at 2439. An interval of 0 or less switches to the hour-6 tick
					// instead.
					var timeOfNextUpdate = gameState.LastWholesaleUpdateTime + GameManager.Config.economy.wholesaleUpdateInterval * GameManager.Config.time.secondsPerGameHour - 1f;
					if (gameTime >= timeOfNextUpdate)
					{
						shouldUpdate = true;
					}
				} else
				{
					shouldUpdate = GetSingleton<HourTickEvent>().Time.Hour == 6;
				}
			}

			if (!shouldUpdate) return;

			var contractsEntity = GetSingletonEntity<AvailableContracts>();
			var orders = EntityManager.GetBuffer<WholesaleOrder>(contractsEntity);
			// Every rare offer is dropped. After RemoveAt the array view is fetched again, and i
			// is not advanced because the next element has shifted into slot i.
			var wholesaleOrders = orders.AsNativeArray();
			for (int i = 0; i < wholesaleOrders.Length;)
			{
				if (wholesaleOrders[i].IsRareIngredient)
				{
					orders.RemoveAt(i);
					wholesaleOrders = orders.AsNativeArray();
					continue;
				}

				var contract = orders[i];
				var ingredient = Database.GetItem<Database.Ingredient>(contract.Unit.ItemId);
				var supplyModifier = ProductModifiers.GetSupplyModifierTotals(contract.Unit.ItemId, IngredientSupplyModifierType.Supply);
				// Remaining common offers are refilled to the full daily amount with the supply
				// modifier, at least 1, which discards any reduction from earlier orders.
				contract.Amount = Utils.RoundToInt(ingredient.MaxDailyWholesalesAmount * (100f + supplyModifier) / 100f);
				contract.Amount = math.max(contract.Amount, 1);
				contract.MaxAmount = contract.Amount;
				orders[i] = contract;
				i++;
			}

			var house = GetSingletonEntity<House>();
			// Placed orders on the house are counted to limit how many rare offers are added.
			var wholesaleOrdersInHouse = GetBuffer<WholesaleOrder>(house);
			foreach (var group in Database.GetItems<Database.IngredientGroup>())
			{
				var groupId = group.Id;

				// First, try to add all the common ingredients if they're not in the list
				var commonIngredients = Database.GetItems<Database.Ingredient>().Where(i => i.Rarity == Database.IngredientRarity.Common && i.GroupId == groupId).ToArray();
				// Commons missing from the offers get a fresh entry with a random tier, and
				// existing ones get a possible one-step price move.
				foreach (var ingredient in commonIngredients)
				{
					var index = FindIndex(orders, ingredient.Id);
					if (index == -1)
					{
						AddEntry(orders, ingredient);
					}
					else
					{
						UpdatePrice(orders, index, ingredient);
					}
				}

				// If fewer rares are being ordered than allowed, we add an additional one
				if (NumRareOrdersInGroup(wholesaleOrdersInHouse, groupId) <
				    GameManager.Config.economy.wholesaleMaxActiveRareOrders)
				{
					// All rare offers were removed above, so each group ends this pass with at
					// most one, and only while its placed rare orders are below the configured
					// cap.
					var rareIngredients = Database.GetItems<Database.Ingredient>()
						.Where(i => i.Rarity == Database.IngredientRarity.Rare && i.GroupId == groupId).ToArray();
					if (rareIngredients.Length > 0)
					{
						var index = UnityEngine.Random.Range(0, rareIngredients.Length);
						AddEntry(orders, rareIngredients[index]);
					}
				}
			}

			// Refreshes the wholesale panel so it shows the rebuilt offers.
			GameManager.UIManager.wholesalePanel.UpdateList();
		}
	}


	/// <summary>
	/// Delivers the active wholesale orders into the storages and charges for them
	/// </summary>
	[UpdateAfter(typeof(UpdateAvailableContracts))]
	[UpdateInGroup(typeof(GameSimulationGroup))]
	public class UpdateActiveOrders : SystemBase
	{
		/// <summary>
		/// Only storage units that are built, not open to customers and not vaporizers receive
		/// deliveries.
		/// </summary>
		private EntityQuery _storageQuery;

		protected override void OnCreate()
		{
			var storageQueryDesc = new EntityQueryDesc
			{
				All = new[]
				{
					ComponentType.ReadOnly<Storage.StorageUnit>(),
				},
				None = new[]
				{
					ComponentType.ReadOnly<Storage.OpenToCustomers>(),
					ComponentType.ReadOnly<PlannedForConstruction>(),
					ComponentType.ReadOnly<UnderConstruction>(),
					ComponentType.ReadOnly<PotionVaporizer>(),
				}
			};

			_storageQuery = GetEntityQuery(storageQueryDesc);
			RequireSingletonForUpdate<Database.Initialized>();
			RequireSingletonForUpdate<House>();
		}

		protected override void OnUpdate()
		{
			var entity = GetSingletonEntity<House>();
			var orderAdded = HasComponent<OrderAdded>(entity);

			var shouldUpdate = false;
			var gameState = GetSingleton<GameState>();
			if (HasSingleton<HourTickEvent>())
			{
				if (GameManager.Config.economy.wholesaleUpdateInterval > 0)
				{
					var gameTime = GetSingleton<GameTime>().Time;
					var timeOfNextUpdate = gameState.LastWholesaleUpdateTime + GameManager.Config.economy.wholesaleUpdateInterval * GameManager.Config.time.secondsPerGameHour - 1f;
					if (gameTime >= timeOfNextUpdate)
					{
						shouldUpdate = true;
						// Storing the time makes the next interval count from this tick.
						// UpdateAvailableContracts ran earlier in the frame against the old value,
						// so both systems reach the same decision.
						gameState.LastWholesaleUpdateTime = gameTime;
						SetSingleton(gameState);
					}
				} else
				{
					shouldUpdate = GetSingleton<HourTickEvent>().Time.Hour == 6;
				}
			}

			if (!orderAdded && !shouldUpdate) return;

			var orders = GetBuffer<WholesaleOrder>(entity);
			// The storage units are mapped to their inventory entities for the delivery search.
			// Both TempJob arrays are disposed at the end of the method.
			var inventories = _storageQuery.ToComponentDataArray<Storage.StorageUnit>(Allocator.TempJob);
			var inventoryHolders = new NativeArray<Entity>(inventories.Length, Allocator.TempJob, NativeArrayOptions.ClearMemory);
			for (int i = 0; i < inventories.Length; i++)
			{
				inventoryHolders[i] = inventories[i].Inventory;
			}
			var data = new Inventory.LookupData
			{
				holders = GetComponentDataFromEntity<Inventory.InventoryHolder>(),
				slots = GetBufferFromEntity<InventoryUnit>(),
				filters = GetBufferFromEntity<Inventory.Filter>(true),
				filterIds = GetBufferFromEntity<Inventory.FilterId>(true),
				ingredientGroups = World.GetExistingSystem<Inventory.InitializeInventorySystem>().IngredientGroupCache,
			};
			// Notifications and ledger transactions are recorded here and played back after the
			// loop.
			var ecb = new EntityCommandBuffer(Allocator.Temp);
			int spent = 0;
			var wholesaleOrders = orders.AsNativeArray();
			for (int i = 0; i < wholesaleOrders.Length;)
			{
				// Whenever OrderAdded is present, even on a scheduled tick, only orders awaiting
				// their first delivery or carrying a modified amount are processed.
				if (orderAdded && !wholesaleOrders[i].FirstDeliveryPending && wholesaleOrders[i].ModifiedAmount == 0)
				{
					i++;
					continue;
				}

				// A modified amount delivers only the difference: Amount 5 and ModifiedAmount 8
				// delivers 3. Price is the quantity times the unit price, plus the delivery fee
				// for non-batch orders.
				var toDeliver = orders[i].Amount;
				if (orders[i].ModifiedAmount != 0)
				{
					toDeliver = orders[i].ModifiedAmount - toDeliver;
				}
				var price = toDeliver * orders[i].UnitPrice;
				if (!orders[i].IsBatchOrder)
				{
					price += GameManager.Config.economy.wholesaleDeliveryFee;
				}
				// The credit check covers everything already spent in this pass. An order that
				// can't be paid stays in the buffer untouched.
				if (!gameState.HasEnoughCredits(spent + price))
				{
					i++;
					continue;
				}

				var order = orders[i];
				// A notification reports either a delivery or a lack of space. The transaction is
				// recorded for the full price either way.
				if (DeliverBatch(EntityManager, order, data, inventoryHolders) > 0)
				{
					GameEvent.Create(ecb, new NotificationEvent
					{
						TextKey = "Notification/OrderDelivered",
						Item = order.Unit,
						Value1 = toDeliver,
					});
				} else
				{
					GameEvent.Create(ecb, new NotificationEvent
					{
						TextKey = "Notification/DeliveryNoSpace",
						Priority = NotificationPriority.Important,
						Item = order.Unit,
						Value1 = toDeliver,
					});
				}
				Ledger.CreateTransaction(ecb, new Ledger.TransactionEvent
				{
					Type = Ledger.TransactionType.Wholesales,
					DatabaseId = order.Unit.ItemId,
					Amount = toDeliver,
					Credits = -price,
				});
				spent += price;
				// A modified amount becomes the new Amount and does not use up a delivery.
				if (order.ModifiedAmount > 0)
				{
					order.Amount = order.ModifiedAmount;
					order.ModifiedAmount = 0;
					orders[i] = order;
					i++;
				} else
				{
					// When no deliveries remain, the last order is swapped into slot i and the
					// tail is removed. i stays put so the swapped-in order is processed next,
					// which reorders the buffer.
					order.NumDeliveriesRemaining--;
					if (order.NumDeliveriesRemaining <= 0)
					{
						orders[i] = orders[orders.Length - 1];
						orders.RemoveAt(orders.Length - 1);
						wholesaleOrders = orders.AsNativeArray();
					}
					else
					{
						order.FirstDeliveryPending = false;
						orders[i] = order;
						i++;
					}
				}
			}

			// The tag is cleared before playback, so the next update needs either a new order or a
			// scheduled tick.
			EntityManager.RemoveComponent<OrderAdded>(entity);
			ecb.Playback(EntityManager);
			GameManager.UIManager.wholesalePanel.UpdateList();
			inventories.Dispose();
			inventoryHolders.Dispose();
		}

		/// <summary>
		/// Adds items one at a time, each with a new serial number from the game state's counter,
		/// looking for a storage with space again after every add. It stops when the amount is
		/// reached or no storage has room. The game state is saved afterwards to keep the counter,
		/// and the returned count can be below the amount.
		/// </summary>
		private static int DeliverBatch(EntityManager manager, WholesaleOrder order, Inventory.LookupData data,
			NativeArray<Entity> storages)
		{
			int delivered = 0;
			int amount = order.ModifiedAmount > 0 ? (order.ModifiedAmount - order.Amount) : order.Amount;
			var gameState = GameManager.Instance.GetGameState();
			var item = order.Unit;
			var storage = Inventory.FindInventoryWithSpace(item, storages, data);
			while (delivered < amount && storage != Entity.Null)
			{
				item.SerialNumber = gameState.SerialNumber++;
				delivered += Inventory.AddItems(storage, item, 1);
				storage = Inventory.FindInventoryWithSpace(item, storages, data);
			}

			GameManager.Instance.SetGameState(gameState);
			return delivered;
		}
	}
}
