/*
 * Each frame, picks speech and mood bubbles for customer NPCs whose enter-shop or exit-shop task
 * has brought them near the shop entrance. On entry, the customer either leaves because its key
 * potion is out of stock, leaves because every cash register queue is too long, or sometimes shows
 * a "has potion" bubble. On exit, the bubble is chosen from the customer's mood flags. Both passes
 * run on the main thread through RunOn and record their changes in a command buffer from
 * EntityPrefabCommandBufferSystem. Adding HasMoodBubble to the task entity keeps it out of later
 * frames' queries.
 */
using System;
using PixelCrushers.DialogueSystem;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Random = UnityEngine.Random;

[UpdateInGroup(typeof(LateSimulationSystemGroup))]
[UpdateAfter(typeof(PostSimulationCommandBufferSystem))]
[UpdateBefore(typeof(EntityPrefabCommandBufferSystem))]
public partial class CustomerTriggerBubbles : SystemBase
{
    private EntityQuery _superiorPotionQuery;
    private EntityQuery _cashRegisterQuery;
    
    protected override void OnCreate()
    {
        // Matches superior player potions that are not flagged Removed.
        _superiorPotionQuery = GetEntityQuery(ComponentType.ReadOnly<Potion>(), ComponentType.ReadOnly<PlayerProduct>(), ComponentType.ReadOnly<Potion.Superior>(), ComponentType.Exclude<Potion.Removed>());
        // Only registers that are built and not removed count, so planned or under-construction
        // rooms never shorten or lengthen the queue check.
        _cashRegisterQuery = GetEntityQuery(ComponentType.ReadOnly<Shop.CashRegister>(), ComponentType.Exclude<PlannedForConstruction>(),
            ComponentType.Exclude<UnderConstruction>(), ComponentType.Exclude<RoomContent.Removed>());
        
        // OnUpdate does not run until a GameInitialized singleton exists.
        RequireSingletonForUpdate<GameInitialized>();
    }

    /// <summary>
    /// Returns true as soon as any shop inventory's first slot sells a potion whose base recipe
    /// equals keyRecipeId with a stack above zero. Only slot 0 of each inventory is looked at. The
    /// mood and customerGroup arguments are not read, and an empty inventory list gives false.
    /// </summary>
    private bool CheckPotionsOfInterest(Customer.Mood mood, Database.CustomerGroup customerGroup, Guid keyRecipeId)
    {
        // The using declaration disposes the TempJob array on both return paths, including the
        // early true.
        using var inventories = World.GetExistingSystem<NPCDeliverItems>().shopInventoriesQuery.ToEntityArray(Allocator.TempJob);
        var slots = GetBufferFromEntity<InventoryUnit>(true);
        foreach (var inventory in inventories)
        {
            var sellSlots = slots[inventory];
            if (sellSlots.Length > 0)
            {
                var product = Inventory.Database.GetUnit(sellSlots[0].ItemId);
                // Every first-slot item must resolve to an entity carrying Potion, or this lookup
                // fails.
                if (GetComponent<Potion>(product.entity).BaseRecipeId == keyRecipeId && sellSlots[0].StackCount > 0)
                {
                    return true;
                }
            }
        }

        return false;
    }
    
