/*
 * Defines the potion product and its mixture as ECS components, plus static routines that build,
 * price, score and retire them through the default world's EntityManager. CreateProduct makes
 * three linked entities (product, mixture and recipe) and registers each in Inventory.Database so
 * their Guids point at each other: the mixture stores both the potion and recipe Ids, and the
 * product stores the recipe Id. CalculateTotalAppeal, GetPrice and GetAttributes read the
 * product's Potion, Bottle and PotionAttribute buffer and merge in tags from ProductModifiers.
 * HideProduct retires a product while keeping its entity, whereas RemoveProduct destroys all three
 * entities.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using static Inventory;

/// <summary>
/// A data form that is instantiated into an entity for a potion
/// </summary>
public struct Potion : IComponentData, IInventoryItem
{
	/// <summary>
	/// Backing field for the Id property that IInventoryItem requires; CreateProduct fills it from
	/// Inventory.Database.RegisterUnit.
	/// </summary>
	public Guid id;
	public Guid Id { get { return id; } set { id = value; } }
	[Unity.Properties.DontCreateProperty]
	public Unity.Collections.FixedString128 Name;
	/// <summary>
	/// Id of the recipe entity registered in CreateProduct; RemoveProduct finds the recipe entity
	/// through it.
	/// </summary>
	public Guid RecipeId;
	public Entity Schematic;
	/// <summary>
	/// Database.PotionRecipe id the product was drafted from; Category is copied from that database
	/// entry, and the global appeal modifiers are keyed on it.
	/// </summary>
	public Guid BaseRecipeId;
	public PotionCategory Category;
	/// <summary>
	/// Average of recipe potency and bottle quality, rounded to one decimal in CreateProduct;
	/// GetPrice uses it to cap a clearance price.
	/// </summary>
	public float Grade;
	public float Potency;
    public float Toxicity;
	public PriceSegment PriceRange;
	/// <summary>
	/// When above zero, CalculateTotalAppeal uses this instead of the attribute, room and Acclaimed
	/// appeal; zero or less means that appeal is computed.
	/// </summary>
	public float FixedAppeal;
	/// <summary>
	/// Game time from GameTimeSystem.CurrentTime at creation.
	/// </summary>
	public float TimeCreated;
	public float TimeFirstStocked;
	public UpdateType ProductUpdateType;

	/// <summary>
	/// Tag added by HideProduct with the game time of removal; the entity and its Potion data stay
	/// in the world.
	/// </summary>
	public struct Removed : IComponentData
	{
		public float Time;
	}

	public struct Superior : IComponentData 
	{
		public float Time;
	}


	public enum UpdateType
	{
		Normal,
		UpdatedProduct,
		Relaunch
	}

	/// <summary>
	/// Hashes by id only, so values with equal ids give equal hashes whatever their other fields
	/// hold.
	/// </summary>
	public override int GetHashCode()
	{
		return id.GetHashCode();
	}

	public string GetLocalizedCategoryWithPotion()
	{
		// The key is built from the enum name, so a Category named X reads
		// "Plural/PotionCategory/X/0".
		return Localize.GetText(string.Format("Plural/PotionCategory/{0}/0", Category));
	}

	public string GetLocalizedPriceRange()
	{
		// Premium and Regular have their own keys; every other segment falls through to the Bulk
		// key.
		string key;
		if (PriceRange == PriceSegment.Premium) {
			key = "PotionAttribute/Price_Premium";
		} else if (PriceRange == PriceSegment.Regular) {
			key = "PotionAttribute/Price_Regular";
		} else {
			key = "PotionAttribute/Price_Bulk";
		}
		return Localize.GetText(key);
	}

	/// <summary>
	/// Returns the total final appeal of a product, including all tags and modifiers 
	/// </summary>
	/// <param name="product"></param>
	/// <returns></returns>
	public static float CalculateTotalAppeal(Entity product, Entity room)
    {
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

		//Calculate the appeal from tags
		float appeal = 0f;
		bool hasPraised = false;
		bool hasAdored = false;
		Potion potion = entityManager.GetComponentData<Potion>(product);
		// A positive FixedAppeal replaces the attribute, room and Acclaimed parts entirely; the
		// modifier tags and global terms after this branch are added in both cases.
		if (potion.FixedAppeal > 0f)
		{
			appeal += potion.FixedAppeal;
		}
		else
		{
			var attributes = entityManager.GetBuffer<PotionAttribute>(product);
			// Sums the stored tags' appeal at this potency without the global modifier, since
			// global terms are added once at the end; the result comes back already rounded to an
			// int.
			appeal += PotionAttribute.CalculateAppeal(attributes.AsNativeArray(), potion.Potency, multiplySpecials: false, includeGlobalModifiers: false);
			CheckSpecialTags(attributes, ref hasPraised, ref hasAdored);
			// Entity.Null means no room, so no room bonus is added.
			if (room != Entity.Null)
			{
				appeal += Room.CalculateAppealBonus(room);
			}

			//Add worker appeal bonus (from acclaimed)
			WorkerTraits.GetTotalValues(WorkerTrait.Acclaimed, out float add, out float mult);
			appeal += add;
		}
		

		//Calculate appeal for tags only.  Then get special tags and check for price tag changes
		Bottle bottle = entityManager.GetComponentData<Bottle>(product);
		float fromPotionTags = 0f;
		float fromTrendTags = 0f;
		// Tags that ProductModifiers derives from the potion and bottle are not stored in the
		// buffer, so their appeal is added separately, each scored at the potion's potency and the
		// tag's weight.
		var potionTags = ProductModifiers.GetPotionModifiers(potion, bottle);
		foreach (var tag in potionTags)
		{
			float tagAppeal = GameManager.Config.GetPotionAppeal(tag.Tag, potion.Potency, tag.Weight);
			fromPotionTags += tagAppeal;
			if (tag.Tag.IsHot())
				fromTrendTags += tagAppeal;
			if (tag.Tag == PotionTag.Trend_Praised)
				hasPraised = true;
			else if (tag.Tag == PotionTag.Trend_Adored)
				hasAdored = true;
		}

		appeal += fromPotionTags;
		// Both global terms are keyed by base recipe and category, the second also by price
		// segment, and are added unrounded to the total.
		appeal += Stats.GetGlobalContentModifier(StatType.Appeal, potion.BaseRecipeId, potion.Category);
		appeal += Stats.GetGlobalModifier(GlobalModifierType.Appeal, potion.BaseRecipeId, potion.Category, potion.PriceRange);
		return appeal;
	}

	public static List<PotionAttribute> GetAttributes(Entity product)
	{
		// Returns a managed copy, so the list stays usable after later structural changes
		// invalidate the DynamicBuffer.
		List<PotionAttribute> attributes = new List<PotionAttribute>();
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var productAttributes = entityManager.GetBuffer<PotionAttribute>(product);
		foreach (var attribute in productAttributes)
		{
			attributes.Add(attribute);
		}

		//Add attributes from StatModifier based upon recipe bases
		var potion = entityManager.GetComponentData<Potion>(product);
		var bottle = entityManager.GetComponentData<Bottle>(product);
		// The derived modifier tags go after the stored ones; a tag present in both places appears
		// twice.
		var specialTags = ProductModifiers.GetPotionModifiers(potion, bottle);
		foreach (var attribute in specialTags)
		{
			attributes.Add(attribute);
		}

		return attributes;
	}

	public static bool HasTag(List<PotionAttribute> attributes, PotionTag tag)
	{
		foreach (PotionAttribute attribute in attributes)
			if (attribute.Tag == tag)
				return true;
		return false;
	}

	public static int GetPrice(Entity product)
	{
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

		Potion potion = entityManager.GetComponentData<Potion>(product);
		Bottle bottle = entityManager.GetComponentData<Bottle>(product);
		Shop.PriceTag priceTag = entityManager.GetComponentData<Shop.PriceTag>(product);

		var attributes = entityManager.GetBuffer<PotionAttribute>(product);
		// Unlike the calls in CalculateTotalAppeal and GetAttributes, this overload is also passed
		// the stored attribute buffer.
		var potionTags = ProductModifiers.GetPotionModifiers(potion, bottle, attributes.AsNativeArray());
		// Starts from the price tag. If both price tags occur, the one later in the sequence
		// decides, because each branch computes from priceTag rather than the running price.
		int price = priceTag.Price;
		foreach (var tag in potionTags)
		{
			if (tag.Tag == PotionTag.Price_Clearance)
			{
				// Clearance halves the lower of price and grade: price 10 and grade 6 give min 6,
				// halved to 3.
				price = Utils.RoundToInt(Mathf.Min(priceTag.Price, potion.Grade) / 2.0f);
			}
			else if(tag.Tag == PotionTag.Price_Sale)
			{
				// Sale steps one slot down the scenario's price point table, clamped at slot 0:
				// PricePoint 3 reads slot 2, while PricePoint 0 stays at slot 0.
				int newPricePoint = Math.Max(priceTag.PricePoint - 1, 0);
				price = GameManager.Config.scenario.potionPricePoints[newPricePoint];
			}
		}

		return price;
	}

	/// <summary>
	/// Sets hasPraised or hasAdored if the attribute list has a 'Praised' tag or an 'Adored' tag on it
	/// </summary>
	/// <param name="attributes"></param>
	public static void CheckSpecialTags(DynamicBuffer<PotionAttribute> attributes, ref bool hasPraised, ref bool hasAdored)
	{
		// The flags are only ever set to true here, never cleared, so callers seed them and can
		// accumulate results across several buffers.
		foreach(PotionAttribute attribute in attributes)
        {
			if (attribute.Tag == PotionTag.Trend_Praised)
				hasPraised = true;
			else if (attribute.Tag == PotionTag.Trend_Adored)
				hasAdored = true;
		}
	}

	public static void ClearRecipeAttributes(NativeList<PotionAttribute> attributes)
	{
        // Walks backwards so RemoveAt does not shift entries not yet visited.
        for (int a = attributes.Length-1; a >= 0; a--)
        {
			PotionAttribute attribute = attributes[a];
			// Matching is by enum name prefix, so any tag named with one of these prefixes is
			// removed; Price_Clearance and Price_Sale are kept.
			string attr = attribute.Tag.ToString();
			if((attr.StartsWith("Demand_") || attr.StartsWith("Taste_") || attr.StartsWith("Recipe_") || attr.StartsWith("Trend_") || attr.StartsWith("Container_") || (attr.StartsWith("Price_") && attr != "Price_Clearance" && attr != "Price_Sale")))
				attributes.RemoveAt(a);
		}
	}

	/// <summary>
	/// Called when the player completes the first step of launching, creating a potion
	/// </summary>
	public static (Entity,Potion) CreateProduct(string potionName, Bottle bottle, int price, int pricePoint, PriceSegment priceRange, RecipeDraft recipeDraft)
	{
		EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var recipeItem = Database.GetItem<Database.PotionRecipe>(recipeDraft.RecipeId);

		// Potion is a struct, so this local copy is filled in step by step and written back to the
		// entity with SetComponentData at the end.
		Potion product = new Potion()
		{
			Name = potionName,
		};

		var entity = manager.CreateEntity();
		manager.AddBuffer<PotionAttribute>(entity);
		manager.AddComponentData(entity, new DebugName { Value = potionName });

		//register the product (before it goes in the mixture or recipe items, they need a product id)
		product.Id = Inventory.Database.RegisterUnit(entity, product, potionName);
		Debug.Log("Potion: " + potionName + " " + product.Id.ToString());

		//attach product components to the entity and create the final values
		manager.AddComponentData(entity, product);
		manager.AddComponentData(entity, bottle);
		manager.AddComponentData(entity, new Shop.PriceTag { Price = price, PricePoint = pricePoint });

		//Create a new mixture entity and attach the mixture component
		var mixtureEntity = manager.CreateEntity();
		string mixtureName = Localize.GetText("Alchemy/MixtureFormat", potionName);
		Mixture mixture = new Mixture
		{
			Name = mixtureName
		};

		mixture.Id = Inventory.Database.RegisterUnit(mixtureEntity, mixture, mixtureName);
		manager.AddComponentData(mixtureEntity, mixture);

		//Create the recipe components and attach to the appropriate entity
		NativeList<InventoryUnit> ingredientList = new NativeList<InventoryUnit>(Allocator.Temp);
		if (recipeDraft.Ingredients != null)
		{
			foreach(InventoryUnit ingredient in recipeDraft.Ingredients)
			{
				var ingredientCopy = ingredient;
				ingredientList.Add(ingredientCopy);
			}
		}

		string recipeName = Localize.GetText("Alchemy/RecipeFormat", potionName);
		// The recipe is created from the copied ingredients and the mixture's Id; the Temp list is
		// disposed straight after the call.
		var (recipeEntity, recipeData) = Recipe.CreateRecipe(recipeName, ingredientList, mixture.Id);
		ingredientList.Dispose();
		recipeData.BaseRecipeId = recipeDraft.RecipeId;

		//Set IDs
		mixture.PotionId = product.Id;
		// Registering the recipe yields its Id, which both the mixture and the product record; the
		// mixture is written again because the copy added earlier lacks these Ids.
		mixture.RecipeId = Inventory.Database.RegisterUnit(recipeEntity, recipeData, recipeName);
		product.RecipeId = mixture.RecipeId;
		manager.SetComponentData(mixtureEntity, mixture);

		//Set debug names to small versions of the product names (Unity can't get the localized text)
		if (mixtureName.Length > 16)
		{
			mixtureName = mixtureName.Substring(0, 16);
		}
		manager.AddComponentData(mixtureEntity, new DebugName { Value = mixtureName });

		//Finish attaching the recipe to the recipe Entity
		recipeData.Id = mixture.RecipeId;
		recipeData.Potency = recipeDraft.Potency;
        recipeData.Toxicity = recipeDraft.Toxicity;
		// Category comes from the database entry of the base recipe, not from the draft.
		var recipeGameData = Database.GetItem<Database.PotionRecipe>(recipeData.BaseRecipeId);
		product.Category = recipeGameData.Category;
		product.BaseRecipeId = recipeData.BaseRecipeId;
		product.Potency = recipeData.Potency;
        product.Toxicity = recipeData.Toxicity;
		// Grade averages potency and bottle quality to one decimal, with midpoints rounded away
		// from zero: potency 3 and quality 4.5 give 3.75, stored as 3.8.
		product.Grade = (float)Math.Round((recipeData.Potency + bottle.Quality) / 2.0f, 1, MidpointRounding.AwayFromZero);
		product.PriceRange = priceRange;
		manager.SetComponentData(recipeEntity, recipeData);

		//Copy the draft attributes to the Potion
		product.RecipeId = mixture.RecipeId;
		// The buffer is fetched only after all structural changes to this entity, since adding
		// components invalidates earlier DynamicBuffer handles.
		var attributes = manager.GetBuffer<PotionAttribute>(entity);
		foreach (PotionAttribute attribute in recipeDraft.AllAttributes)
		{
			attributes.Add(attribute);
		}

		product.TimeCreated = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().CurrentTime;
		
		//Set the data now that we've got all the product data squared away
		manager.SetComponentData(entity, product);

		return (entity, product);
    }
	
	/// <summary>
	/// Destroys the product entity and removes it completely from the game
	/// </summary>
	/// <param name="product">An entity with Potion</param>
	public static void RemoveProduct(Entity product)
	{
		EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var potion = manager.GetComponentData<Potion>(product);
		
		// The mixture is found by scanning for the one whose PotionId matches; the recipe is found
		// through the Database unit registered under RecipeId.
		Entity mixtureEntity = Mixture.FindMixture(potion.Id);
		var recipeUnit = Inventory.Database.GetUnit(potion.RecipeId);
		Entity recipeEntity = recipeUnit.entity;
		
		manager.DestroyEntity(mixtureEntity);
		manager.DestroyEntity(recipeEntity);
		manager.DestroyEntity(product);
		// The bottle icon is removed after destruction, keyed by the destroyed entity's value.
		GameManager.UIManager.bottleIconManager.RemoveBottle(product);
	}

	/// <summary>
	/// Marks the product as removed, but does not delete the entity (allows us to archive old products)
	/// </summary>
    public static void HideProduct(Entity product)
    {
		EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		GameTime gameTime = GameManager.Singletons.Get<GameTime>();
        float currentTime = gameTime.Time;
		// Timestamps the Removed tag with the GameTime singleton's time.
		manager.AddComponentData(product, new Removed { Time = currentTime });
		var potionData = manager.GetComponentData<Potion>(product);
		// Holds the potion's own Id; inventory units and delivery orders are matched against it
		// below.
		Guid mixtureId = potionData.Id;

		//Remove the item from anyone else carrying it (NPC inventories, open shop inventories, warehouses)
		EntityQuery InvenQuery = manager.CreateEntityQuery(new EntityQueryDesc[]
			{
				new EntityQueryDesc
				{
					// Only open shop or warehouse inventories that are neither closed nor under
					// construction are searched.
					All = new ComponentType[] { ComponentType.ReadOnly<Inventory.InventoryHolder>(), ComponentType.ReadOnly<OpenInventory>() },
					Any = new ComponentType[] { ComponentType.ReadOnly<Inventory.ShopInventory>(), ComponentType.ReadOnly<Inventory.WarehouseInventory>() },
					None = new ComponentType[] { ComponentType.ReadOnly<Storage.Closed>(), ComponentType.ReadOnly<UnderConstruction>() }
				},
			});

		NativeList<Entity> inventories = new NativeList<Entity>(Allocator.Temp);
		inventories.AddRange(InvenQuery.ToEntityArray(Allocator.Temp));

		// Worker inventories come from the AssignOrders system's worker query; workers whose
		// Inventory is Entity.Null are skipped.
		EntityQuery npcQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
		var npcStates = npcQuery.ToComponentDataArray<NPC.State>(Allocator.Temp);
		foreach(NPC.State npcState in npcStates)
		{
			if (npcState.Inventory != Entity.Null)
				inventories.Add(npcState.Inventory);
		}

		foreach (Entity entity in inventories)
		{
			bool removedAny = false;
			DynamicBuffer<InventoryUnit> buffer = manager.GetBuffer<InventoryUnit>(entity);
			// Walks backwards so removals do not skip entries; every matching unit is removed, not
			// just the first.
			for (int i = buffer.Length - 1; i >= 0; i--)
			{
				if (buffer[i].ItemId == mixtureId)
				{
					buffer.RemoveAt(i);
					removedAny = true;
				}
			}

			if(removedAny)
			{
				// ChangedThisFrame is set only on holders that actually lost a unit.
				var holder = manager.GetComponentData<InventoryHolder>(entity);
				holder.ChangedThisFrame = true;
				manager.SetComponentData(entity, holder);
			}
		}

		//Cancel all production orders for this product
		EntityQuery productionQuery = manager.CreateEntityQuery(new EntityQueryDesc
		{
			Any = new ComponentType[] { ComponentType.ReadOnly<Equipment.Cooker>(), ComponentType.ReadOnly<AlchemyLab>() }
		});

		NativeArray<Entity> producers = productionQuery.ToEntityArray(Allocator.Temp);
		var productionCoordinator = World.DefaultGameObjectInjectionWorld.GetExistingSystem<CycleProductionOrder>().GetProductionData();
		// Destroying schematics, deleting orders and cancelling work orders are recorded in one
		// command buffer and applied together by Playback at the end.
		EntityCommandBuffer cancelECB = new EntityCommandBuffer(Allocator.Temp);
		foreach(Entity prodEntity in producers)
        {
			var orders = manager.GetBuffer<ProductionOrder>(prodEntity);
			for(int i = 0; i < orders.Length; i++)
            {
				var order = orders[i];
				if(order.Product == product)
                {
					if(order.Schematic != Entity.Null)
                    {
						// Each processing entry of the order's schematic has its order removed
						// before the schematic itself is queued for destruction.
						var entries = manager.GetBuffer<ProductionSchematic.ProcessingEntry>(order.Schematic);
						foreach(ProductionSchematic.ProcessingEntry entry in entries)
                        {
							ProductionSchematic.RemoveOrderForProcessingEntry(cancelECB, order.Schematic, entry);
							// The orders buffer is fetched again after each call, so a handle
							// invalidated by that call is not reused.
							orders = manager.GetBuffer<ProductionOrder>(prodEntity);
						}

						cancelECB.DestroyEntity(order.Schematic);
                    }

					ProductionOrder.BatchDeleteOrder(cancelECB, prodEntity, orders, i);
					orders = manager.GetBuffer<ProductionOrder>(prodEntity);
				}
			}
        }

		//Cancel all work orders for this product
		var workOrders = manager.GetBuffer<WorkOrderEntry>(GameManager.Singletons.GetEntity<WorkOrderList>());
		// Delivery orders are matched with InventoryUnit.Equals against a unit made from the
		// potion's Id, 0 and the Potion item type.
		InventoryUnit template = InventoryUnit.MakeItem(mixtureId, 0, InventoryItemType.Potion);
		foreach (var workOrder in workOrders)
		{
			if(workOrder.Type == WorkOrder.OrderType.DeliverItems)
			{
				InventoryUnit item = workOrder.Item;
				if (item.Equals(template))
					cancelECB.AddComponent<WorkOrder.Cancel>(workOrder.Entity);
			}
		}

        // Applies all recorded changes to the EntityManager.
        cancelECB.Playback(manager);
		
	}
}

/// <summary>
/// Inventory item for the mixture made for a potion; Potion.CreateProduct sets PotionId and
/// RecipeId to link it back to its product and recipe.
/// </summary>
public struct Mixture : IComponentData, IInventoryItem
{
	public Guid id;
	public Guid Id { get { return id; } set { id = value; } }
	public Unity.Collections.FixedString128 Name;
	public Guid PotionId;
	public Guid RecipeId;

	public override int GetHashCode()
	{
		return id.GetHashCode();
	}

	/// <summary>
	/// Linear scan over every Mixture entity. The entity and component arrays from one query share
	/// order, so index i pairs them; the first match is returned, or Entity.Null when none matches.
	/// </summary>
	public static Entity FindMixture(Guid potionId)
	{
		EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery mixtureQuery = manager.CreateEntityQuery(typeof(Mixture));
		var entities = mixtureQuery.ToEntityArray(Unity.Collections.Allocator.Temp);
		var mixtures = mixtureQuery.ToComponentDataArray<Mixture>(Allocator.Temp);

		for(int i = 0; i < entities.Length; i++)
        {
			if(mixtures[i].PotionId == potionId)
            {
				return entities[i];
            }
        }

		return Entity.Null;
    }
}
