/*
 * Exposes potion, recipe, trend-modifier and demand operations of the ECS game world to Dialogue
 * System Lua scripts, each under a Lua name spelled like its method here. Most commands read the
 * default World's EntityManager directly, and many resolve their string argument through
 * FindPotion, which accepts either a GUID or a product name. Commands that edit a potion's
 * PotionAttribute buffer or the ProductModifiers singleton's buffers usually follow the edit with
 * PotionDemand.UpdateDemandTiers so demand tiers reflect it. Modifier ids and inventory serial
 * numbers come from GameState.SerialNumber, which each writer reads, post-increments and writes
 * back. GetPotionDataTable and GetBottleDataTable shape ECS data into the LuaTable results shared
 * by the query commands.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Unity.Entities;
using Unity.Collections;
using UnityEngine;
using PixelCrushers.DialogueSystem;
using Language.Lua;
using BovineLabs.Event.Systems;
using Random = UnityEngine.Random;
using FixedString128 = Unity.Collections.FixedString128;

public partial class LuaCommands : MonoBehaviour
{
	/// <summary>
	/// Methods are found by exact name through reflection, so each string must match its method's
	/// spelling; NonPublic is in the flags because every target here is private.
	/// </summary>
	private void RegisterPotionCommands()
	{
		Lua.RegisterFunction("SavePotions", this, GetType().GetMethod("SavePotions", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("LoadPotions", this, GetType().GetMethod("LoadPotions", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		Lua.RegisterFunction("GetPotionData", this, GetType().GetMethod("GetPotionData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
        Lua.RegisterFunction("MakePotions", this, GetType().GetMethod("MakePotions", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

        Lua.RegisterFunction("GetTotalPotionUnitSales", this, GetType().GetMethod("GetTotalPotionUnitSales", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
        Lua.RegisterFunction("GetTotalPotionSales", this, GetType().GetMethod("GetTotalPotionSales", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

        Lua.RegisterFunction("GetNumPotionsInShop", this, GetType().GetMethod("GetNumPotionsInShop", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
        Lua.RegisterFunction("GetNumPotionsInStock", this, GetType().GetMethod("GetNumPotionsInStock", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("AddPotionModifier", this, GetType().GetMethod("AddPotionModifier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
		
        Lua.RegisterFunction("AddPotionTrendModifier", this, GetType().GetMethod("AddPotionTrendModifier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
        Lua.RegisterFunction("RemovePotionTrendModifier", this, GetType().GetMethod("RemovePotionTrendModifier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
        Lua.RegisterFunction("GetPotionTrendModifiers", this, GetType().GetMethod("GetPotionTrendModifiers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

        Lua.RegisterFunction("RemovePotionTag", this, GetType().GetMethod("RemovePotionTag", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

        Lua.RegisterFunction("SetRecipeDemand", this, GetType().GetMethod("SetRecipeDemand", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

        Lua.RegisterFunction("GetRecipeCategory", this, GetType().GetMethod("GetRecipeCategory", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

        Lua.RegisterFunction("IsPotionEffectAvailable", this, GetType().GetMethod("IsPotionEffectAvailable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

		Lua.RegisterFunction("ChangePotionName", this, GetType().GetMethod("ChangePotionName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

        Lua.RegisterFunction("ShowPotionDemand", this, GetType().GetMethod("ShowPotionDemand", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

        // These three take a raw LuaValue[] and are registered on the Lua environment directly, so
        // they see the argument array as passed and can accept optional or mixed-type arguments.
        Lua.Environment.Register("GetPotions", new LuaFunc(this.GetPotions));
		
		Lua.Environment.Register("AddPotionTag", new LuaFunc(this.AddPotionTag));	

		Lua.Environment.Register("GetAvailableRecipes", new LuaFunc(this.GetAvailableRecipes));
	}

	/// <summary>
	/// Saves only potions that carry both Potion and PlayerProduct, so potions without the
	/// PlayerProduct component are left out of the file.
	/// </summary>
	private void SavePotions(string filename)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var potionQuery = entityManager.CreateEntityQuery(
			typeof(Potion),
			typeof(PlayerProduct));
		var nativePotions = potionQuery.ToEntityArray(Allocator.Temp);
		var products = new List<SerializedProductData>();
		foreach (var potion in nativePotions)
		{
			products.Add(new SerializedProductData(potion));
		}
		SerializedProductData.SaveProducts(filename, products);
		// The Temp entity array is released only after SaveProducts has finished reading the
		// serialized copies.
		nativePotions.Dispose();
	}

	/// <summary>
	/// Recreates player products from a save file as new entities owned by player 0; a null result
	/// from LoadProducts means nothing to load and the method returns without touching the world.
	/// </summary>
	private void LoadPotions(string filename)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var products = SerializedProductData.LoadProducts(filename);
		if (products == null)
			return;
		// A scratch cauldron used only to recompute each saved recipe's attributes, potency and
		// toxicity from its ingredients; IgnoreWorkerPerks keeps the result independent of current
		// worker perks.
		var display = new AlchemyCauldron();
		display.IgnoreWorkerPerks = true;
		var nameToLocKey = new Dictionary<string, string>();
		var table = Localize.GetTable("en");
		// Walks TutorialPotion/1 upward and stops at the first missing key, mapping each entry's
		// English text to its text in the current language; for example, if keys 1 to 3 exist, the
		// loop ends at 4 with three mappings.
		for (int i = 1; i < 10; i++)
        {
			var key = string.Format("TutorialPotion/{0}", i);
			if (!Localize.ContainsKey(key))
            {
				break;
            }
			nameToLocKey.Add(table.GetEntry(key).Value, Localize.GetText(key));
		}

		// Bottle icons are added between StartBatch and EndBatch so the whole load is handled as
		// one batch.
		GameManager.UIManager.bottleIconManager.StartBatch();
		foreach (var product in products)
		{
			Bottle productBottle = product.Bottle.ToBottle();
			// Quality is recalculated from the bottle rather than trusted from the save.
			productBottle.Quality = productBottle.CalculateQuality();
			
			// Reset is needed before every product; without it ingredients from the previous
			// product would stay in the cauldron and distort the recomputed recipe.
			display.Reset();
			foreach (var recipe in product.Recipe.Ingredients)
			{
				display.AddIngredient(recipe.ToIngredient(), recipe.CauldronPosition);
			}

			//Backwards compatibility with saved potions before these were introduced
			product.Recipe.Attributes = new List<PotionAttribute>(display.Recipe.FixedAttributes);
			product.Recipe.Potency = display.Recipe.Potency;
			product.Recipe.Toxicity = display.Recipe.Toxicity;

			// A saved potion whose name is an English tutorial name gets the localized name
			// instead; other names stay as saved.
			if (nameToLocKey.TryGetValue(product.PotionName, out var entry))
			{
				product.PotionName = entry;
			}

			// CreateProduct returns a tuple and only its first item, the product entity, is used
			// here.
			Entity productEntity = Potion.CreateProduct(product.PotionName, productBottle, product.Price, product.PricePoint, product.PriceRange, product.Recipe.ToRecipeDraft()).Item1;
			entityManager.AddComponent<PlayerProduct>(productEntity);
			entityManager.AddComponentData(productEntity, new Owner() { Player = PlayerInfo.GetPlayerEntity(0) });

			var potion = entityManager.GetComponentData<Potion>(productEntity);
			// TimeCreated is reset to zero on every loaded potion, whatever the creation step
			// stored.
			potion.TimeCreated = 0f;
			entityManager.SetComponentData(productEntity, potion);
			
			GameManager.UIManager.bottleIconManager.AddBottle(productEntity, productBottle);

		}
		GameManager.UIManager.bottleIconManager.EndBatch();
	}

	/// <summary>
	/// Returns the entity for a GUID string or, failing that, a product name. new Guid throws on
	/// text that is not a GUID, and the catch then falls back to a name lookup; a GUID that parses
	/// to all zeros skips both lookups and reaches the final Entity.Null.
	/// </summary>
	private Entity FindPotion(string idOrName)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		try
		{
			Guid id = new Guid(idOrName);
			if (id != Guid.Empty)
			{
				return Inventory.Database.GetUnit(id).entity;
			}
		}
		catch
		{
			var type = Inventory.Database.GetUnit(idOrName, out var productId);
			// A name lookup that reports an empty product id counts as not found, whatever entity
			// GetUnit returned.
			return productId == Guid.Empty ? Entity.Null : type.entity;
		}
		return Entity.Null;
	}
        
	/// <summary>
	/// Adds a global stat modifier to the game-state entity's buffer and returns its new id as a
	/// LuaNumber, or nil when the stat type or target cannot be resolved. An empty or null target
	/// leaves PriceRange, Category and BaseRecipeId unset.
	/// </summary>
	private LuaValue AddPotionModifier(string statType_, double statValue, string target, string sourceName)
	{
		GlobalModifierType statType;
		if (!Enum.TryParse(statType_, true, out statType))
		{
			Debug.LogError("AddPotionModifier: Invalid GlobalModifierType: " + statType_);
			return LuaNil.Nil;
		}
		var modifier = new Stats.GlobalModifier()
		{
			Type = statType,
			Value = (float)statValue
		};
		if (!String.IsNullOrEmpty(target))
		{
			PriceSegment priceSegment;
			// The target is tried as a PriceSegment, then a PotionCategory, then a recipe, and the
			// first match wins; since Enum.TryParse accepts numeric strings, a target such as "3"
			// always becomes a price segment and never reaches the later checks.
			if (Enum.TryParse(target, true, out priceSegment))
			{
				modifier.PriceRange = priceSegment;
			}
			else
			{
				PotionCategory potionCategory;
				if (Enum.TryParse(target, true, out potionCategory))
				{
					modifier.Category = potionCategory;
				}
				else
				{
					var recipe = Database.GetItem<Database.PotionRecipe>(target);
					if (recipe.Id != Guid.Empty)
					{
						modifier.BaseRecipeId = recipe.Id;
					}
					else
					{
						Debug.LogError("AddPotionModifier: Invalid target: " + target);
						return LuaNil.Nil;
					}
				}
			}
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

		var gameStateEntity = GameManager.Instance.GetGameStateEntity();
		var statModifiers = entityManager.GetBuffer<Stats.GlobalModifier>(gameStateEntity);

		var gameState = entityManager.GetComponentData<GameState>(gameStateEntity);
		// Post-increment: with SerialNumber 41 the modifier gets id 41 and the stored state
		// becomes 42 once SetComponentData writes it back below.
		modifier.Id = gameState.SerialNumber++;
		// A null current event is stored as an empty string.
		modifier.EventName = GameManager.QuestManager.CurrentEvent != null ? GameManager.QuestManager.CurrentEvent : "";
		modifier.SourceName = sourceName;
		entityManager.SetComponentData(gameStateEntity, gameState);
		
		statModifiers.Add(modifier);
		return new LuaNumber(modifier.Id);
	}

	/// <summary>
	/// Adds a trend modifier whose target is, in order of precedence, a product, a base recipe, a
	/// potion category or a bottle body name, and returns its id. Only the first match among the
	/// four is filled in; any identifier matching none of the first three is stored as a bottle
	/// name as given.
	/// </summary>
	private LuaValue AddPotionTrendModifier(string identifier, string tagName, double tagSign)
	{
		PotionCategory potionCategory = PotionCategory.None;
		Guid recipeId = Guid.Empty;
		Guid productId = Guid.Empty;
		string bottleName = "";

		// First see if it's a product id, so we can support seed products
		Inventory.Database.GetUnit(identifier, out productId);
		if (productId == Guid.Empty)
		{
			// Not a product, see if it's a recipe
			var recipe = Database.GetItem<Database.PotionRecipe>(identifier);
			recipeId = recipe.Id;
			if (recipe.Id == Guid.Empty)
			{
				// Not a recipe, maybe it's a category?
				if (!Enum.TryParse(identifier, true, out potionCategory))
				{
					// Not a category, check for bottle.
					bottleName = identifier;
				}
			}
		}

		PotionTag potionTag;
		// The tag is checked only after the identifier has been resolved; an invalid tag returns
		// nil before anything is stored or the serial number advanced.
		if (!Enum.TryParse(tagName, true, out potionTag))
		{
			Debug.LogError("AddPotionTrendModifier: Invalid tag name: " + tagName);
			return LuaNil.Nil;
		}

		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

		var productModifierEntity = GameManager.Singletons.GetEntity<ProductModifiers>();
		var statModifiers = entityManager.GetBuffer<ProductAttributeModifier>(productModifierEntity);
		
		var gameState = GameManager.Instance.GetGameState();
		var attribute = new PotionAttribute()
		{
			Tag = potionTag,
			Weight = (int)tagSign
		};
		// The copy from GetGameState is incremented here and only takes effect through
		// SetGameState below; the new modifier uses the pre-increment value as its id.
		int id = gameState.SerialNumber++;
		statModifiers.Add(new ProductAttributeModifier() {
			Id = id,
			ProductId = productId,
			BaseRecipeId = recipeId,
			Category = potionCategory,
			BottleBodyName = bottleName,
			Attribute = attribute,
			EventName = GameManager.QuestManager.CurrentEvent != null ? GameManager.QuestManager.CurrentEvent : ""
		});
		GameManager.Instance.SetGameState(gameState);

		// Guid.Empty is passed to UpdateDemandTiers here, as in the other tag and trend commands,
		// rather than one recipe id.
		PotionDemand.UpdateDemandTiers(Guid.Empty);
		return new LuaNumber(id);
	}

	/// <summary>
	/// Removes only the first modifier whose id equals the truncated argument; when none matches
	/// nothing is removed, yet demand tiers are still updated and nil returned.
	/// </summary>
	private LuaValue RemovePotionTrendModifier(double modifierId)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var productModifierEntity = GameManager.Singletons.GetEntity<ProductModifiers>();
		var statModifiers = entityManager.GetBuffer<ProductAttributeModifier>(productModifierEntity);
		for (int i = 0; i < statModifiers.Length; i++)
		{
			if (statModifiers[i].Id == (int)modifierId)
			{
				statModifiers.RemoveAt(i);
				break;
			}
		}
		PotionDemand.UpdateDemandTiers(Guid.Empty);
		return LuaNil.Nil;
	}

	/// <summary>
	/// Returns a Lua list with one table per trend modifier in buffer order; empty product and
	/// recipe GUIDs become empty strings so scripts can test them against "".
	/// </summary>
	private LuaValue GetPotionTrendModifiers()
	{
		LuaTable modifiers = new LuaTable();
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var productModifierEntity = GameManager.Singletons.GetEntity<ProductModifiers>();
		var statModifiers = entityManager.GetBuffer<ProductAttributeModifier>(productModifierEntity);
		foreach (var modifier in statModifiers)
		{
			LuaTable modifierInfo = new LuaTable();
			modifierInfo.SetNameValue("Id", new LuaNumber(modifier.Id));
			modifierInfo.SetNameValue("ProductId", new LuaString(modifier.ProductId == Guid.Empty ? "" : modifier.ProductId.ToString()));
			modifierInfo.SetNameValue("BaseRecipeId", new LuaString(modifier.BaseRecipeId == Guid.Empty ? "" : modifier.BaseRecipeId.ToString()));
			modifierInfo.SetNameValue("PotionCategory", new LuaString(modifier.Category.ToString()));
			modifierInfo.SetNameValue("Tag", new LuaString(modifier.Attribute.Tag.ToString()));
			modifierInfo.SetNameValue("TagSign", new LuaNumber(modifier.Attribute.Weight));
			modifierInfo.SetNameValue("EventName", new LuaString(modifier.EventName.ToString()));
			modifiers.AddValue(modifierInfo);
		}
		return modifiers;
	}

	/// <summary>
	/// Reads the ledger with Int32.MaxValue days, then totals sales with GetTotalAmount, whereas
	/// GetTotalPotionSales uses GetTotal on the same read.
	/// </summary>
	private LuaValue GetTotalPotionUnitSales()
	{
		var ledger = new LedgerReader();
		ledger.ReadDays(Int32.MaxValue);
		return new LuaNumber(ledger.GetTotalAmount(Ledger.TransactionType.Sales));
	}

	private LuaValue GetTotalPotionSales()
	{
		var ledger = new LedgerReader();
		ledger.ReadDays(Int32.MaxValue);
		return new LuaNumber(ledger.GetTotal(Ledger.TransactionType.Sales));
	}

	/// <summary>
	/// Counts single units of the potion in shop cabinets; an unknown id logs an error and returns
	/// 0, which Lua cannot tell apart from a real count of zero.
	/// </summary>
	private LuaValue GetNumPotionsInShop(string potionId)
	{
		var potionEntity = FindPotion(potionId);
		if (potionEntity == Entity.Null)
		{
			Debug.LogError("GetNumPotionsInShop: no potion found, id: " + potionId);
			return new LuaNumber(0);
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var potion = entityManager.GetComponentData<Potion>(potionEntity);
		var item = InventoryUnit.MakeItem(potion.Id, 1, InventoryItemType.Potion);
		int result = Inventory.GetNumUnitsInShopCabinets(item);
		return new LuaNumber(result);
	}

	private LuaValue GetNumPotionsInStock(string potionId)
	{
		var potionEntity = FindPotion(potionId);
		if (potionEntity == Entity.Null)
		{
			Debug.LogError("GetNumPotionsInStock: no potion found, id: " + potionId);
			return new LuaNumber(0);
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var potion = entityManager.GetComponentData<Potion>(potionEntity);
		var item = InventoryUnit.MakeItem(potion.Id, 1, InventoryItemType.Potion);
		// Unlike the shop count, stock is counted with a crate item, so IsCrate is set before
		// querying.
		item.IsCrate = true;
		int result = Inventory.GetNumUnitsInStock(item);
		return new LuaNumber(result);
	}

	/// <summary>
	/// An unknown potion yields an empty table rather than nil, so callers should check for the Id
	/// field.
	/// </summary>
	private LuaTable GetPotionData(string potionId)
	{
		var potionEntity = FindPotion(potionId);
		if (potionEntity == Entity.Null)
		{
			Debug.LogError("GetPotionData: no potion found, id: " + potionId);
			return new LuaTable();
		}
		return GetPotionDataTable(potionEntity);
	}

	/// <summary>
	/// Expects at least one argument, since args[0] is read unconditionally. A string filters by a
	/// PotionCategory name and an invalid name returns an empty list; any other value is handed to
	/// TableToMarketSegment.
	/// </summary>
	private LuaValue GetPotions(LuaValue[] args)
	{
		LuaTable potionData = new LuaTable();
		MarketSegment market = new MarketSegment();
		PotionCategory category = PotionCategory.None;
		var categoryName = args[0] as LuaString;
		if (categoryName != null)
		{
			if (!Enum.TryParse(categoryName.Text, true, out category))
			{
				Debug.LogError("GetPotions: Invalid category name: " + categoryName.Text);
				return potionData;
			}
		}
		else
		{
			market = TableToMarketSegment(args[0] as LuaTable);
		}

		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var productQuery = entityManager.CreateEntityQuery(
			new EntityQueryDesc
			{
				All = new ComponentType[] { ComponentType.ReadOnly<InventorySKU>(), ComponentType.ReadOnly<Potion>() },
				None = new ComponentType[] { ComponentType.ReadOnly<Potion.Removed>() }
			});
		// Both arrays come from the same query, so index i refers to the same potion in each;
		// removed potions are excluded by the query's None clause.
		var nativeEntities = productQuery.ToEntityArray(Allocator.TempJob);
		var productData = productQuery.ToComponentDataArray<Potion>(Allocator.TempJob);


		for (int i = 0; i < nativeEntities.Length; i++)
		{
			// A market segment with a category takes precedence; otherwise a category of None
			// returns every potion and a parsed category keeps only potions in it.
			if (market.Category != PotionCategory.None)
			{
				if (productData[i].Category == market.Category)
				{
					potionData.AddValue(GetPotionDataTable(nativeEntities[i]));
				}
			}
			else
			{
				if (category == PotionCategory.None || productData[i].Category == category)
				{
					potionData.AddValue(GetPotionDataTable(nativeEntities[i]));
				}
			}
		}

		// The TempJob arrays and the query created here are all disposed before returning.
		nativeEntities.Dispose();
		productData.Dispose();
		productQuery.Dispose();
		return potionData;
	}

	/// <summary>
	/// Builds the Lua view of one product. The entity must have Potion, Bottle, Owner,
	/// Shop.PriceTag and a PotionAttribute buffer, and its RecipeId must resolve in the inventory
	/// database, because every one of them is read without a check.
	/// </summary>
	public static LuaTable GetPotionDataTable(Entity product)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var potion = entityManager.GetComponentData<Potion>(product);
		var bottle = entityManager.GetComponentData<Bottle>(product);
		var recipeEntity = Inventory.Database.GetUnit(potion.RecipeId).entity;
		var recipe = entityManager.GetComponentData<Recipe>(recipeEntity);
		var owner = entityManager.GetComponentData<Owner>(product);	
		var price = entityManager.GetComponentData<Shop.PriceTag>(product);	

		LuaTable table = new LuaTable();
		table.SetNameValue("Id", new LuaString(potion.Id.ToString()));
		table.SetNameValue("Name", new LuaString(potion.Name.ToString()));
		table.SetNameValue("Grade", new LuaNumber(potion.Grade));
		table.SetNameValue("Price", new LuaNumber(price.Price));
		table.SetNameValue("PricePoint", new LuaNumber(price.PricePoint));
		// BasePrice is looked up by using PricePoint as an index into the scenario's price point
		// list, so PricePoint must lie within that list.
		table.SetNameValue("BasePrice", new LuaNumber(GameManager.Config.scenario.potionPricePoints[price.PricePoint]));
		table.SetNameValue("RecipeId", new LuaString(recipe.Id.ToString()));
		table.SetNameValue("BaseRecipeId", new LuaString(recipe.BaseRecipeId.ToString()));
		table.SetNameValue("OwnerId", new LuaNumber(owner.PlayerIndex));
		table.SetNameValue("Potency", new LuaNumber(recipe.Potency));
		table.SetNameValue("BottleQuality", new LuaNumber(bottle.Quality));
		table.SetNameValue("Category", new LuaString(potion.Category.ToString()));
		table.SetNameValue("Bottle", GetBottleDataTable(bottle));
		table.SetNameValue("TimeCreated", new LuaNumber(potion.TimeCreated));
		table.SetNameValue("TimeFirstStocked", new LuaNumber(potion.TimeFirstStocked));
		LuaTable tags = new LuaTable();
		var attributes = entityManager.GetBuffer<PotionAttribute>(product);
		foreach (var attribute in attributes)
		{
			tags.AddValue(new LuaString(attribute.Tag.ToString()));
		}
		table.SetNameValue("Tags", tags);

        // Superior is set only when the component is present, so in Lua it is nil for ordinary
        // potions.
        if (entityManager.HasComponent<Potion.Superior>(product))
        {
			var superior = entityManager.GetComponentData<Potion.Superior>(product);
			table.SetNameValue("Superior", new LuaNumber(superior.Time));
		}

		// Appeal is calculated with Entity.Null as the second argument.
		float appeal = Potion.CalculateTotalAppeal(product, Entity.Null);
		table.SetNameValue("Appeal", new LuaNumber(appeal));
		return table;
	}

	/// <summary>
	/// Costs and quality come back as numbers and the four sprite fields as their string form.
	/// </summary>
	public static LuaTable GetBottleDataTable(Bottle bottle)
	{
		LuaTable table = new LuaTable();
		table.SetNameValue("BottleCost", new LuaNumber(bottle.BottleCost));
		table.SetNameValue("CapCost", new LuaNumber(bottle.CapCost));
		table.SetNameValue("TrinketCost", new LuaNumber(bottle.TrinketCost));
		table.SetNameValue("Quality", new LuaNumber(bottle.Quality));
		table.SetNameValue("BodySprite", new LuaString(bottle.BodySprite.ToString()));
		table.SetNameValue("NeckSprite", new LuaString(bottle.NeckSprite.ToString()));
		table.SetNameValue("CapSprite", new LuaString(bottle.CapSprite.ToString()));
		table.SetNameValue("DecalSprite", new LuaString(bottle.DecalSprite.ToString()));
		return table;
	}
	
	/// <summary>
	/// Takes potion id, tag name and sign, plus an optional duration in days. The first three are
	/// cast without checks, so a missing or wrongly typed argument throws instead of returning nil.
	/// </summary>
	private LuaValue AddPotionTag(LuaValue[] args)
	{
		string potionId = ((LuaString)args[0]).Text;
		string tagName = ((LuaString)args[1]).Text;
		float sign = (float)((LuaNumber)args[2]).Number;

		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var potionEntity = FindPotion(potionId);
		if (potionEntity == Entity.Null)
		{
			Debug.LogError("AddPotionTag: no potion found, id: " + potionId);
			return LuaNil.Nil;
		}
		PotionTag potionTag;
		if (!Enum.TryParse(tagName, true, out potionTag))
		{
			Debug.LogError("AddPotionTag: invalid tag: " + tagName);
			return LuaNil.Nil;
		}

		float endTime = 0f;
		if (args.Length > 3)
		{
			float lengthDays = (float)((LuaNumber)args[3]).Number;
			var gameTime = GameManager.Singletons.Get<GameTime>();
			// Duration in days becomes an absolute game time: with 2 days and 10 seconds per game
			// hour, endTime is the current time plus 24 × 2 × 10 = 480. Without the fourth
			// argument endTime stays 0.
			endTime = gameTime.Time + 24f * lengthDays * GameManager.Config.time.secondsPerGameHour;
		}

		var attributes = entityManager.GetBuffer<PotionAttribute>(potionEntity);
		for (int i = 0; i < attributes.Length; i++)
		{
			var attribute = attributes[i];
			// An existing tag is overwritten in place and the method returns at once, so only a
			// newly added tag reaches the UpdateDemandTiers call below.
			if (attribute.Tag == potionTag)
			{
				attribute.Weight = (int)sign;
				attribute.EndTime = endTime;
				attributes[i] = attribute;
				return LuaNil.Nil;
			}
		}
		attributes.Add(new PotionAttribute() { Tag = potionTag, Weight = (int)sign, EndTime = endTime });

		PotionDemand.UpdateDemandTiers(Guid.Empty);
		return LuaNil.Nil;
	}
	
	/// <summary>
	/// Removes every attribute with the given tag from the potion; an unknown potion or tag only
	/// logs an error.
	/// </summary>
	private void RemovePotionTag(string potionId, string tagName)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var potionEntity = FindPotion(potionId);
		if (potionEntity == Entity.Null)
		{
			Debug.LogError("RemovePotionTag: no potion found, id: " + potionId);
			return;
		}
		PotionTag potionTag;
		if (!Enum.TryParse(tagName, true, out potionTag))
		{
			Debug.LogError("RemovePotionTag: invalid tag: " + tagName);
			return;
		}

		var attributes = entityManager.GetBuffer<PotionAttribute>(potionEntity);
		if (attributes.Length == 0)
		{
			// An empty buffer returns before the demand-tier update.
			return;
		}
		// Iterating backwards keeps RemoveAt from shifting unvisited entries, so duplicate tags
		// are all removed.
		for (int i = attributes.Length-1; i >= 0; i--)
		{
			if (attributes[i].Tag == potionTag)
			{
				attributes.RemoveAt(i);
			}
		}
		
		PotionDemand.UpdateDemandTiers(Guid.Empty);
	}

	/// <summary>
	/// Deposits the given number of single crated units of a named product into warehouses. The
	/// amount is truncated, so 2.9 makes 2 units and values below 1 make none.
	/// </summary>
	private void MakePotions(string potionName, double amount)
	{
		Guid productId;
		var type = Inventory.Database.GetUnit(potionName, out productId);
		if (productId == Guid.Empty)
		{
			Debug.LogError("MakePotions: Product " + potionName + " not found");
			return;
		}
		var unit = InventoryUnit.MakeItem(productId, 1, InventoryItemType.Potion);
		unit.IsCrate = true;
		unit.CrateSize = GameManager.Config.alchemy.potionCrateSize;
		var potions = (int)amount;
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		// The warehouse set comes from the NPCDeliverItems system's query; entity and
		// InventoryHolder arrays share its indices.
		var getInventoriesQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().warehouseInventoriesQuery;
		var nativeEntities = getInventoriesQuery.ToEntityArray(Allocator.TempJob);
		var nativeInventories = getInventoriesQuery.ToComponentDataArray<Inventory.InventoryHolder>(Allocator.TempJob);
		var gameState = GameManager.Instance.GetGameState();
		for (int a = 0; a < potions; a++)
		{
			bool needsToBeDeposited = false;
			// Each unit goes to the first warehouse with room; needsToBeDeposited turns true once
			// it is placed and ends the search. A unit for which no warehouse has space is skipped
			// without any log.
			for (int i = 0; i < nativeEntities.Length && !needsToBeDeposited; i++)
			{
				var inventory = entityManager.GetBuffer<InventoryUnit>(nativeEntities[i]);
				// The InventoryHolder values are the snapshot taken before the loop, while the
				// inventory buffer is read fresh for every check.
				if (Inventory.HasEnoughSpace(nativeInventories[i], inventory, unit))
				{
					// Each deposited unit gets its own serial number; the incremented game state
					// is written back once after all units.
					unit.SerialNumber = gameState.SerialNumber++;
					Inventory.AddItems(entityManager, nativeEntities[i], unit, 1);
					needsToBeDeposited = true;
				}
			}
		}
		nativeEntities.Dispose();
		nativeInventories.Dispose();
		GameManager.Instance.SetGameState(gameState);
	}

	/// <summary>
	/// recipeId must be a GUID string; new Guid throws for anything else and this method has no
	/// catch.
	/// </summary>
	private LuaValue GetRecipeCategory(string recipeId)
	{
		var recipe = Database.GetItem<Database.PotionRecipe>(new Guid(recipeId));
		return new LuaString(recipe.Category.ToString());
	}

	private LuaValue IsPotionEffectAvailable(string effectName)
	{
		PotionEffect effect;
		// An unknown effect name returns false after logging, the same value as an effect that is
		// not available.
		if (!Enum.TryParse(effectName, true, out effect))
		{
			Debug.LogError("Invalid PotionEffect: " + effectName);
			return LuaBoolean.False;
		}
		return LuaBoolean.From(Ingredient.IsMainEffectAvailable(effect));
	}

	/// <summary>
	/// Renames the potion and keeps its recipe and one mixture in step. oldName goes through
	/// FindPotion, so it may be a GUID or the current name; the database entry, Potion component
	/// and DebugName are all given the new name.
	/// </summary>
	private void ChangePotionName(string oldName, string newName)
	{
		var potionEntity = FindPotion(oldName);
		if (potionEntity == Entity.Null)
		{
			Debug.LogError("ChangePotionName: " + oldName + " not found");
			return;
		}
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var potion = entityManager.GetComponentData<Potion>(potionEntity);
		Inventory.Database.ChangeName(potion.Id, newName);
		var debugName = entityManager.GetComponentData<DebugName>(potionEntity);
		potion.Name = newName;
		debugName.Value = newName;
		entityManager.SetComponentData(potionEntity, potion);
		entityManager.SetComponentData(potionEntity, debugName);

		var recipeEntity = Inventory.Database.GetUnit(potion.RecipeId).entity;
		var recipe = entityManager.GetComponentData<Recipe>(recipeEntity);
		debugName = entityManager.GetComponentData<DebugName>(recipeEntity);
		// The recipe name is built from the localized Alchemy/RecipeFormat text with the new
		// potion name, and its DebugName gets a "Recipe: " prefix.
		var nameKey = Localize.GetText("Alchemy/RecipeFormat", newName);
		recipe.Name = nameKey;
		Inventory.Database.ChangeName(recipe.Id, nameKey);
		debugName.Value = "Recipe: " + nameKey;
		entityManager.SetComponentData(recipeEntity, recipe);
		entityManager.SetComponentData(recipeEntity, debugName);
	
		var mixtureQuery = entityManager.CreateEntityQuery(typeof(Mixture));
		var mixtureEntities = mixtureQuery.ToEntityArray(Allocator.TempJob);
		var mixtures = mixtureQuery.ToComponentDataArray<Mixture>(Allocator.TempJob);
		for (int i = 0; i < mixtures.Length; i++)
        {
			// Only the first mixture whose PotionId matches is renamed, because the loop breaks
			// after it.
			if (mixtures[i].PotionId == potion.Id)
            {
				var mixture = mixtures[i];
				var mixtureName = Localize.GetText("Alchemy/MixtureFormat", newName);
				mixture.Name = mixtureName;
				Inventory.Database.ChangeName(mixtures[i].Id, mixtureName);
				entityManager.SetComponentData(mixtureEntities[i], mixture);
				entityManager.SetComponentData(mixtureEntities[i], new DebugName() { Value = mixtureName});
				break;
			}
        }
		mixtureEntities.Dispose();
		mixtures.Dispose();
		mixtureQuery.Dispose();
	}

	/// <summary>
	/// Returns the ids of recipes whose Effect and Element are both provided by some available
	/// ingredient. The pool is stocked ingredients, the result ingredients of owned seed artifacts
	/// and, optionally, a Lua list of ingredient names in args[0].
	/// </summary>
	private LuaValue GetAvailableRecipes(LuaValue[] args)
    {
		var effects = new HashSet<PotionEffect>();
		var ingredients = Inventory.GetIngredientsInStock();
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		foreach (var (seed, _) in Artifacts.GetOwnedSeedArtifacts())
		{
			Entity entity = EntityPrefabManager.GetPrefab(seed);
			var seedArtifact = entityManager.GetComponentData<SeedArtifact>(entity);
			// Seed artifact results are added to the collection returned by GetIngredientsInStock
			// before effects are gathered.
			ingredients.Add(seedArtifact.ResultIngredient);
		}
		foreach (var ingredient in ingredients)
        {
			var ingredientData = Database.GetItem<Database.Ingredient>(ingredient);
			foreach (var effect in ingredientData.Effects)
            {
				effects.Add(effect);
            }
        }
		if (args.Length != 0)
        {
			var ingredientList = args[0] as LuaTable;
			if (ingredientList == null)
            {
				Debug.LogError("GetAvailableRecipes: invalid argument");
			}
			else
			{
				foreach (var val in ingredientList.ListValues)
	            {
					// Every value in the list must be a string, since a non-string makes the
					// as-cast null and reading Text then throws.
					var ingredient = Database.GetItem<Database.Ingredient>((val as LuaString).Text);
					foreach (var effect in ingredient.Effects)
					{
						effects.Add(effect);
					}
				}
			}
			
        }
        
        LuaTable result = new LuaTable();
		foreach (var recipe in Database.GetItems<Database.PotionRecipe>())
        {
			// Both the effect and the element must be present, but they may come from different
			// ingredients.
			if (effects.Contains(recipe.Effect) && effects.Contains(recipe.Element))
            {
				result.AddValue(new LuaString(recipe.Id.ToString()));
			}
        }
		return result;
    }

	/// <summary>
	/// Builds a text report: each tracked category on its own line, followed by its recipes' demand
	/// entries indented by two spaces as "name: tag".
	/// </summary>
	private string ShowPotionDemand()
	{
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var productModifierEntity = GameManager.Singletons.GetEntity<ProductModifiers>();
        var demandTags = entityManager.GetBuffer<ProductDemand>(productModifierEntity);
		StringBuilder sb = new StringBuilder();
		foreach (var category in GameConfiguration.TrackedPotionCategories)
		{
			sb.Append(category.ToString() + "\n");
			List<ProductDemand> recipesInCategory = new List<ProductDemand>();
			foreach (var demandTag in demandTags)
			{
				Database.PotionRecipe recipe = Database.GetItem<Database.PotionRecipe>(demandTag.BaseRecipeId);
				if (recipe.Category == category)
				{
					recipesInCategory.Add(demandTag);
				}
			}
			// Comparing b to a sorts by descending demand rank, so the highest-ranked recipe is
			// printed first.
			recipesInCategory.Sort((ProductDemand a, ProductDemand b) => { return b.DemandTag.GetDemandRank().CompareTo(a.DemandTag.GetDemandRank()); });
			foreach(var recipeDemand in recipesInCategory)
            {
				var demandTag = recipeDemand;
				Database.PotionRecipe recipe = Database.GetItem<Database.PotionRecipe>(demandTag.BaseRecipeId);
				sb.Append("  " + recipe.Name + ": " + demandTag.DemandTag.ToString() + "\n");
			}
		}
		
		return sb.ToString();
	}

	/// <summary>
	/// Sets the demand tag of one recipe's existing ProductDemand entry. The recipe is looked up by
	/// its name first and then by GUID; an id that is not a GUID logs and returns.
	/// </summary>
	private void SetRecipeDemand(string recipeId, string tagName)
	{
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var recipe = Database.GetItem<Database.PotionRecipe>(recipeId);
		if (recipe.Id == Guid.Empty)
		{
			try
			{
				recipe = Database.GetItem<Database.PotionRecipe>(new Guid(recipeId));
			} catch
            {
				Debug.Log("SetRecipeDemand: Invalid recipe id: " + recipeId);
				return;
            }
		}

		PotionTag potionTag;
		if (!Enum.TryParse(tagName, true, out potionTag))
		{
			Debug.LogError("SetRecipeDemand: invalid tag: " + tagName);
			return;
		}
		var productModifierEntity = GameManager.Singletons.GetEntity<ProductModifiers>();
		var demandTags = entityManager.GetBuffer<ProductDemand>(productModifierEntity);
		// Only an existing entry for the recipe is changed; a recipe with no entry is left without
		// one, and an entry that already has the requested tag returns without refreshing demand
		// tiers.
		for (int i = 0; i < demandTags.Length; i++)
		{
			var demandTag = demandTags[i];
			if (demandTag.BaseRecipeId == recipe.Id)
			{
				if (demandTag.DemandTag == potionTag)
				{
					return;
                }
				demandTag.DemandTag = potionTag;
				demandTags[i] = demandTag;

				// Unlike the other commands, this passes the specific recipe id to
				// UpdateDemandTiers instead of Guid.Empty.
				PotionDemand.UpdateDemandTiers(recipe.Id);
				return;
			}
		}
	}
}
