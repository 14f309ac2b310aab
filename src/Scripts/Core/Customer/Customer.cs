/*
 * Drives shop customers as ECS entities: monster scares, choosing what each idle customer does
 * next, picking the next room to visit, and creating, skinning and emptying customer entities.
 * CustomerReactToMonsters runs before CustomerActionPlanner in the same group, so a Shock flag set
 * this frame is seen by the planner in that same frame. The planner reads each idle customer's
 * State, stamina, credits and Visited buffer, then queues one NPC task per pass through
 * NPCCommandBufferSystem and removes NPC.Idle so the customer is not planned again while busy.
 * InstantiateCustomer builds the entity that those systems expect, with a Visited buffer and an
 * inventory at index 0 of InventoryEntities.
 */
using System;
using PixelCrushers;
using System.Collections.Generic;
using UnityEngine;
using Unity.Entities;
using Unity.Collections;
using Spine.Unity;
using Unity.Burst;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Properties;
using Unity.Transforms;
using Random = UnityEngine.Random;

public class Customer
{
    public struct HasMoodBubble : IComponentData
    {
    }

    /// <summary>
    /// Bit flags, so several moods can be held at once and are tested with masks, e.g. Happy |
    /// MadeAPurchase gives 1 + 4 = 5.
    /// </summary>
    [Flags]
    public enum Mood
    {
        None                 = 0,
        Happy                = 1 << 0,
        Sad                  = 1 << 1,
        MadeAPurchase        = 1 << 2,
        NoMainCategoryProducts = 1 << 3,
        OutOfAP              = 1 << 4,
        DidNotEnter          = 1 << 5,
        EmptyCabinets        = 1 << 6,
        TooLongQueue         = 1 << 7,
        VisitedAllRooms      = 1 << 8,
        CabinetsTooCrowded   = 1 << 9,
        BrowsedACabinet      = 1 << 10,
        HappyTycoonPoint     = 1 << 11,
        Shock                = 1 << 12,
        Manic                = 1 << 13,
        Panic                = 1 << 14,
        NoKeyPotionFound     = 1 << 15,
        Annoyed              = 1 << 16,
    }

    public enum ProfileType
    {
        Regular,
        Bulk,
        Premium,
    }

    /// <summary>
    /// Per-customer component that is read and written by the reaction and planning systems below.
    /// </summary>
    public struct State : IComponentData
    {        
        public Guid CustomerGroupId;
        public ProfileType Profile;
        
        [DontCreateProperty]
        public Guid KeyPotionRecipeId;
        /// <summary>
        /// Cleared at the start of each planning pass and set again when the shock or
        /// visited-all-rooms outcome changes the mood.
        /// </summary>
        public bool ChangedThisFrame;
        /// <summary>
        /// Ordered by preference: index 0 earns a larger score than later entries when guidance
        /// signs are ranked in PickRoomToVisit.
        /// </summary>
        [DontCreateProperty] public FixedList128<PotionCategory> PreferredDepartments;
        public Mood Mood;
        /// <summary>
        /// Once true, the next leave decision skips the out-of-money or tired gesture and goes
        /// straight to purchase or exit.
        /// </summary>
        public bool ExitWithoutGestures;
        public int NumInterestingCabinets;
        public int NumCabinetsChecked;
        public int NumCabinetsTooCrowded;
        /// <summary>
        /// Compared against the configured leaveCreditLimit; a value below the limit makes the
        /// planner send the customer out.
        /// </summary>
        public int Credits;
    }

    /// <summary>
    /// Rooms in the order they were entered; PickRoomToVisit relies on that order to step back one
    /// room when no unvisited neighbour is left.
    /// </summary>
    public struct Visited : IBufferElementData
    {
        public bool IsRoom;
        public Entity Value;
    }

    public struct ExitingShop : IComponentData
    {
         public bool ExitWithoutPurchase;
    }

    /// <summary>
    /// Candidate edge out of the current room together with its preference score.
    /// </summary>
    public struct UnvisitedEdge : IComparable<UnvisitedEdge>
    {
        public RoomGraphEdge edge;
        public int score;

        /// <summary>
        /// Compares other against this, so List.Sort puts the highest score first, e.g. scores 5,
        /// 20 and 0 sort to 20, 5, 0.
        /// </summary>
        public int CompareTo(UnvisitedEdge other)
        {
            return other.score.CompareTo(score);
        }
    }