    /// <returns>true if potions are in stock</returns>
    private bool CheckManiaPotions(out Guid outOfStockPotion, out Guid baseRecipeId,
        NativeArray<Entity> inventories, BufferFromEntity<InventoryUnit> slots)
    {
        // Both outs start as default, so callers see Guid.Empty unless a fallback is chosen below.
        // The method returns true only when a trending-hot recipe is in stock. When no modifier is
        // hot, it returns false with both outs empty.
        outOfStockPotion = default;
        baseRecipeId = default;

        var e = GetSingletonEntity<ProductModifiers>();
        var modifierList = GetBuffer<ProductAttributeModifier>(e);
        
        // The hash set collapses several modifiers naming the same base recipe into one entry.
        using var hotBaseRecipes = new NativeHashSet<Guid>(32, Allocator.TempJob);
        foreach (var modifier in modifierList)
        {
            // A modifier counts only if it is tagged Trend_Hot and carries a non-empty EventName.
            if (modifier.Attribute.Tag == PotionTag.Trend_Hot && !modifier.EventName.IsEmpty)
            {
                hotBaseRecipes.Add(modifier.BaseRecipeId);
            }
        }

        if (hotBaseRecipes.IsEmpty)
        {
            return false;
        }
        
        using var shopPotionsOutOfStock = new NativeList<Guid>(64, Allocator.TempJob);

        foreach (var inventory in inventories)
        {
            var sellSlots = slots[inventory];
            if (sellSlots.Length > 0)
            {
                var product = Inventory.Database.GetUnit(sellSlots[0].ItemId);
                if (hotBaseRecipes.Contains(GetComponent<Potion>(product.entity).BaseRecipeId))
                {
                    if (sellSlots[0].StackCount > 0)
                    {
                        return true;
                    }
                    
                    // The list is deduplicated so each out-of-stock item has an equal chance in
                    // the random pick below.
                    if (!shopPotionsOutOfStock.Contains(sellSlots[0].ItemId))
                    {
                        shopPotionsOutOfStock.Add(sellSlots[0].ItemId);
                    }
                }
            }
        }

        if (shopPotionsOutOfStock.Length > 0)
        {
            // Random.Range with int bounds excludes the maximum, so the index lies in 0..Length-1.
            // For example, with items [X, Y], both get picked about half the time.
            outOfStockPotion = shopPotionsOutOfStock[Random.Range(0, shopPotionsOutOfStock.Length)];
        }
        else
        {
            // This is reached only when no inventory sells any hot recipe at all. hotBaseRecipes
            // is non-empty here, so recipes.Length is at least 1.
            using var recipes = hotBaseRecipes.ToNativeArray(Allocator.TempJob);
            baseRecipeId = recipes[Random.Range(0, recipes.Length)];
        }
        
        return false;
    }

    private bool CheckPanicPotions(out Guid outOfStockPotion, out Guid baseRecipeId,
        NativeArray<Entity> inventories, BufferFromEntity<InventoryUnit> slots)
    {
        // Reads the Dialogue System Lua variable as a string. When it is empty or unset, there is
        // nothing to require, so the method reports success with empty outs.
        var panicRecipe = DialogueLua.GetVariable("PanicPotionRecipe").AsString;
        if (string.IsNullOrEmpty(panicRecipe))
        {
            outOfStockPotion = default;
            baseRecipeId = default;
            return true;
        }

        // Resolves the recipe named by the Lua variable to its database entry.
        var baseRecipe = Database.GetItem<Database.PotionRecipe>(panicRecipe);

        foreach (var inventory in inventories)
        {
            var sellSlots = slots[inventory];
            // Empty inventories and empty stacks are skipped, so only a stocked first slot can
            // satisfy the panic recipe.
            if (sellSlots.Length > 0 && sellSlots[0].StackCount > 0)
            {
                var product = Inventory.Database.GetUnit(sellSlots[0].ItemId);
                if (EntityManager.GetComponentData<Potion>(product.entity).BaseRecipeId == baseRecipe.Id)
                {
                    outOfStockPotion = default;
                    baseRecipeId = default;
                    return true;
                }
            }
        }

        // No stock was found, so it returns false and hands back the recipe id that is being asked
        // for.
        outOfStockPotion = default;
        baseRecipeId = baseRecipe.Id;
        return false;
    }

