/*
 * Runs each customer's cabinet-check task as a three-stage state machine. The first stage decides
 * whether the cabinet's first slot is worth browsing and reserves it, the second waits out a
 * random browsing time, and the third decides the purchase. CheckPurchase turns potion tags, room,
 * research, worker traits and price segment into an appeal score and rolls against it. On a buy,
 * OnUpdate moves one unit into the customer's inventory and charges credits and stamina; on a
 * pass, FindSomethingNegative (with FindImprovementTag as fallback) picks the bubble icon,
 * animation and localized reaction text. Structural changes and the customer's updated state go
 * through one EntityCommandBuffer played back after the loop, while cabinet reservations and the
 * task's action buffer are edited in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using BovineLabs.Event.Systems;
using Unity.Transforms;
using PixelCrushers.DialogueSystem;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(Customer.CustomerActionPlanner))]
public class CustomerCheckCabinet : SystemBase 
{
    protected override void OnCreate()
    {
        // OnUpdate, including its GetSingleton<GameTime> call, is not reached until an entity with
        // GameInitialized exists.
        RequireSingletonForUpdate<GameInitialized>();
    }

    private readonly string[] _noPurchaseAnimations = {
        "Shrug",
        "Pass Disgusted",
        "Pass Shocked"
    };

    /// <summary>
    /// One of these names is picked at random as the customer's mood bubble after a successful
    /// purchase.
    /// </summary>
    private readonly string[] _purchaseIcons = {
        "signal-exit-happy1",
        "signal-exit-happy2"
    };

    private readonly string[] _noPurchaseIcons = {
        "iconbubble-dots",
        "iconbubble-foul",
        "iconbubble-exclamationmark"
    };
    
    /// <summary>
    /// Pre-check used before browsing. It reads only the first cabinet slot's item, resolves its
    /// potion entity through the inventory database, and returns true when the potion's category
    /// appears anywhere in the customer group's PotionCategories list. It returns false when the
    /// item resolves to Entity.Null. Unlike CheckPurchase it looks at neither hot tags nor price,
    /// so a hot potion outside the group's categories is skipped here unless the cabinet sets
    /// AlwaysCheckCabinet.
    /// </summary>
    private bool CheckPotionCategory(DynamicBuffer<InventoryUnit> cabinetSlots, in Customer.State customer)
    {
        var itemId = cabinetSlots[0].ItemId;
        var potionEntity = Inventory.Database.GetUnit(itemId).entity;
        if (potionEntity == Entity.Null)
        {
            return false;
        }
        var potion = GetComponent<Potion>(potionEntity);
        var customerGroup = Database.GetItem<Database.CustomerGroup>(customer.CustomerGroupId);
        // The index of the match is recorded, but only whether a match was found affects the
        // result.
        var customerIsInterested = -1;
        for (int i = 0; i < customerGroup.PotionCategories.Length; ++i)
        {
            if (potion.Category == customerGroup.PotionCategories[i])
            {
                customerIsInterested = i;
                break;
            }
        }
        if (customerIsInterested == -1)
        {
            return false;
        }
            
        return true;
    }
    
    /// <summary>
    /// Decides whether the customer buys one unit of product at the given price, changing
    /// customer.Mood on a category mismatch and reporting reasons through purchaseFlags. Hard
    /// rejections return before any roll: a Bulk/Premium clash without a hot tag, and a price above
    /// Credits. Otherwise an appeal score is built up and compared against 0–99 draws, so appeal
    /// acts as a percent chance per roll.
    /// </summary>
    private static bool CheckPurchase(
        Entity product,
        int price,
        Entity customerEntity,
        ref Customer.State customer,
        Entity room,
        Storage.ShopCabinetModifiers cabinetModifiers,
        out Inventory.ShopInventory.PurchaseFlags purchaseFlags)
    {
        // Flags start empty and are OR-ed in as checks run. The caller reads TooExpensive and Hot,
        // and FindSomethingNegative reads WrongPriceSegment, even when the result is false.
        purchaseFlags = Inventory.ShopInventory.PurchaseFlags.None;
        
        // Being static, the method reads components through the default world's EntityManager
        // rather than the system's own lookups.
        EntityManager entities = World.DefaultGameObjectInjectionWorld.EntityManager;
        var customerGroup = Database.GetItem<Database.CustomerGroup>(customer.CustomerGroupId);
        var potion = entities.GetComponentData<Potion>(product);

        var customerIsInterested = true;

        Debug.Log($"*** check purchase: potion {potion.Name} category {potion.Category} customergroup {customerGroup.Name} price {price}");
        bool hasHotTag = false;
        
        // hotness        
        var bottle = entities.GetComponentData<Bottle>(product);
        // baseHotness sums the appeal of every product modifier and is later added to appeal
        // unconditionally. hotness only sums modifiers whose tag is hot or Trend_Hyped, and it
        // serves as the percent chance in the trend check below.
        var baseHotness = 0f;
        var hotness = 0f;
        // The modifier list is a NativeList that has to be disposed; each return path below
        // disposes it first.
        NativeList<PotionAttribute> modifiers = ProductModifiers.GetPotionModifiers(potion, bottle); 
        foreach(var potionModifier in modifiers)
        {
            var appealValue = GameManager.Config.GetPotionAppeal(
                potionModifier.Tag,
                potion.Potency,
                potionModifier.Weight);
            baseHotness += appealValue;
            if (PotionTagExtensions.IsHot(potionModifier.Tag) || 
                potionModifier.Tag == PotionTag.Trend_Hyped)
            {
                hotness += appealValue;
                hasHotTag = true;
            }
        }
        
        // check category
        var potionCategory = -1;
        // potionCategory becomes the index of the potion's category in the group's list: 0 for the
        // first entry, higher for later ones, -1 when absent. The index decides between the 1.0
        // and 0.5 category modifier applied before rolling.
        for (int i = 0; i < customerGroup.PotionCategories.Length; ++i)
        {
            if (potion.Category == customerGroup.PotionCategories[i])
            {
                potionCategory = i;
                break;
            }
        }
        // A hot tag overrides a category mismatch. Without one the customer is marked not
        // interested, but the method continues, so the trend check further down makes the final
        // call. The mood is replaced by Sad and NoMainCategoryProducts only when the customer is
        // not already Happy; this drops any other mood bits.
        if (potionCategory == -1 && !hasHotTag)
        {
            Debug.Log(" -> category mismatch");
            customerIsInterested = false;

            if (!customer.Mood.HasFlag(Customer.Mood.Happy))
            {
                customer.Mood = Customer.Mood.Sad | Customer.Mood.NoMainCategoryProducts;
            }
        }
        
        // check price class
        var potionPriceSegment = Customer.ProfileToPriceSegment(customer.Profile);
        // Only the two extremes are rejected here: a Bulk customer facing a Premium potion, or the
        // reverse, unless the potion carries a hot tag. Any other mismatch is handled by the
        // price-segment bonus further down.
        if (!hasHotTag)
        {
            if((potionPriceSegment == PriceSegment.Bulk && potion.PriceRange == PriceSegment.Premium) ||
               (potionPriceSegment == PriceSegment.Premium && potion.PriceRange == PriceSegment.Bulk))
            {
                purchaseFlags |= Inventory.ShopInventory.PurchaseFlags.WrongPriceSegment;
                modifiers.Dispose();
                return false;
            }
        }
        
        // check price
        if (price > customer.Credits)
        {
            purchaseFlags |= Inventory.ShopInventory.PurchaseFlags.TooExpensive;
            modifiers.Dispose();
            return false;
        }
        
        // appeal
        bool hasPraised = false;
        bool hasAdored = false;
        // Appeal starts from the potion's own PotionAttribute buffer, with each tag scored by
        // config from the potion's Potency and the tag's weight. The loop also notes the Praised
        // and Adored trend tags for the multiplier below.
        var potionAttributes = entities.GetBuffer<PotionAttribute>(product);
        float appeal = 0;
        foreach(var potionAttribute in potionAttributes)
        {
            appeal += GameManager.Config.GetPotionAppeal(
                potionAttribute.Tag,
                potion.Potency,
                potionAttribute.Weight);
            
            if(potionAttribute.Tag == PotionTag.Trend_Praised)
            {
                hasPraised = true;
            }
            
            if(potionAttribute.Tag == PotionTag.Trend_Adored)
            {
                hasAdored = true;
            }
        }
        
        // don't forget the decoration
        appeal += Room.CalculateAppealBonus(room);
        
        // Product modifiers add their full appeal here whether or not they are hot; only the Hot
        // flag depends on hasHotTag.
        appeal += baseHotness;
        if (hasHotTag)
        {
            purchaseFlags |= Inventory.ShopInventory.PurchaseFlags.Hot;
        }

        // research
        appeal += Stats.GetGlobalModifier(GlobalModifierType.Appeal, potion.BaseRecipeId, potion.Category, potion.PriceRange);
        
        // worker traits
        WorkerTraits.GetTotalValues(WorkerTrait.Acclaimed, out var acclaimedAppealBonus, out var acclaimedPurchaseCheck);
        // The Acclaimed bonus comes from WorkerTraits.GetTotalValues without reference to the
        // room. Potion_Whisperer bonuses are added per worker, and only when that worker's
        // CurrentRoom equals the room passed in.
        appeal += acclaimedAppealBonus;
        // Workers come from the query held by WorkManager.AssignOrders in the default world.
        var npcQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
        var workerEntities = npcQuery.ToEntityArray(Allocator.Temp);
        foreach (var worker in workerEntities)
        {
            var npcState = entities.GetComponentData<NPC.State>(worker);
            if(npcState.CurrentRoom != room) continue;
            
            var workerTraits = entities.GetBuffer<WorkerTraitEntry>(worker);
            WorkerTraits.GetValues(workerTraits, WorkerTrait.Potion_Whisperer, out var appealBonus, out var _);
            
            appeal += appealBonus;
        }
        
        // The multiplier applies to everything summed so far, and Adored takes precedence over
        // Praised rather than stacking with it. Appeal 40 becomes 50 with Adored and 46 with
        // Praised.
        if(hasAdored)
        {
            appeal *= 1.25f;
        }
        else if(hasPraised)
        {
            appeal *= 1.15f;
        }
        
        // A potion matching the customer's profile segment adds a flat config bonus. Otherwise the
        // config's non-matching bonus is scaled by a counter and WrongPriceSegment is flagged. The
        // counter starts at 1 and grows by one for each non-empty stack in the customer's
        // inventory whose potion is also outside the customer's segment; two such potions already
        // carried give a factor of 3.
        if(potion.PriceRange == potionPriceSegment)
        {
            appeal += GameManager.Config.customers.matchingPriceSegmentAppealBonus;
        }
        else
        {
            var inventoryEntity = entities.GetComponentData<NPC.State>(customerEntity).Inventory;
            var slots = entities.GetBuffer<InventoryUnit>(inventoryEntity);
            float customersMatchingPotions = 1;
            foreach (var unit in slots)
            {
                if (unit.StackCount <= 0) continue;
                var unitEntity = Inventory.Database.GetUnit(unit.ItemId).entity;
                var itemPotion = entities.GetComponentData<Potion>(unitEntity);
                if(itemPotion.PriceRange == potionPriceSegment) continue;
                customersMatchingPotions++;
            }
            appeal += GameManager.Config.customers.nonMatchingPriceSegmentAppealBonus * customersMatchingPotions;
            purchaseFlags |= Inventory.ShopInventory.PurchaseFlags.WrongPriceSegment;
        }
    
        // tutorial
        var tutorialDone = DialogueLua.GetVariable("StartEventDone").AsBool;
        if (!tutorialDone)
        {
            appeal = Mathf.Max(appeal, 66.0f);
        }
        
        if (GameManager.Tutorial.CustomerModifier())
        {
            appeal = 100.0f;
        }
        
        // VIP
        if (potion.PriceRange == PriceSegment.Premium)
        {
            appeal += cabinetModifiers.PremiumPotionAppealBonus;
        }
        
        // pass if customer is not interested in buying a potion of this category
        if (!customerIsInterested)
        {
            // unless it's really hot
            var check = UnityEngine.Random.Range(0, 100);
            // Random.Range with ints excludes the upper bound, so check is 0–99 and the chance of
            // passing is the truncated hotness in percent. On success potionCategory is set to 0,
            // so the potion gets the full 1.0 category modifier.
            if (check < (int)hotness)
            {
                Debug.Log($"  trend check ({hotness}) successful, appeal modifier {baseHotness}");
                potionCategory = 0;
            }
            else
            {
                Debug.Log($"  trend check failed, no purchase");
                modifiers.Dispose();
                return false;
            }
        }
            
        // buy?
        var roomStatsLookup = World.DefaultGameObjectInjectionWorld
                                   .GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();
        // The customer gets one roll plus the room's NumPurchaseRolls stat, read from its
        // RoomContentEntry buffer and truncated to int.
        var numRolls = 1;
        {
            var stats = entities.GetBuffer<RoomContentEntry>(room);
            numRolls += (int)Stats.GetModifier(roomStatsLookup, stats, StatType.NumPurchaseRolls);
        }
        
        // The first-listed category or any hot tag keeps full appeal, while a potion from a later
        // category in the list is halved. Example: appeal 60 in the group's second category
        // becomes 30 before the global PurchaseCheckBonus is added.
        var categoryCheckModifier = potionCategory == 0 || hasHotTag ? 1.0f : 0.5f;
        appeal *= categoryCheckModifier;
        appeal += Stats.GetGlobalModifier(GlobalModifierType.PurchaseCheckBonus);
        var bought = false;
        // A roll succeeds when truncated appeal minus a 0–99 draw is non-negative, and the loop
        // stops at the first success. Appeal 30 succeeds on 31 of 100 draws, and two rolls give
        // about 52%. Appeal of 99 or more always succeeds, and negative appeal never does.
        for (var i = 0; i < numRolls && !bought; i++)
        {
            var check = (int)appeal - UnityEngine.Random.Range(0, 100);
            Debug.Log($"  purchase roll: appeal {appeal} ({categoryCheckModifier}) -> {check}");
            if (check < 0) continue;
            bought = true;
        }

        // Superior potions get one extra roll with the same appeal after all regular rolls fail;
        // only a buy from this roll sets the Superior flag.
        if (!bought && entities.HasComponent<Potion.Superior>(product))
        {
            var check = (int)appeal - UnityEngine.Random.Range(0, 100);
            if (check >= 0)
            {
                purchaseFlags |= Inventory.ShopInventory.PurchaseFlags.Superior;
                bought = true;
            }
            Debug.Log($"    superior roll: appeal {appeal} ({categoryCheckModifier}) -> {check}");
        }
        
        modifiers.Dispose();
        return bought;
    }

    /// <summary>
    /// Reasons a customer can give for passing. They are stored as ints in a hash set, so each
    /// reason counts once however many tags triggered it, which keeps the random pick uniform over
    /// distinct reasons.
    /// </summary>
    private enum NegativePotionFeatures
    {
        None,
        TooExpensiveForGrade,
        ShouldNotHaveAntiToxin,
        ShouldNotHaveToxin,
        Impure,
        InappropriateTaste,
        Rivaled,
        WrongPriceSegment
    }
    
    /// <summary>
    /// Builds the pass reaction for a rejected purchase. It collects candidate reasons from the
    /// flags and the potion's attributes, picks one at random, and fills the icon name, animation
    /// name and localized reaction keys. With no candidates it falls back to an improvement
    /// suggestion or a generic reaction with a null icon. Every path returns true, so the caller
    /// always applies the reaction.
    /// </summary>
    private static bool FindSomethingNegative(
        Entity product,
        Entity room,
        Inventory.ShopInventory.PurchaseFlags flags,
        Customer.ProfileType profile,
        out string iconName, out string animationName, ref CustomerReaction reaction)
    {
        iconName = "";
        animationName = "";

        var attributes = Potion.GetAttributes(product);
        var possibleMoodFeatures = new NativeHashSet<int>(8, Allocator.Temp);
        if ((flags & Inventory.ShopInventory.PurchaseFlags.WrongPriceSegment) != 0)
        {
            possibleMoodFeatures.Add((int)NegativePotionFeatures.WrongPriceSegment);
        }
        // The total appeal decides whether price tags count as a complaint: a potion whose total
        // reaches tooExpensiveForItsGradeAppealMax is not called too expensive for its grade.
        var totalValue = Potion.CalculateTotalAppeal(product, room);

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var potion = entityManager.GetComponentData<Potion>(product);
        var baseRecipe = Database.GetItem<Database.PotionRecipe>(potion.BaseRecipeId);
        
        // go through all tags, set mood features
        var calledOutTaste = PotionTag.None;
        var tasteWeight = 0;
        foreach(var tag in attributes)
        {
            // Inside this switch, continue moves to the next tag; since nothing follows the switch
            // in the loop, this has the same effect as break.
            switch(tag.Tag)
            {
                case PotionTag.Price_Pricey:
                case PotionTag.Price_Unfair:
                case PotionTag.Price_Absurd:
                    if(totalValue >= GameManager.Config.customers.tooExpensiveForItsGradeAppealMax) continue;
                    possibleMoodFeatures.Add((int)NegativePotionFeatures.TooExpensiveForGrade);
                    break;
                
                case PotionTag.Recipe_Toxic:
                case PotionTag.Recipe_HighlyToxic:
                    // Toxic and antidote tags only count against the potion when their weight is
                    // negative.
                    if (tag.Weight >= 0) continue;
                    possibleMoodFeatures.Add((int)NegativePotionFeatures.ShouldNotHaveToxin);
                    break;
                
                case PotionTag.Recipe_Antidote:
                case PotionTag.Recipe_AntidotePlus:
                    if (tag.Weight >= 0) continue;
                    possibleMoodFeatures.Add((int)NegativePotionFeatures.ShouldNotHaveAntiToxin);
                    break;
                
                case PotionTag.Recipe_Impure:
                    possibleMoodFeatures.Add((int)NegativePotionFeatures.Impure);
                    break;
                
                case PotionTag.Taste_Delicious:
                case PotionTag.Taste_Flavorful:
                case PotionTag.Taste_Balanced:
                case PotionTag.Taste_Fair:
                case PotionTag.Taste_Aromatic:
                case PotionTag.Taste_Bland:
                case PotionTag.Taste_Foul:
                case PotionTag.Taste_Icky:
                case PotionTag.Taste_Garbage:
                    // tasteWeight keeps the weight of the last taste tag seen, positive ones
                    // included, and is later passed to FindImprovementTag. calledOutTaste only
                    // records negative-weight tastes, for the reaction text key.
                    tasteWeight = tag.Weight;
                    if (tag.Weight >= 0) continue;
                    possibleMoodFeatures.Add((int)NegativePotionFeatures.InappropriateTaste);
                    calledOutTaste = tag.Tag;
                    break;

                case PotionTag.Rivals_Rivaled:
                    possibleMoodFeatures.Add((int)NegativePotionFeatures.Rivaled);
                    break;
            }
        }
            
        if(possibleMoodFeatures.IsEmpty)
        {
            // With nothing to complain about, the customer suggests an attribute that would
            // improve the potion. In the generic case iconName is null, so the caller neither
            // changes the status bubble nor queues the animation.
            var attributeTag = FindImprovementTag(attributes, baseRecipe, tasteWeight);
            if(attributeTag != PotionTag.None)
            {
                iconName = "signal-potion-could-be-better";
                animationName = "Shop Closed 1";
                reaction.Duration = GameManager.Config.customers.customerReactionTextDuration;
                reaction.TextKey = "Customer/Reaction/PassPotion/BetterWith";
                reaction.Value = new FixedString64(potion.Name);
                // Value2 is a localization key built from the tag's enum name.
                reaction.Value2 = $"PotionAttribute/{attributeTag.ToString()}";
            }
            else
            {
                iconName = null;
                animationName = "Dig Meh";
                reaction.Duration = GameManager.Config.customers.customerReactionTextDuration;
                reaction.TextKey = "Customer/Reaction/PassPotion/Generic";
            }
            return true;
        }
        
        reaction.Duration = GameManager.Config.customers.customerReactionTextDuration;
        
        // Random.Range(int,int) excludes the upper bound, so every collected reason is a valid
        // index and equally likely. The set is non-empty here because the empty case returned
        // above.
        var features = possibleMoodFeatures.ToNativeArray(Allocator.Temp);
        var selectedFeature = (NegativePotionFeatures)features[
            UnityEngine.Random.Range(0, features.Length)];
        
        switch(selectedFeature)
        {
            case NegativePotionFeatures.TooExpensiveForGrade:
                iconName = "signal-potion-too-expensive";
                animationName = "Pass Raising Hand";
                reaction.TextKey = "Customer/Reaction/PassPotion/TooExpensiveForGrade";
                reaction.Value = potion.Name.ToString();
                break;
            
            case NegativePotionFeatures.ShouldNotHaveAntiToxin:
                iconName = "signal-potion-no-antitoxins";
                animationName = "Pass Thinking";
                reaction.TextKey = "Customer/Reaction/PassPotion/ShouldNotHaveAntitoxin";
                reaction.Value = baseRecipe.LocalizedNameKey;
                break;
            
            case NegativePotionFeatures.ShouldNotHaveToxin:
                iconName = "signal-potion-no-toxins";
                animationName = "Pass Thinking";
                reaction.TextKey = "Customer/Reaction/PassPotion/ShouldNotHaveToxin";
                reaction.Value = baseRecipe.LocalizedNameKey;
                break;
            
            case NegativePotionFeatures.Impure:
                iconName = "signal-potion-no-impure";
                animationName = "Pass Raising Hand";
                reaction.TextKey = "Customer/Reaction/PassPotion/Impure";
                reaction.Value = potion.Name.ToString();
                break;
            
            case NegativePotionFeatures.InappropriateTaste:
                iconName = "signal-exit-unhappy-badtaste";
                animationName = "Pass Disgusted";
                reaction.TextKey = "Customer/Reaction/PassPotion/InappropriateTaste";
                reaction.Value = baseRecipe.LocalizedNameKey;
                reaction.Value2 = $"PotionAttribute/{calledOutTaste.ToString()}/Name";
                break;
            
            // Looks in the superior-potions query for a potion with the same base recipe and names
            // the first matching owner's house. The Owner and Potion arrays are read from the same
            // query and indexed together. The inner break leaves only the for loop; the outer one
            // leaves the switch.
            case NegativePotionFeatures.Rivaled:
                var superiorPotionsQuery = World.DefaultGameObjectInjectionWorld
                                                .GetExistingSystem<UpdatePotionSuperiority>().superiorPotionsQuery;
                var ownerComponents = superiorPotionsQuery.ToComponentDataArray<Owner>(Allocator.Temp);
                var superiorPotions = superiorPotionsQuery.ToComponentDataArray<Potion>(Allocator.Temp);
                for (int i = 0; i < superiorPotions.Length; i++)
                {
                    if (superiorPotions[i].BaseRecipeId != potion.BaseRecipeId) continue;
                    var player = GameState.GetPlayerInfo(ownerComponents[i].PlayerIndex);
                    var houseName = player.HouseNameKey;
                    iconName = "signal-potion-unappealing";
                    animationName = "Pass Raising Hand";
                    reaction.TextKey = "Customer/Reaction/PassPotion/Rivaled";
                    reaction.Value = houseName;
                    reaction.Value2 = baseRecipe.LocalizedNameKey;
                    break;
                }
                break;
            
            case NegativePotionFeatures.WrongPriceSegment:
                iconName = "signal-potion-snobby";
                animationName = "Pass Snobby";
                reaction.TextKey = "Customer/Reaction/PassPotion/PriceSegment";
                // Value is a localization key built from the customer's profile name.
                reaction.Value = $"PriceCategory/{profile}Potion";
                break;
        }

        return true;
    }

    /// <summary>
    /// Returns one random tag that would make the potion more appealing, or PotionTag.None when
    /// nothing applies. Candidates are: a positively weighted taste from the recipe's
    /// TagPreferences when tasteWeight is 0, the next toxicity or antidote step matching the sign
    /// of PreferredToxicity, and a cheaper price tag for each price slot tag present. Example: a
    /// toxicity-preferring recipe whose potion has Recipe_Toxic but not Recipe_HighlyToxic adds
    /// Recipe_HighlyToxic.
    /// </summary>
    private static PotionTag FindImprovementTag(List<PotionAttribute> attributes, in Database.PotionRecipe recipe, int tasteWeight)
    {
        var preferredTags = new NativeList<PotionTag>(8, Allocator.Temp);

        // tasteWeight 0 covers both a potion with no taste tag and one whose last taste tag has
        // zero weight.
        if (tasteWeight == 0)
        {
            // check if there's a preferred taste we can add
            var tasteTags = recipe.TagPreferences.Where(t => t.Tag.IsTasteTag() && t.Weight > 0)
                                  .Select(t => t.Tag).ToList();
            if (tasteTags.Count > 0)
            {
                var addTag = tasteTags[UnityEngine.Random.Range(0, tasteTags.Count)];
                preferredTags.Add(addTag);
            }
        }

        if (recipe.PreferredToxicity > 0)
        {
            if (!Potion.HasTag(attributes, PotionTag.Recipe_Toxic))
            {
                preferredTags.Add(PotionTag.Recipe_Toxic);
            }
            else if (!Potion.HasTag(attributes, PotionTag.Recipe_HighlyToxic))
            {
                preferredTags.Add(PotionTag.Recipe_HighlyToxic);
            }
        }
        else if (recipe.PreferredToxicity < 0)
        {
            if (!Potion.HasTag(attributes, PotionTag.Recipe_Antidote))
            {
                preferredTags.Add(PotionTag.Recipe_Antidote);
            }
            else if (!Potion.HasTag(attributes, PotionTag.Recipe_AntidotePlus))
            {
                preferredTags.Add(PotionTag.Recipe_AntidotePlus);
            }
        }
        
        // Pricey, Unfair and Absurd each suggest Price_Fair, and Fair suggests Price_Bargain;
        // other price slot tags add nothing. Each price tag adds its own entry, weighting the
        // final pick toward price suggestions.
        foreach (var tag in attributes)
        {
            if (!tag.Tag.IsPriceSlotTag())
                continue;
            
            if (tag.Tag == PotionTag.Price_Pricey ||
                tag.Tag == PotionTag.Price_Unfair ||
                tag.Tag == PotionTag.Price_Absurd)
            {
                preferredTags.Add(PotionTag.Price_Fair);
            }
            else if (tag.Tag == PotionTag.Price_Fair)
            {
                preferredTags.Add(PotionTag.Price_Bargain);
            }
        }
        
        if (preferredTags.Length > 0)
        {
            return preferredTags[UnityEngine.Random.Range(0, preferredTags.Length)];
        }

        return PotionTag.None;
    }
    
    /// <summary>
    /// Drives every initialized check-cabinet task through None, CheckingCabinet and CheckPurchase.
    /// A task advances at most one stage per frame because the branches form an else-if chain.
    /// WithoutBurst and Run are needed since the lambda calls managed code such as CheckPurchase,
    /// string formatting and Debug.Log.
    /// </summary>
    protected override void OnUpdate()
    {
        var reactionDuration = GameManager.Config.customers.customerReactionTextDuration;

        var gameTime = this.GetSingleton<GameTime>();
        var evaluateCost = GameManager.Config.customers.evaluatePotionStaminaCost;
        var purchaseCost = GameManager.Config.customers.purchaseStaminaCost;
        // Allocated with TempJob and disposed right after playback at the end of OnUpdate.
        var ecb = new EntityCommandBuffer(Allocator.TempJob);
        var slotsFromEntity = GetBufferFromEntity<InventoryUnit>();
        var inventoryFromEntity = GetComponentDataFromEntity<Inventory.InventoryHolder>();
        
        Entities
               .WithName("Customer_Check_Cabinet")
               .WithoutBurst()
               .WithAll<NPCTask.Initialized>()
               .ForEach((Entity taskEntity, 
                        ref CustomerActionCheckCabinet check,
                        ref DynamicBuffer<NPC.Action> actions,
                        in NPCTask task) =>
        {
            // A missing StorageUnit on the target ends the task without touching the customer
            // state. The task entity is switched to Idle, and the current action at index 0 is
            // dropped.
            if (!GetComponentDataFromEntity<Storage.StorageUnit>(true).HasComponent(check.TargetCabinet))
            {
                // Target no longer exists
                ecb.RemoveComponent<CustomerActionCheckCabinet>(taskEntity);
                ecb.AddComponent<NPCTask.Idle>(taskEntity);
                actions.RemoveAt(0);
                return;
            }
            
            // customer is a copy. Changes made below reach the entity only through the command
            // buffer writes at the crowded-cabinet exit and at the end of the lambda.
            var customer = GetComponentDataFromEntity<Customer.State>(true)[task.Owner];
            var npcState = GetComponentDataFromEntity<NPC.State>(true)[task.Owner];
            var inventoryEntity = npcState.Inventory;

            // A cabinet without ShopCabinetModifiers behaves as multiplier 1 with every other
            // field at its default, so AlwaysCheckCabinet is false and PremiumPotionAppealBonus is
            // 0.
            var shopModifiers = new Storage.ShopCabinetModifiers {PriceMultiplier = 1.0f};
            if (GetComponentDataFromEntity<Storage.ShopCabinetModifiers>(true).HasComponent(check.TargetCabinet))
            {
                shopModifiers = GetComponentDataFromEntity<Storage.ShopCabinetModifiers>(true)[check.TargetCabinet];
            }
            // Cabinets with NPCInteractAnimations use reservations and the interaction component;
            // others get a plain browse animation event.
            var usesAnimations = GetComponentDataFromEntity<NPCInteractAnimations>(true).HasComponent(check.TargetCabinet);
            
            if (check.State == CustomerActionCheckCabinet.CheckState.None)
            {
                // Only the cabinet's first inventory entity and its first slot are examined. An
                // empty slot list or an empty item id ends the task before any counter changes. A
                // category the customer group does not list does the same, unless
                // AlwaysCheckCabinet bypasses the category test.
                var slotEntities = GetBufferFromEntity<Inventory.InventoryEntities>()[check.TargetCabinet];
                var slots = slotsFromEntity[slotEntities[0].Value];
                if (slots.Length == 0 || 
                    slots[0].ItemId == Guid.Empty ||
                    !shopModifiers.AlwaysCheckCabinet && !CheckPotionCategory(slots, customer))
                {
                    ecb.RemoveComponent<CustomerActionCheckCabinet>(taskEntity);
                    ecb.AddComponent<NPCTask.Idle>(taskEntity);
                    actions.RemoveAt(0); // assume only one wait task and exit
                    return;
                }

                // NumInterestingCabinets counts cabinets that passed the pre-check, including ones
                // found too crowded just below.
                customer.NumInterestingCabinets++;
                if (usesAnimations)
                {
                    var anim = GetComponentDataFromEntity<NPCInteractAnimations>(true)[check.TargetCabinet];
                    var users = GetBufferFromEntity<NPCInteraction.Reserved>()[check.TargetCabinet];
                    // Reservations are added straight to the cabinet's Reserved buffer rather than
                    // through the command buffer, so a later customer in the same Run already sees
                    // this one. Once MaxUsers is reached, the customer records the crowding, shows
                    // the occupied bubble and reaction, and abandons this cabinet.
                    if (users.Length >= anim.MaxUsers)
                    {
                        // cabinet is blocked: skip to next cabinet
                        customer.NumCabinetsTooCrowded++;
                        customer.Mood |= Customer.Mood.CabinetsTooCrowded;

                        var statusIcons = GetComponentDataFromEntity<NPCStatusIcon>(true);
                        var statusIcon = statusIcons[task.Owner];
                        statusIcon.MoodBubbleName = "signal-cabinet-occupied";
                        ecb.SetComponent(task.Owner, statusIcon);
                        
                        ecb.SetComponent(task.Owner, new CustomerReaction() 
                        {
                            Duration = reactionDuration,
                            TextKey = "Customer/Reaction/CabinetOccupied"
                        });
                        
                        ecb.RemoveComponent<CustomerActionCheckCabinet>(taskEntity);
                        ecb.AddComponent<NPCTask.Idle>(taskEntity);
                        actions.RemoveAt(0); // assume only one wait task and exit
                        ecb.SetComponent(task.Owner, customer);
                        return;
                    }
                    users.Add(new NPCInteraction.Reserved
                    {
                        NPC = task.Owner
                    });
                }
                    
                check.State = CustomerActionCheckCabinet.CheckState.CheckingCabinet;
                
                // Browsing time is a random float between the config's minimum and maximum
                // durations.
                check.AnimationTime = UnityEngine.Random.Range(GameManager.Config.customers.browsingMinDuration,
                                                               GameManager.Config.customers.browsingMaxDuration);
                
                if (usesAnimations)
                {
                    ecb.AddComponent(taskEntity, new NPCInteraction
                    {
                        Target = check.TargetCabinet, 
                        RemoveAfterStopping = true
                    });
                }
                else
                {
                    // Cabinets without interaction animations get a browse animation event on the
                    // customer NPC, created through the command buffer.
                    GameEvent.Create(ecb, new AnimationChange
                    {
                        Entity = task.Owner,
                        Flags = AnimationUpdateFlags.Animation,
                        Animation = "Customer Browse*",
                    }, true);
                }
            }
            else if (check.State == CustomerActionCheckCabinet.CheckState.CheckingCabinet)
            {
                // Counts down by the GameTime singleton's delta. At zero the interaction is
                // finished and this customer's reservation is released, and the purchase stage
                // runs on a later frame.
                check.AnimationTime -= gameTime.DeltaTime;
                if(check.AnimationTime <= 0)
                {
                    if (usesAnimations)
                    {
                        ecb.AddComponent<NPCInteraction.Finish>(taskEntity);
                        var users = GetBufferFromEntity<NPCInteraction.Reserved>()[check.TargetCabinet];
                        NPCInteraction.RemoveReservation(users, task.Owner);
                    }
                    check.State = CustomerActionCheckCabinet.CheckState.CheckPurchase;
                }
            }
            else if (check.State == CustomerActionCheckCabinet.CheckState.CheckPurchase)
            {
                Debug.Log($"*** CHECK CABINET {check.TargetCabinet}");
                // NumCabinetsChecked counts every cabinet reaching this stage, even if the slot
                // has since emptied or the customer already holds the potion.
                customer.NumCabinetsChecked++;
                
                var slotEntities = GetBufferFromEntity<Inventory.InventoryEntities>()[check.TargetCabinet];
                var slots = slotsFromEntity[slotEntities[0].Value];
                if (slots.Length > 0)
                {
                    var stamina = GetComponentDataFromEntity<NPC.Stamina>(true)[task.Owner];
                    
                    // Check if potion is already in inventory
                    bool alreadyHasPotion = false;
                    // A customer skips a potion id already held in a non-empty stack; that case
                    // costs no stamina and ends the task without a reaction.
                    var invSlots = GetBufferFromEntity<InventoryUnit>()[inventoryEntity];
                    foreach (var invSlot in invSlots)
                    {
                        if (invSlot.StackCount > 0 && invSlot.ItemId == slots[0].ItemId)
                        {
                            alreadyHasPotion = true;
                            break;
                        }
                    }
                    
                    if(!alreadyHasPotion)
                    {
                        var itemId = slots[0].ItemId;
                        var potionEntity = Inventory.Database.GetUnit(itemId).entity;
                        var potion = GetComponentDataFromEntity<Potion>(true)[potionEntity];
                        // The stack may have emptied since browsing began. Only a non-empty stack
                        // costs evaluation stamina and gets a purchase check.
                        if (slots[0].StackCount > 0)
                        {
                            stamina.CurrentStamina -= evaluateCost;
                            customer.ChangedThisFrame = true;
                            
                            var price = Potion.GetPrice(potionEntity);
                            // Example: base price 40 in a cabinet with PriceMultiplier 1.5 gives
                            // 60, which is both the value tested against Credits and the amount
                            // charged.
                            price = Utils.RoundToInt(price * shopModifiers.PriceMultiplier);

                            Inventory.ShopInventory.PurchaseFlags purchaseFlags;
                            if (CheckPurchase(potionEntity, price, task.Owner, ref customer, npcState.CurrentRoom,
                                shopModifiers, out purchaseFlags))
                            {
                                // cache the data before the potion is removed from the cabinet
                                var unit = slots[0];
                                
                                // Moves exactly one unit from the cabinet's first inventory into
                                // the customer's inventory.
                                Inventory.MoveItems(inventoryFromEntity, slotsFromEntity, 
                                                    slotEntities[0].Value, inventoryEntity, slots[0], 1);
                                
                                stamina.CurrentStamina -= purchaseCost;
                                
                                customer.Credits -= price;
                                // A purchase replaces the whole mood with Happy and MadeAPurchase.
                                // Because CheckPurchase checks for Happy, it then skips its
                                // sad-mood write on later cabinets.
                                customer.Mood = Customer.Mood.Happy | Customer.Mood.MadeAPurchase;
                                    
                                ecb.RemoveComponent<NPCMoveModifier>(task.Owner);
                                // The shop inventory's last purchase time and flags are written
                                // through the command buffer, so they change only after playback.
                                var inventoryComponent = GetComponentDataFromEntity<Inventory.ShopInventory>(true)[slotEntities[0].Value];
                                inventoryComponent.LastPurchaseTime = gameTime.Time;
                                inventoryComponent.LastPurchaseFlags = purchaseFlags;
                                ecb.SetComponent(slotEntities[0].Value, inventoryComponent);
                            
                                var statusIcons = GetComponentDataFromEntity<NPCStatusIcon>(true);
                                var statusIcon = statusIcons[task.Owner];
                                statusIcon.MoodBubbleName = _purchaseIcons[
                                    UnityEngine.Random.Range(0, _purchaseIcons.Length)];
                                ecb.SetComponent(task.Owner, statusIcon);
                                
                                if (purchaseFlags.HasFlag(Inventory.ShopInventory.PurchaseFlags.Hot))
                                {
                                    ecb.SetComponent(task.Owner, new CustomerReaction() 
                                    {
                                        Duration = reactionDuration,
                                        TextKey = "Customer/Reaction/PickPotion/Hot"
                                    });
                                }
                                else
                                {
                                    ecb.SetComponent(task.Owner, new CustomerReaction() 
                                    {
                                        Duration = reactionDuration,
                                        TextKey = "Customer/Reaction/PickPotion" 
                                    });
                                }
                                
                                // The pick animation carries the bought unit. It is appended after
                                // the current action, which the final RemoveAt(0) drops, so the
                                // animation becomes the next action.
                                actions.Add(new NPC.Action
                                {
                                    Type = NPC.ActionType.PlayAnimation,
                                    Text = "Pick Potion*",
                                    Item = unit
                                });

                                GameManager.Tutorial.SetBarkGraphicState("TB_01.3", 1);
                            }
                            else
                            {
                                var statusIcons = GetComponentDataFromEntity<NPCStatusIcon>(true);
                                var statusIcon = statusIcons[task.Owner];
                                string icon = null;
                                string animation = null;
                                // TooExpensive gets its own icon, animation and reaction; every
                                // other rejection is described by FindSomethingNegative.
                                if(purchaseFlags.HasFlag(Inventory.ShopInventory.PurchaseFlags.TooExpensive))
                                {
                                    icon = "iconbubble-pricay";
                                    animation = "No AP No Money";

                                    ecb.SetComponent(task.Owner, new CustomerReaction() 
                                    {
                                        Duration = reactionDuration,
                                        TextKey = "Customer/Reaction/PassPotion/TooExpensive",
                                        Value = new FixedString64(potion.Name)
                                    });                                    
                                }
                                else
                                {
                                    var reaction = new CustomerReaction();
                                    if(FindSomethingNegative(potionEntity, npcState.CurrentRoom, purchaseFlags, customer.Profile,
                                        out icon, out animation, ref reaction))
                                    {
                                        ecb.SetComponent(task.Owner, reaction);
                                    }
                                }
                                
                                // A null icon leaves the bubble unchanged and queues no animation
                                // action; FindSomethingNegative returns null in its generic case.
                                if(icon != null)
                                {
                                    statusIcon.MoodBubbleName = icon;
                                    ecb.SetComponent(task.Owner, statusIcon);
                                    actions.Add(new NPC.Action
                                    {
                                        Type = NPC.ActionType.PlayAnimation,
                                        Text = animation,
                                    });
                                }
                            }
                            // The browsed mood and the reduced stamina are only written when the
                            // stack was non-empty and the potion was evaluated.
                            customer.Mood |= Customer.Mood.BrowsedACabinet;
                            ecb.SetComponent(task.Owner, stamina);
                        }
                    }
                }

                UnityEngine.Debug.Log($"*** FINISH CHECK CABINET");
                
                // Reached in the purchase stage whatever the outcome, so a check task always ends
                // after this stage.
                ecb.RemoveComponent<CustomerActionCheckCabinet>(taskEntity);
                ecb.AddComponent<NPCTask.Idle>(taskEntity);
                actions.RemoveAt(0); // assume only one wait task and exit
            }
            
            // Written on every processed frame, browsing frames included, so counters changed in
            // the None stage are stored.
            ecb.SetComponent(task.Owner, customer);
        })
            .Run();
        
        // Playback after Run makes the structural changes, such as adding Idle or NPCInteraction
        // and removing the check component, take effect together after the whole loop.
        ecb.Playback(EntityManager);
        ecb.Dispose();
    }
}