    /// <summary>
    /// Bundles the lookups and working state for one room pick; PickRoomToVisit fills
    /// targetPosition and may replace currentRoom as it steps back through the Visited history.
    /// </summary>
    private struct RoomPickerData
    {
        public Entity currentRoom;
        public DynamicBuffer<Visited> visited;
        [ReadOnly] public NativeMultiHashMap<Entity, RoomGraphEdge> edges;
        public Unity.Mathematics.Random random;
        public bool isFinished;
        public float3 targetPosition;
        /// <summary>
        /// Created lazily as a Temp list on the first PickRoomToVisit call and disposed once a pick
        /// ends, whether or not a room was found.
        /// </summary>
        public NativeList<UnvisitedEdge> unvisitedEdges;
        
        // Hack-attack: Only for one customer offer
        [ReadOnly] public BufferFromEntity<RoomContentEntry> roomContentFromEntity;
        [ReadOnly] public ComponentDataFromEntity<GuidanceSign> guidanceSigns;

        /// <summary>
        /// Looks for a CustomerGuide entry in the room's content whose sign matches both the
        /// category and the direction; returns false when the room holds no such sign. The room
        /// must have a RoomContentEntry buffer, or the indexer throws.
        /// </summary>
        public bool HasGuidanceSign(Entity room, PotionCategory category, MoveDirection direction)
        {
            var contentBuffer = roomContentFromEntity[room];
            foreach (var content in contentBuffer)
            {
                if (content.ContentType == RoomContentType.CustomerGuide)
                {
                    var guidanceSign = guidanceSigns[content.Value];
                    if (guidanceSign.Direction == direction && guidanceSign.Category == category)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Marks customers as shocked when a monster is on the same row and within its SpookRadius
    /// horizontally.
    /// </summary>
    [UpdateInGroup(typeof(NPCSystemGroup))]
    [UpdateAfter(typeof(NPCTaskNextAction))]
    [UpdateBefore(typeof(CustomerActionPlanner))]
    public class CustomerReactToMonsters : SystemBase
    {
        private EntityQuery _monsterQuery;
        private ProfilerMarker _marker = new ProfilerMarker("CustomerReactToMonsters");

        protected override void OnCreate()
        {
            _monsterQuery = GetEntityQuery(ComponentType.ReadOnly<Monster>());
            // The system does not run at all while no Monster entities exist.
            RequireForUpdate(_monsterQuery);
        }

        protected override void OnUpdate()
        {
            _marker.Begin();

            // Copied to a TempJob array for the job and freed by monsters.Dispose(Dependency) once
            // the job finishes.
            var monsters = _monsterQuery.ToEntityArray(Allocator.TempJob);

            var config = GameManager.Config.customers;
            var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
            var shockMoveMultiplier = config.shockMoveSpeedMultiplier;
            var reactionDuration = GameManager.Config.customers.customerReactionTextDuration;

            Entities.WithAll<State, Translation>().WithNone<MoveNPCToSafePlace>().ForEach((Entity entity, ref State state, in Translation translation) =>
            {
                // Already shocked customers are not scared a second time, so the modifier and
                // animation are added only once.
                if ((state.Mood & Mood.Shock) != 0)
                {
                    return;
                }

                var position = translation.Value;
                foreach (var monsterEntity in monsters)
                {
                    var monster = GetComponentDataFromEntity<Monster>(true)[monsterEntity];
                    var monsterPosition = GetComponentDataFromEntity<Translation>(true)[monsterEntity].Value;
                    // Same row means an exact y match; the x distance must be strictly less than
                    // the radius, e.g. radius 3 with the customer 2.5 away triggers, while exactly
                    // 3 does not.
                    if (monsterPosition.y == position.y && math.abs(monsterPosition.x - position.x) < monster.SpookRadius)
                    {
                        // Shock replaces Happy; the planner treats Shock as the signal to buy what
                        // is carried, if nothing has been bought yet, and then leave.
                        state.Mood &= ~Mood.Happy;
                        state.Mood |= Mood.Shock;
                        ecb.AddComponent(entity, new NPCMoveModifier { MoveSpeedMultiplier = shockMoveMultiplier, WalkAnimation = "Exit Shock Run"});
                        ecb.SetComponent(entity, new CustomerReaction { Duration = reactionDuration, TextKey = "Customer/Reaction/Spooked" });
                        // A customer that is already leaving keeps its current exit task; only the
                        // others get the shock animation and lose Idle, so the planner waits until
                        // that task is done.
                        if (!GetComponentDataFromEntity<ExitingShop>(true).HasComponent(entity))
                        {
                            NPC.CreateTask<NPCTaskPlayAnimation>(ecb, entity, Entity.Null,
                                new NPCTaskPlayAnimation
                                {
                                    AnimationName = "Shock"
                                });
                            ecb.RemoveComponent<NPC.Idle>(entity);
                        }

                        state.ChangedThisFrame = true;
                        // One nearby monster is enough, so the remaining monsters are not checked.
                        break;
                    }
                }
            }).WithReadOnly(monsters).Schedule();

            monsters.Dispose(Dependency);
            // The command buffer must not be played back before this job has finished writing into
            // it.
            World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);

            _marker.End();
        }
    }

    /// <summary>
    /// Decides the next action for each idle customer that is not exiting or being moved to safety,
    /// in priority order: shocked exit, leaving when out of stamina or credits, walking into a room
    /// from outside, visiting the current room, then moving to an unvisited room.
    /// </summary>
    [UpdateInGroup(typeof(NPCSystemGroup))]
    [UpdateAfter(typeof(NPCTaskNextAction))]
    public class CustomerActionPlanner : SystemBase
    {
        public EntityQuery customerQuery;

        protected override void OnCreate()
        {
            customerQuery = GetEntityQuery(ComponentType.ReadOnly<State>());
            // The planner needs the House singleton and room graph, which are only used after the
            // game is initialized.
            RequireSingletonForUpdate<GameInitialized>();
        }

        protected override void OnUpdate()
        {
            var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();

            var entranceEntity = GetSingletonEntity<House>();
            var entrances = GetBuffer<House.Entrance>(entranceEntity);

            var rooms = World.GetExistingSystem<RoomGraph>().Rooms.GetKeyValueArrays(Allocator.TempJob);
            var edges = World.GetExistingSystem<RoomGraph>().Edges;
            // Unity.Mathematics.Random needs a nonzero seed, so the range starts at 1.
            var random = new Unity.Mathematics.Random((uint) UnityEngine.Random.Range(1, Int32.MaxValue));
            var roomContentsFromEntity = GetBufferFromEntity<RoomContentEntry>(true);

            var leaveCreditLimit = GameManager.Config.customers.leaveCreditLimit;
            var reactionDuration = GameManager.Config.customers.customerReactionTextDuration;
            // Read on the main thread once per update, because the job cannot call into the
            // tutorial manager.
            var customerCreditsBubbleAllowed = GameManager.Tutorial.CustomerCreditsBubbleAllowed();

            Entities.WithAll<NPC.Idle>().WithNone<ExitingShop, MoveNPCToSafePlace>().ForEach((Entity customer, ref State state, ref NPC.State npcState, ref NPC.Stamina stamina, in Translation translation, in DynamicBuffer<Inventory.InventoryEntities> inventories, in DynamicBuffer<Visited> visited) =>
            {
                // Shocked and running for the exit
                if ((state.Mood & Mood.Shock) != 0)
                {
                    var purchased = false;
                    // Index 0 of InventoryEntities is the customer's own inventory, added first by
                    // InstantiateCustomer.
                    var inventoryItems = GetBufferFromEntity<InventoryUnit>()[inventories[0].Value];
                    // Customers carrying items who have not bought yet go to checkout first;
                    // otherwise they head straight for the exit.
                    if ((state.Mood & Mood.MadeAPurchase) == 0 && inventoryItems.Length > 0)
                    {
                        var task = NPC.CreateTask<CustomerTaskPurchase>(ecb, customer, Entity.Null,
                            new CustomerTaskPurchase
                            {
                                Customer = customer
                            });
                        ecb.AddBuffer<PathNode>(task);
                    }
                    else
                    {
                        purchased = true;
                        NPC.CreateTask<CustomerTaskExitShop>(ecb, customer, Entity.Null,
                            new CustomerTaskExitShop
                            {
                                State = CustomerTaskExitShop.ExitState.Starting
                            });
                    }

                    // ExitWithoutPurchase is true in the branch that creates no purchase task.
                    ecb.AddComponent(customer, new ExitingShop {ExitWithoutPurchase = purchased});
                    ecb.RemoveComponent<NPC.Idle>(customer);
                    return;
                }

                // We want to clean up this state before planning.
                state.ChangedThisFrame = false;

                // Ran out? Finish the job and quit
                if (stamina.CurrentStamina <= 0f || state.ExitWithoutGestures || state.Credits < leaveCreditLimit)
                {
                    var inventoryItems = GetBufferFromEntity<InventoryUnit>()[inventories[0].Value];

                    // Only display ap bubble if they don't have any credits or if they have finished visiting 
                    if (!state.ExitWithoutGestures && (state.Mood & Mood.VisitedAllRooms) == 0 && customerCreditsBubbleAllowed)
                    {
                        state.Mood |= Mood.OutOfAP;

                        if (state.Credits < leaveCreditLimit)
                        {
                            var statusIcon = GetComponentDataFromEntity<NPCStatusIcon>(true)[customer];
                            statusIcon.MoodBubbleName = "iconbubble-pricay";
                            statusIcon.MoodBubblePriority = 1;
                            ecb.SetComponent(customer, statusIcon);
                            
                            ecb.SetComponent(customer, new CustomerReaction { Duration = reactionDuration, TextKey = "Customer/Reaction/OutOfMoney"});
                            NPC.CreateTask<NPCTaskPlayAnimation>(ecb, customer, Entity.Null,
                                new NPCTaskPlayAnimation { AnimationName = "No AP No Money", MoveOffset = random.NextBool() ? 1.5f : -1.5f});    
                        }
                        else
                        {
                            var statusIcon = GetComponentDataFromEntity<NPCStatusIcon>(true)[customer];
                            statusIcon.MoodBubbleName = "iconbubble-tired";
                            statusIcon.MoodBubblePriority = 1;
                            ecb.SetComponent(customer, statusIcon);
                            
                            ecb.SetComponent(customer, new CustomerReaction { Duration = reactionDuration, TextKey = "Customer/Reaction/OutOfStamina"});
                            NPC.CreateTask<NPCTaskPlayAnimation>(ecb, customer, Entity.Null,
                                new NPCTaskPlayAnimation { AnimationName = "No AP Tired", MoveOffset = random.NextBool() ? 1.5f : -1.5f});    
                        }
                        state.ExitWithoutGestures = true;
                    }
                    else
                    {
                        var purchased = false;
                        if (inventoryItems.Length > 0)
                        {
                            var task = NPC.CreateTask<CustomerTaskPurchase>(ecb, customer, Entity.Null,
                                new CustomerTaskPurchase {
                                    Customer = customer
                                });
                            ecb.AddBuffer<PathNode>(task);
                        }
                        else
                        {
                            // An empty-handed customer with no other mood leaves Sad; any mood
                            // flags already set are kept as they are.
                            if (state.Mood == Mood.None)
                            {
                                state.Mood = Mood.Sad;
                            }
                            NPC.CreateTask<CustomerTaskExitShop>(ecb, customer, Entity.Null,
                                new CustomerTaskExitShop
                                {
                                    State = CustomerTaskExitShop.ExitState.Starting
                                });
                            purchased = true;
                        }

                        ecb.AddComponent(customer, new ExitingShop { ExitWithoutPurchase = purchased });    
                    }
                    
                    ecb.RemoveComponent<NPC.Idle>(customer);
                    return;
                }

                // CurrentRoom is not a Room entity, e.g. while the customer is still walking in
                // from the entrance.
                if (!GetComponentDataFromEntity<Room>(true).HasComponent(npcState.CurrentRoom))
                {
                    // not in a room, maybe still coming in the shop.
                    var roomPosition = translation.Value;
                    // -1 row - this position is ON the floor
                    roomPosition.y -= 1;

                    // Looks for the closest room on the same row and walks there; the room is then
                    // found on a later pass.
                    if (House.FindClosestRoomX(roomPosition, ref rooms, out var adjustedPos) != Entity.Null)
                    {
                        NPC.CreateTask<NPCTaskMove>(ecb, customer, Entity.Null, new NPCTaskMove
                        {
                            TargetPosition = adjustedPos
                        });
                    }
                    else
                    {
                        // we're not in a room and no other rooms exist on the same row. just delete it!
                        // they'll be a new customer spawned soon enough.
                        ecb.DestroyEntity(customer);
                    }
                    
                    return;
                }

                // check if the one we're in hasn't been visited
                var visitCurrentRoom = false;

                // A customer standing in a room that is not yet in Visited explores that room
                // before moving on.
                var room = GetComponentDataFromEntity<Room>(true)[npcState.CurrentRoom];
                {
                    visitCurrentRoom = true;
                    foreach (var visit in visited)
                    {
                        if (visit.Value == npcState.CurrentRoom)
                        {
                            visitCurrentRoom = false;
                            break;
                        }
                    }
                }

                if (visitCurrentRoom)
                {
                    Debug.Log($"*** CUSTOMER {customer}: visit current room {npcState.CurrentRoom}");
                    NPC.CreateTask<CustomerTaskVisitRoom>(ecb, customer, Entity.Null,
                        new CustomerTaskVisitRoom {
                            Room = npcState.CurrentRoom
                        });
                    ecb.RemoveComponent<NPC.Idle>(customer);
                    return;
                }

                // else find a room they haven't visited yet.
                var roomPickerData = new RoomPickerData
                {
                    currentRoom = npcState.CurrentRoom,
                    visited = visited,
                    edges = edges,
                    random = random,
                    roomContentFromEntity = roomContentsFromEntity,
                    guidanceSigns = GetComponentDataFromEntity<GuidanceSign>(true),
                    
                };
                var target = PickRoomToVisit(customer, ref roomPickerData, state);
                if (target != Entity.Null)
                {
                    Debug.Log($"*** CUSTOMER {customer}: picked next room {target} {roomPickerData.targetPosition}");
                    NPC.CreateTask<CustomerTaskVisitRoom>(ecb, customer, Entity.Null,
                        new CustomerTaskVisitRoom
                        {
                            Room = target,
                            TargetPosition = roomPickerData.targetPosition
                        });
                    ecb.RemoveComponent<NPC.Idle>(customer);
                }
                else
                {
                    // Nowhere to go, so skip thinking it about and give em 'sad' outcome.
                    Debug.Log($"*** CUSTOMER {customer}: out of rooms");
                    // Stamina is forced to 0 and NPC.Idle is left in place, so the next planning
                    // pass takes the leave branch; the VisitedAllRooms flag then skips the tired
                    // gesture.
                    state.Mood |= Mood.VisitedAllRooms;
                    stamina.CurrentStamina = 0;
                    state.ChangedThisFrame = true;
                }
            }).WithReadOnly(rooms).WithReadOnly(edges).WithDeallocateOnJobCompletion(rooms).ScheduleSingle();

            World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
        }

        /// <summary>
        /// Collects usable edges out of currentRoom whose end room is not in Visited, scores them
        /// by guidance signs for the customer's preferred departments, and returns the chosen end
        /// room with targetPosition set. When no edge qualifies, it steps back to the room visited
        /// before currentRoom and repeats from there. It returns Entity.Null when there is nowhere
        /// to step back to.
        /// </summary>
        private static Entity PickRoomToVisit(Entity customerEntity, ref RoomPickerData data, State customer)
        {
            if (!data.unvisitedEdges.IsCreated)
            {
                data.unvisitedEdges = new NativeList<UnvisitedEdge>(Allocator.Temp);
            }
            
            foreach (var current in data.edges.GetValuesForKey(data.currentRoom))
            {
                // An edge is skipped when it does not allow customers, leads into a room under
                // construction, or has a sign with PotionCategory.None pointing in its direction.
                if (current.AllowCustomers && !current.DestinationUnderConstruction && !data.HasGuidanceSign(current.StartRoom, PotionCategory.None, current.Direction))
                {
                    var found = true;
                    foreach (var edge in data.visited)
                    {
                        if (edge.Value == current.EndRoom)
                        {
                            found = false;
                            break;
                        }
                    }

                    if (found)
                    {
                        data.unvisitedEdges.Add(new UnvisitedEdge
                        {
                            edge = current,
                            score = 0
                        });
                    }
                }
            }
            
            // Choose going to unvisited room. Unvisited rooms with sign as highest priority.
            // If the customer doesn't have a preference, choose one with the sign
            if (data.unvisitedEdges.Length > 0)
            {
                var foundSignsAtLeastOnce = false;
                for (var i = 0; i < data.unvisitedEdges.Length; ++i)
                {
                    var edge = data.unvisitedEdges[i];
                    // Add the score for each preference
                    for (var j = 0; j < customer.PreferredDepartments.Length; ++j)
                    {
                        var potionCategory = customer.PreferredDepartments[j];
                        if (data.HasGuidanceSign(edge.edge.StartRoom, potionCategory, edge.edge.Direction))
                        {
                            // The first preference adds 15 and each later one adds 5, so signs for
                            // preferences 0 and 2 on the same edge give 20 and rank ahead of an
                            // edge with a single 15.
                            edge.score += j == 0 ? 15 : 5;
                            data.unvisitedEdges[i] = edge;
                        }
                    }
                    
                    if(edge.score > 0)
                    {
                        foundSignsAtLeastOnce = true;
                    }
                }

                //  If we have not given an preferred department sign an assigned score, we pick a room at random.
                RoomGraphEdge result;
                // With no preferred-department signs anywhere, every score is 0 and the choice is
                // uniformly random; otherwise the highest score wins after the descending sort.
                if (foundSignsAtLeastOnce)
                {
                    data.unvisitedEdges.Sort();
                    result = data.unvisitedEdges[0].edge;
                }
                else
                {
                    var index = data.random.NextInt(0, data.unvisitedEdges.Length);
                    result = data.unvisitedEdges[index].edge;
                }

                data.targetPosition = result.EndPosition;
                data.isFinished = true;

                data.unvisitedEdges.Dispose();
                return result.EndRoom;
            }

            // We've discounted where we have already been. This is where we jump back one room and trigger recursion
            var similarCurrentRoom = Entity.Null;
            // Walks Visited in order and keeps the entry just before currentRoom, e.g. with A, B,
            // C and current C it yields B. If currentRoom is not listed, it yields the last entry.
            foreach (var edge in data.visited)
            {
                if (edge.Value == data.currentRoom)
                {
                    break;
                }
                similarCurrentRoom = edge.Value;
            }

            // No earlier room means the current room is the first one visited (or Visited is
            // empty), so the search is over.
            if (similarCurrentRoom == Entity.Null)
            {
                data.unvisitedEdges.Dispose();

                // ended where they began - done
                data.isFinished = true;
                return Entity.Null;
            }
            
            // found something, so this room should be where they *go* next
            data.currentRoom = similarCurrentRoom;
            // Recurses from the earlier room and reuses the still-open unvisitedEdges list, which
            // is empty at this point. Each step back moves one room earlier in Visited, so the
            // recursion ends.
            return PickRoomToVisit(customerEntity, ref data, customer);
        }
    }

    // Static helpers
    public static PriceSegment ProfileToPriceSegment(ProfileType profile)
    {
        switch (profile)
        {
            case ProfileType.Regular:
                return PriceSegment.Regular;
            default:
            case ProfileType.Bulk:
                return PriceSegment.Bulk;
            case ProfileType.Premium:
                return PriceSegment.Premium;
        }
    }

    // 'stores' totalPaid in Gold property of inventoryInsert if any payment is made, so it can be recorded.
    public static void EmptyPockets(Entity customer, NPC.State state, NPCDeliverItems.DeliveryData data)
    {
        // try to put it back into their inventory from shelf

        // go through every item
        var tempItems = data.inventoryLookup.slots[state.Inventory].AsNativeArray();
        // Returns each non-empty stack of the customer's inventory to a shop inventory that holds
        // the same ItemId, then clears the customer's slots, so anything that could not be
        // returned is dropped.
        for (var i = 0; i < tempItems.Length;)
        {
            // no stack? skip
            if (tempItems[i].StackCount == 0)
            {
                i++;
                continue;
            }

            var temp = InventoryUnit.MakeItem(tempItems[i].ItemId, tempItems[i].StackCount, InventoryItemType.Potion);
            
            // if we successfully moved it back into the origin slot, wind back this iterator - there may be more in the same slot
            // this is dumb, we should just move all the items at once - but it means we hook into the saving system
            
            // attempt to move items back to any inventory they were picked from.
            var resetI = true;
            for (var j = 0; j < data.shopInventories.Length; j++)
            {
                var shopKeeper = data.shopInventories[j];
                foreach (var item in data.inventoryLookup.slots[shopKeeper].AsNativeArray())
                {
                    // weeeird lookup alert
                    var itemId = tempItems[i].ItemId;
                    // A stack counts as returned only when MoveItems reports moving at least its
                    // full StackCount; only then is the slot array re-read and i kept, so the same
                    // slot is checked again.
                    if (item.ItemId == itemId && Inventory.MoveItems(data.inventoryLookup.holders, data.inventoryLookup.slots,
                        state.Inventory,
                        shopKeeper, temp, tempItems[i].StackCount) >= tempItems[i].StackCount)
                    {
                        tempItems = data.inventoryLookup.slots[state.Inventory].AsNativeArray();
                        resetI = false;
                        break;
                    }
                }

                if (!resetI)
                    break;
            }
            
            // couldn't move this stack back, so go on to the next one
            if (resetI)
                i++;
        }

        data.inventoryLookup.slots[state.Inventory].Clear();
    }

    /// <summary>
    /// Creates a customer from the named prefab with a random skin that matches the group prefix
    /// and profile, plus theme overrides, its own inventory, and the buffers the planner reads.
    /// Returns Entity.Null when the prefab or a matching skin is missing.
    /// </summary>
    public static Entity InstantiateCustomer(string prefabId, Database.CustomerGroup customerGroup, ProfileType customerProfile)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var customerPrefab = EntityPrefabManager.GetPrefab(prefabId);
        if (customerPrefab == Entity.Null)
        {
            Debug.LogError("Customer prefab " + prefabId + " not found");
            return Entity.Null;
        }

        var monoPrefab = entityManager.GetComponentData<MonoPrefab>(customerPrefab);
        var skeletonAnimation = GameManager.AssetManager.GetPrefab(monoPrefab.AssetId.ToString()).GetComponent<SkeletonAnimation>();

        var skins = new List<string>();
        // E.g. SkinPrefix "Elf" with Premium gives "Elf Premium", which matches skins such as "Elf
        // Premium 2".
        var matchingSkins = $"{customerGroup.SkinPrefix} {customerProfile}";
        foreach (var skin in skeletonAnimation.Skeleton.Data.Skins)
        {
            if (skin.Name.StartsWith(matchingSkins))
            {
                skins.Add(skin.Name);
            }
        }

        if (skins.Count == 0)
        {
            Debug.LogError($"No matching skins found for customer group {customerGroup.Name}");
            return Entity.Null;
        }

        var newSkin = skins[Random.Range(0, skins.Count)];
        var animationOverride = new AnimationOverride();
        GetThemeOverrides(newSkin, out newSkin, out var animationPrefix, ref animationOverride);

        var customerQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<CustomerActionPlanner>().customerQuery;
        // The name counts the customers that exist now, e.g. three existing customers give
        // "<prefabId> 4".
        var customerCount = customerQuery.CalculateEntityCount();
        
        var name = string.Format("{0} {1}",prefabId, customerCount + 1);
        var customer = entityManager.Instantiate(customerPrefab);
        var entityPrefab = entityManager.GetComponentData<EntityPrefab>(customer);
        entityManager.SetComponentData(customer, new DebugName { Value = name });
        
        entityManager.AddBuffer<Visited>(customer);
        entityManager.AddBuffer<Stats.NPCStatModifier>(customer);

        // npcState is a copy, so the new inventory reference set through the ref local only
        // reaches the entity when it is written back at SetComponentData below.
        var npcState = entityManager.GetComponentData<NPC.State>(customer);
        
        entityManager.AddBuffer<Inventory.InventoryEntities>(customer);
        ref var inventory = ref npcState.Inventory;
        var (inventoryEntity, _) = Inventory.CreateInventory(customer, false, name + " Inventory");
        inventory = inventoryEntity;
        var inventoryEntities = entityManager.GetBuffer<Inventory.InventoryEntities>(customer);
        // Index 0 of this buffer is what CustomerActionPlanner reads as the customer's inventory.
        inventoryEntities.Add(new Inventory.InventoryEntities { Value = npcState.Inventory });
        
        entityManager.SetComponentData(customer, npcState);

        // Set skin and name prefix
        var customerAnimationSkin = entityManager.GetComponentData<AnimationSkin>(customer);
        customerAnimationSkin.DefaultSkinName = newSkin;
        entityManager.SetComponentData(customer, customerAnimationSkin);
        if (!string.IsNullOrEmpty(animationPrefix))
        {
            entityManager.AddComponentData(customer, new AnimationNamePrefix { Prefix = animationPrefix });
        }

        // The component is added only when a theme supplied an enter or exit animation; customers
        // without it keep the default animations.
        if (!animationOverride.EnterShop.IsEmpty || !animationOverride.ExitShop.IsEmpty)
        {
            entityManager.AddComponentData(customer, animationOverride);
        }
        
        // Linking the inventory entity to the customer makes it be destroyed together with the
        // customer.
        var links = entityManager.AddBuffer<LinkedEntityGroup>(customer);
        links.Add(new LinkedEntityGroup { Value = npcState.Inventory });

        return customer;
    }

    /// <summary>
    /// Scans every theme in every group, and each theme whose SkinMatch occurs in skinName
    /// overwrites the values it provides, so the last matching theme wins per field. Each list
    /// picks one entry at random. Without theme config the skin is returned unchanged and
    /// animationPrefix stays null.
    /// </summary>
    public static void GetThemeOverrides(string skinName, out string newSkin, out string animationPrefix, ref AnimationOverride overrides)
    {
        newSkin = skinName;
        animationPrefix = null;
        if (GameManager.Config.customerThemes == null)
        {
            return;
        }

        var skinPrefix = default(string);
        var skinSuffix = default(string);
        foreach (var themeGroup in GameManager.Config.customerThemes.Values)
        {
            foreach (var theme in themeGroup)
            {
                // theme type matches predicted skin name
                if (skinName.Contains(theme.SkinMatch))
                {
                    if (theme.SkinPrefixes?.Count > 0)
                    {
                        skinPrefix = theme.SkinPrefixes[Random.Range(0, theme.SkinPrefixes.Count)];
                    }

                    if (theme.SkinSuffixes?.Count > 0)
                    {
                        skinSuffix = theme.SkinSuffixes[Random.Range(0, theme.SkinSuffixes.Count)];
                    }

                    if (theme.AnimationPrefixes?.Count > 0)
                    {
                        animationPrefix = theme.AnimationPrefixes[Random.Range(0, theme.AnimationPrefixes.Count)];
                    }

                    if (theme.EnterShopAnimation?.Count > 0)
                    {
                        var anim = theme.EnterShopAnimation[Random.Range(0, theme.EnterShopAnimation.Count)];
                        if (!string.IsNullOrEmpty(anim))
                        {
                            // "A+B" splits into a main enter animation A and an end animation B;
                            // without a '+', the whole string is the enter animation.
                            var separatorIdx = anim.IndexOf('+');
                            if (separatorIdx != -1)
                            {
                                overrides.EnterShop = anim.Substring(0, separatorIdx);
                                overrides.EnterShopEnd = anim.Substring(separatorIdx + 1);
                            }
                            else
                            {
                                overrides.EnterShop = anim;
                            }

                            overrides.EnterShopMoveSpeed = theme.EnterShopMoveSpeed;
                        }
                    }

                    if (theme.ExitShopAnimation?.Count > 0)
                    {
                        var anim = theme.ExitShopAnimation[Random.Range(0, theme.ExitShopAnimation.Count)];
                        if (!string.IsNullOrEmpty(anim))
                        {
                            // For exit the split is reversed: in "A+B", A becomes the start
                            // animation and B the main exit animation.
                            var separatorIdx = anim.IndexOf('+');
                            if (separatorIdx != -1)
                            {
                                overrides.ExitShopStart = anim.Substring(0, separatorIdx);
                                overrides.ExitShop = anim.Substring(separatorIdx + 1);
                            }
                            else
                            {
                                overrides.ExitShop = anim;
                            }

                            overrides.ExitShopMoveSpeed = theme.ExitShopMoveSpeed;
                        }
                    }
                }
            }
        }

        // Prefix and suffix are joined with no separator, e.g. prefix "Gold " and skin "Elf
        // Premium 2" give "Gold Elf Premium 2"; an unset prefix or suffix adds nothing.
        newSkin = skinPrefix + skinName + skinSuffix;
    }
}