    /// <summary>
    /// Returns true only when no counted register has a queue shorter than cashierQueueTooLong. For
    /// example, with a threshold of 5 and queues of 6 and 4, the 4 is short and the result is
    /// false. With zero registers the result is true.
    /// </summary>
    private bool CheckCashRegisterQueueTooLong()
    {
        var hasShortQueue = false;
        var cashRegisters = _cashRegisterQuery.ToEntityArray(Allocator.TempJob);
        foreach (var cashRegister in cashRegisters)
        {
            if (GetBuffer<Shop.CustomerQueueEntry>(cashRegister).Length < GameManager.Config.customers.cashierQueueTooLong)
            {
                hasShortQueue = true;
                break;
            }
        }

        // This array has no using declaration, so it is disposed by hand after the loop.
        cashRegisters.Dispose();
        return !hasShortQueue;
    }

    /// <summary>
    /// Appends the base recipe of every modifier whose tag IsHot, without removing duplicates. It
    /// returns the list's total length, which also counts entries the caller already had in it.
    /// </summary>
    private int GetHotPotions(NativeList<Guid> potions)
    {
        var e = GetSingletonEntity<ProductModifiers>();
        foreach (var modifier in GetBuffer<ProductAttributeModifier>(e))
        {
            if (PotionTagExtensions.IsHot(modifier.Attribute.Tag))
            {
                potions.Add(modifier.BaseRecipeId);
            }
        }

        return potions.Length;
    }

    private partial struct BubblesUponEnterShopJob : IJobEntity
    {
        /// <summary>
        /// Compared against horizontal (x) distance only.
        /// </summary>
        public float enterDistance;
        /// <summary>
        /// Lets Execute call the system's helper methods. This works because RunOn executes on the
        /// main thread instead of being scheduled.
        /// </summary>
        public CustomerTriggerBubbles system;
        /// <summary>
        /// Changes are deferred until the buffer plays back, so the lookups below still show
        /// last-written values during this frame.
        /// </summary>
        public EntityCommandBuffer ecb;
        public float reactionDuration;
        
        [ReadOnly] [NoAlias]
        public ComponentDataFromEntity<Translation> translations;
        [NoAlias] [ReadOnly]
        public ComponentDataFromEntity<NPCMoveModifier> moveModifiers;
        [ReadOnly] [NoAlias]
        public ComponentDataFromEntity<Customer.State> states;
        [ReadOnly] [NoAlias]
        public ComponentDataFromEntity<NPCStatusIcon> iconsFromEntity;

        /// <summary>
        /// Fires once the owner's x is within enterDistance of the entrance tile's world position.
        /// For example, with enterDistance 1.5, an owner at x 10.2 and an entrance at x 11 are 0.8
        /// apart, so it triggers.
        /// </summary>
        private void Execute(Entity taskEntity, in CustomerTaskEnterShop enter, in NPCTask task)
        {
            var task_pos = House.TileFloorToWorld(enter.Entrance.Position);

            if (math.abs(translations[task.Owner].Value.x - task_pos.x) < enterDistance)
            {
                var moveModifier = false;
                // HasComponent is checked before indexing, because not every customer has a move
                // modifier. The modifier is removed later only if it is flagged ClearOnEnterShop.
                if (moveModifiers.HasComponent(task.Owner))
                {
                    if (moveModifiers[task.Owner].ClearOnEnterShop)
                    {
                        moveModifier = true;
                    }
                }

                var state = states[task.Owner];
                var group = Database.GetItem<Database.CustomerGroup>(state.CustomerGroupId);
                // The result depends only on whether the key recipe is in stock. Mood and group
                // are passed along but not used.
                if (!system.CheckPotionsOfInterest(state.Mood, group, state.KeyPotionRecipeId))
                {
                    //NPC Leaves without any gestures
                    state.ExitWithoutGestures = true;
                    // Commands play back in order, so the later SetComponent of state, which still
                    // carries this flag, is the value that ends up on the customer.
                    this.ecb.SetComponent(task.Owner, state);
                    NPC.CreateTask<NPCTaskPlayAnimation>(this.ecb, task.Owner, Entity.Null, new NPCTaskPlayAnimation(){AnimationName = "Out Of Stock"});
                    GameManager.Tutorial.CustomerActivated(task.Owner, "OutOfStock");
                    // Keeps only the Shock, Manic and Panic bits of the old mood (for example,
                    // Happy is dropped), then adds Sad, DidNotEnter and NoKeyPotionFound.
                    var mood = state.Mood & (Customer.Mood.Shock | Customer.Mood.Manic | Customer.Mood.Panic);
                    state.Mood = mood | Customer.Mood.Sad | Customer.Mood.DidNotEnter | Customer.Mood.NoKeyPotionFound;
                    this.ecb.SetComponent(task.Owner, state);
                    var comp = iconsFromEntity[task.Owner];

                    string potionName;
                    var item = Database.GetItem<Database.PotionRecipe>( state.KeyPotionRecipeId);
                    // If the lookup yields an entry with an empty Id, no icon or reaction text is
                    // written. The task is still marked with HasMoodBubble below.
                    if (item.Id != Guid.Empty)
                    {
                        potionName = item.LocalizedName;
                        // The bubble name comes from the lowercased recipe Name. A recipe named
                        // "Fire" would give "signal-enter-hot-fire".
                        comp.MoodBubbleName = "signal-enter-hot-" + item.Name.ToLowerInvariant();
                        ecb.SetComponent(task.Owner, comp);
                        ecb.SetComponent(task.Owner, new CustomerReaction 
                        {
                            Value = potionName,
                            TextKey = "Customer/Reaction/Enter/OutOfStock",
                            Duration = reactionDuration,
                        });
                    }
                    
                    if (moveModifier)
                    {
                        this.ecb.RemoveComponent<NPCMoveModifier>(task.Owner);
                    }
                    // The marker goes on the task entity, not the customer. The query in OnUpdate
                    // excludes it, so each enter task triggers at most once.
                    this.ecb.AddComponent<Customer.HasMoodBubble>(taskEntity);
                }
                else
                {
                    // The queue check is reached only when the key potion is in stock.
                    if (system.CheckCashRegisterQueueTooLong())
                    {
                        //NPC Leaves without any gestures
                        state.ExitWithoutGestures = true;
                        this.ecb.SetComponent(task.Owner, state);
                        NPC.CreateTask<NPCTaskPlayAnimation>(this.ecb, task.Owner, Entity.Null, new NPCTaskPlayAnimation(){AnimationName = "Too Crowded"});
                        // Unlike the out-of-stock branch, the mood is replaced entirely here, and
                        // no Shock/Manic/Panic bits survive.
                        state.Mood = Customer.Mood.Sad | Customer.Mood.DidNotEnter | Customer.Mood.TooLongQueue;
                        this.ecb.SetComponent(task.Owner, state);
                        
                        var tagIcon = iconsFromEntity[task.Owner];
                        tagIcon.MoodBubbleName = "iconbubble-crowded";
                        ecb.SetComponent(task.Owner, tagIcon);
                        ecb.SetComponent(task.Owner, new CustomerReaction 
                        {
                            TextKey = "Customer/Reaction/Enter/QueueTooLong",
                            Duration = reactionDuration,
                        });

                        if (moveModifier)
                        {
                            this.ecb.RemoveComponent<NPCMoveModifier>(task.Owner);
                        }
                        this.ecb.AddComponent<Customer.HasMoodBubble>(taskEntity);
                    }
                    else
                    {
                        //Add Hot Potion Enter bubble
                        if (Random.value < GameManager.Config.customers.customerSpeechBubbleChance)
                        {
                            // Reached when Random.value (0..1) falls below
                            // customerSpeechBubbleChance, so a chance of 0.3 shows a bubble on
                            // roughly 30% of entries. Value here is the localized name key, not
                            // the localized name used in the out-of-stock branch.
                            var item = Database.GetItem<Database.PotionRecipe>(state.KeyPotionRecipeId);
                            var potionNameKey = item.LocalizedNameKey;
                            var bubblePotionName = "hot-" + item.Name.ToLowerInvariant();
                            var comp = iconsFromEntity[task.Owner];
                            comp.MoodBubbleName = "signal-enter-" + bubblePotionName;
                            ecb.SetComponent(task.Owner, comp);
                            ecb.SetComponent(task.Owner, new CustomerReaction 
                            {
                                Value = potionNameKey,
                                TextKey = "Customer/Reaction/Enter/HasPotion",
                                Duration = reactionDuration,
                            });
                        }

                        // The task is marked even when the roll fails, so the chance is rolled
                        // only once per task.
                        this.ecb.AddComponent<Customer.HasMoodBubble>(taskEntity);
                    }
                }
            }
        }
    }
    
    private partial struct BubblesUponExitShopJob : IJobEntity
    {
        public float exitDistance;
        public EntityCommandBuffer ecb;
        
        [ReadOnly] [NoAlias]
        public ComponentDataFromEntity<Translation> translations;
        [ReadOnly] [NoAlias]
        public ComponentDataFromEntity<Customer.State> states;
        [ReadOnly] [NoAlias]
        public ComponentDataFromEntity<NPCStatusIcon> iconsFromEntity;


        private void Execute(Entity taskEntity, in CustomerTaskExitShop exit, in NPCTask task)
        {
            // Bubbles are considered only while the task is Exiting with ExitTriggerChecked set
            // and NoBubbles clear.
            if (exit.State != CustomerTaskExitShop.ExitState.Exiting || !exit.ExitTriggerChecked || exit.NoBubbles)
            {
                return;
            }
            
            var task_pos = House.TileFloorToWorld(exit.Entrance.Position);

            // The inverse of the enter test: it fires once the owner is farther than exitDistance
            // from the entrance on x.
            if (math.abs(translations[task.Owner].Value.x - task_pos.x) > exitDistance)
            {
                var state = states[task.Owner];

                // HappyTycoonPoint skips the chance roll, so that mood always gets a bubble.
                if (Random.value < GameManager.Config.customers.customerSpeechBubbleChance || state.Mood.HasFlag(Customer.Mood.HappyTycoonPoint))
                {
                    string bubblePostfix = null;
                    // Happy is tested before Sad, so Happy wins if both are set. When neither is
                    // set, bubblePostfix stays null and the icon is left unchanged.
                    if (state.Mood.HasFlag(Customer.Mood.Happy))
                    {
                        if (state.Mood.HasFlag(Customer.Mood.HappyTycoonPoint))
                        {
                            bubblePostfix = "signal-exit-happy-tycoonpoint";
                        }
                        else
                        {
                            // Picks between the two happy variants with even odds.
                            bubblePostfix = Random.value < 0.5f ? "signal-exit-happy1" : "signal-exit-happy2";
                        }
                    }
                    else if (state.Mood.HasFlag(Customer.Mood.Sad))
                    {
                        if (state.Mood.HasFlag(Customer.Mood.NoMainCategoryProducts))
                        {
                            // Uses the customer group's first potion category, so the group must
                            // list at least one. Its string form is lowercased into the bubble
                            // name.
                            var keyCat =Database.GetItem<Database.CustomerGroup>(state.CustomerGroupId).PotionCategories[0];
                            bubblePostfix = string.Format("signal-exit-unhappy-nomain-{0}", keyCat.ToString().ToLowerInvariant());
                        }                        
                        else
                        {
                            bubblePostfix ="signal-exit-unhappy-grumpy";
                        }
                    }

                    if (bubblePostfix != null)
                    {
                        var comp = iconsFromEntity[task.Owner];

                        comp.MoodBubbleName = bubblePostfix;

                        ecb.SetComponent(task.Owner, comp);
                    }

                }
                
                // Marked once past the distance even if no bubble was chosen, so the exit decision
                // is made only once per task.
                this.ecb.AddComponent<Customer.HasMoodBubble>(taskEntity);
            }
        }
    }
}

partial class CustomerTriggerBubbles
{
    /// <summary>
    /// Builds one command buffer and read-only lookups shared by both passes. It runs each pass
    /// synchronously via RunOn, then registers Dependency with the buffer system.
    /// </summary>
    protected override void OnUpdate()
    {
        var ecbSystem = World.GetExistingSystem<EntityPrefabCommandBufferSystem>();
        // The system updates before EntityPrefabCommandBufferSystem, so the recorded commands play
        // back later in the same frame.
        var ecb = ecbSystem.CreateCommandBuffer();
        var customerConfig = GameManager.Config.customers;
        // Read-only access is enough because every write goes through the command buffer.
        var translations = GetComponentDataFromEntity<Translation>(true);
        var states = GetComponentDataFromEntity<Customer.State>(true);
        var iconsFromEntity = GetComponentDataFromEntity<NPCStatusIcon>(true);

        // Customers reaching the entrance say what they think of the shop's stock and queue
        new BubblesUponEnterShopJob
        {
            enterDistance = customerConfig.customerSpeechBubbleEnterTriggerDistance,
            system = this,
            ecb = ecb,
            reactionDuration = customerConfig.customerReactionTextDuration,
            translations = translations,
            moveModifiers = GetComponentDataFromEntity<NPCMoveModifier>(true),
            states = states,
            iconsFromEntity = iconsFromEntity
        }.RunOn(GetEntityQuery(ComponentType.ReadOnly<CustomerTaskEnterShop>(), ComponentType.ReadOnly<NPCTask>(),
            ComponentType.Exclude<Customer.HasMoodBubble>()), EntityManager);

        // Customers walking away from the shop show how the visit went
        new BubblesUponExitShopJob
        {
            exitDistance = customerConfig.customerSpeechBubbleExitTriggerDistance,
            ecb = ecb,
            translations = translations,
            states = states,
            iconsFromEntity = iconsFromEntity
        }.RunOn(GetEntityQuery(ComponentType.ReadOnly<CustomerTaskExitShop>(), ComponentType.ReadOnly<NPCTask>(),
            ComponentType.Exclude<Customer.HasMoodBubble>()), EntityManager);

        // Hands Dependency to the buffer system so it completes before the buffer is played back.
        ecbSystem.AddJobHandleForProducer(Dependency);
    }

    private partial struct BubblesUponEnterShopJob
    {
        /// <summary>
        /// Copies the matching task entities into a Temp array, reads both components through
        /// EntityManager and calls Execute for each in order. Running on the calling thread is what
        /// lets Execute use the system reference and UnityEngine.Random.
        /// </summary>
        public void RunOn(EntityQuery query, EntityManager manager)
        {
            var entities = query.ToEntityArray(Allocator.Temp);
            foreach (var taskEntity in entities)
            {
                var enter = manager.GetComponentData<CustomerTaskEnterShop>(taskEntity);
                var task = manager.GetComponentData<NPCTask>(taskEntity);
                Execute(taskEntity, in enter, in task);
            }
            entities.Dispose();
        }
    }

    private partial struct BubblesUponExitShopJob
    {
        /// <summary>
        /// Same main-thread loop as the enter pass, feeding each exit task to Execute before
        /// disposing the array.
        /// </summary>
        public void RunOn(EntityQuery query, EntityManager manager)
        {
            var entities = query.ToEntityArray(Allocator.Temp);
            foreach (var taskEntity in entities)
            {
                var exit = manager.GetComponentData<CustomerTaskExitShop>(taskEntity);
                var task = manager.GetComponentData<NPCTask>(taskEntity);
                Execute(taskEntity, in exit, in task);
            }
            entities.Dispose();
        }
    }
}
