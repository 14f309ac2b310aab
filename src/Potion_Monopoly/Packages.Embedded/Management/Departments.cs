/*
 * Every 31st simulation update, this counts how many distinct potion kinds are in stock across
 * shop inventories for each tracked potion category. It maps each count to a department size from
 * 0 to 5 using configured thresholds and stores the result in the human player's Department
 * buffer. A size change raises events through an end-of-simulation command buffer. When a size
 * exceeds the category's recorded maximum, it also raises the formed event, a rival AI event, a
 * banner and achievements, and then raises that maximum. The static helpers map categories and
 * sizes to stats, localization keys and fame bonuses, reading the same Department buffer and the
 * market segment leader singleton.
 */
using Unity.Collections;
using Unity.Entities;

public class Departments
{
    [UpdateInGroup(typeof(GameSimulationGroup))]
    [UpdateBefore(typeof(UpdateFame))]
    public class UpdateDepartments : SystemBase
    {
        /// <summary>
        /// Holds the market segment leader entities; the static GetFameBonus overload reads its
        /// singleton entity through this field, so that call needs this system to have been
        /// created.
        /// </summary>
        public EntityQuery segmentLeaderQuery;
        /// <summary>
        /// Counts updates since the last recount; see the throttle in OnUpdate.
        /// </summary>
        private int _frameCount = 0;

        protected override void OnCreate()
        {
            segmentLeaderQuery = GetEntityQuery(
                ComponentType.ReadWrite<MarketSegmentLeader>()
            );
            // The system does not update until a GameInitialized singleton exists.
            RequireSingletonForUpdate<GameInitialized>();
        }

        protected override void OnUpdate()
        {
            ++_frameCount;
            // The counter must exceed 30, so the recount runs on every 31st update and the counter
            // then restarts at 0.
            if (_frameCount <= 30)
            {
                return;
            }

            _frameCount = 0;
            // Event entities are recorded into this buffer and only created when the
            // end-of-simulation command buffer system plays it back.
            EntityCommandBuffer ecb = World.GetExistingSystem<EndGameSimulationCommandBufferSystem>().CreateCommandBuffer();
            NPCDeliverItems dashboardSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>();
            // Shop inventory entities come from the NPCDeliverItems system's query in the default
            // world; the temporary array is disposed once counting is done.
            var entities = dashboardSystem.shopInventoriesQuery.ToEntityArray(Allocator.Temp);

            // One counter per PotionCategory member, indexed by the category's integer value.
            int[] numCategories = new int[System.Enum.GetNames(typeof(PotionCategory)).Length];
            // Holds potion database entities, so the same potion stocked in several stacks or
            // shops counts only once per category.
            NativeHashSet<Entity> uniquePotions = new NativeHashSet<Entity>(256, Allocator.Temp);
            foreach (PotionCategory category in GameConfiguration.TrackedPotionCategories)
            {
                uniquePotions.Clear();
                foreach (var e in entities)
                {
                    var buf = GetBuffer<InventoryUnit>(e);
                    foreach (InventoryUnit unit in buf)
                    {
                        // Only potion items with a positive stack count are considered, so empty
                        // stacks don't keep a department alive.
                        if (unit.Type == InventoryUnitType.Item && unit.ItemType == InventoryItemType.Potion && unit.StackCount > 0)
                        {
                            // The unit's ItemId is resolved to its database entry, whose entity
                            // carries the Potion component with the category.
                            var itemEntry = Inventory.Database.GetUnit(unit.ItemId);
                            Potion potion = GetComponent<Potion>(itemEntry.entity);
                            if (potion.Category == category)
                            {
                                uniquePotions.Add(itemEntry.entity);
                            }
                        }
                    }
                }

                // Adds the distinct potions for this category; for example, two shops both
                // stocking potion A plus one stocking potion B gives 2.
                numCategories[(int)category] += uniquePotions.Count();
            }

            entities.Dispose();

            float gameTime = GetSingleton<GameTime>().Time;
            var globalStatsBuffer = GetBuffer<GlobalStat>(GetSingletonEntity<GameState>());
            var playerDepartmentBuffer = GetBuffer<Department>(GameState.GetPlayerEntity(0));
            foreach (PotionCategory category in GameConfiguration.TrackedPotionCategories)
            {
                int curDepartmentSize = 0;
                // A category without an entry in the player's Department buffer counts as size 0.
                int departmentIdx = Departments.FindDepartmentIndex(category, playerDepartmentBuffer);
                if (departmentIdx != -1)
                {
                    curDepartmentSize = playerDepartmentBuffer[departmentIdx].Size;
                }

                int newDepartmentSize = 0;
                // Tiers are tested from largest down, so the highest threshold met wins; with
                // thresholds small 1, medium 3, large 6, a count of 4 gives size 2, and a count
                // below the small threshold leaves 0.
                if (numCategories[(int)category] >= GameManager.Config.fame.royalDepartmentMinPotions)
                {
                    newDepartmentSize = 5;
                }
                else if (numCategories[(int)category] >= GameManager.Config.fame.grandDepartmentMinPotions)
                {
                    newDepartmentSize = 4;
                }
                else if (numCategories[(int)category] >= GameManager.Config.fame.largeDepartmentMinPotions)
                {
                    newDepartmentSize = 3;
                }
                else if (numCategories[(int)category] >= GameManager.Config.fame.mediumDepartmentMinPotions)
                {
                    newDepartmentSize = 2;
                }
                else if (numCategories[(int)category] >= GameManager.Config.fame.smallDepartmentMinPotions)
                {
                    newDepartmentSize = 1;
                }

                // Events are raised only on a change; the buffer entry below is updated on every
                // pass regardless.
                if (curDepartmentSize != newDepartmentSize)
                {
                    GameEvent.Create<DepartmentSizeChanged>(ecb, new DepartmentSizeChanged()
                    {
                        Category = category,
                        Size = newDepartmentSize
                    }, true);
                    if (newDepartmentSize < curDepartmentSize)
                    {
                        // Shrinking to a smaller non-zero size sends no notification, and the
                        // recorded maximum stat is never lowered.
                        if (newDepartmentSize == 0)
                        {
                            GameEvent.Create<NotificationEvent>(ecb, new NotificationEvent()
                            {
                                TextKey = "Department/LostDepartment",
                                LocalizedKey0 = "PotionCategory/" + category.ToString()
                            }, true);
                        }
                    }
                    else
                    {
                        GlobalStatType stat = Departments.GetStatForCategory(category);
                        // The global stat holds the largest size reached for the category, so the
                        // formed event, AI event, banner and achievement fire only when the new
                        // size exceeds every size reached before; regaining a size lost earlier
                        // raises only DepartmentSizeChanged.
                        if (newDepartmentSize > GlobalStats.GetValue(stat, ref globalStatsBuffer))
                        {
                            GameEvent.Create<DepartmentFormed>(ecb, new DepartmentFormed()
                            {
                                Category = category,
                                Size = newDepartmentSize
                            }, true);
                            // The rival AI is told about player 0's new department together with
                            // the current game time.
                            GameManager.Rivals.AddEvent(new AIEvent()
                            {
                                Type = AIEventType.DepartmentFormed,
                                Time = gameTime,
                                PlayerId = 0,
                                Name = category.ToString()
                            });

                            string departmentName = null;
                            int departmentFame = 0;
                            if (newDepartmentSize == 1)
                            {
                                departmentName = "Department/Small";
                                departmentFame = (int)GameManager.Config.fame.smallDepartmentFameBonus;
                            }
                            else if (newDepartmentSize == 2)
                            {
                                departmentName = "Department/Medium";
                                departmentFame = (int)GameManager.Config.fame.mediumDepartmentFameBonus;
                            }
                            else if (newDepartmentSize == 3)
                            {
                                departmentName = "Department/Large";
                                departmentFame = (int)GameManager.Config.fame.largeDepartmentFameBonus;
                            }
                            else if (newDepartmentSize == 4)
                            {
                                departmentName = "Department/Grand";
                                departmentFame = (int)GameManager.Config.fame.grandDepartmentFameBonus;
                                // Sizes 4 and 5 unlock the same achievement.
                                GameManager.Instance.Achievements.UnlockAchievement("ACH_GRAND_DEPARTMENT");
                            }
                            else if (newDepartmentSize == 5)
                            {
                                departmentName = "Department/Royal";
                                departmentFame = (int)GameManager.Config.fame.royalDepartmentFameBonus;
                                GameManager.Instance.Achievements.UnlockAchievement("ACH_GRAND_DEPARTMENT");
                            }

                            // The banner is skipped while the tutorial disallows it, but the stat
                            // below is still recorded.
                            if (GameManager.Tutorial.AllowDepartmentBanner())
                            {
                                NoticeBannerSystem.ShowBanner(new PendingNoticeBanner()
                                {
                                    TitleKey = departmentName,
                                    TitleValue = "PotionCategory/" + category.ToString(),
                                    SubtitleKey = "Marketing/FameIncreased",
                                    SubtitleValue = departmentFame.ToString()
                                });
                            }

                            // The stat buffer is fetched again before writing, so the write uses a
                            // handle obtained after the calls above.
                            globalStatsBuffer = GetBuffer<GlobalStat>(GetSingletonEntity<GameState>());
                            GlobalStats.SetValue(stat, newDepartmentSize, ref globalStatsBuffer);
                        }
                    }
                }

                // The Department buffer is fetched again for the same reason before the entry is
                // written back.
                playerDepartmentBuffer = GetBuffer<Department>(GameState.GetPlayerEntity(0));
                Department department;
                if (departmentIdx != -1)
                {
                    department = playerDepartmentBuffer[departmentIdx];
                }
                else
                {
                    department = new Department()
                    {
                        Category = category
                    };
                    // A missing category gets a new entry appended, and its index becomes the last
                    // position so the write below lands on it.
                    playerDepartmentBuffer.Add(department);
                    departmentIdx = playerDepartmentBuffer.Length - 1;
                }
                department.Size = newDepartmentSize;
                department.LastUpdateTime = gameTime;
                // The raw distinct-potion count is stored alongside the size.
                department.NumPotionsStocked = numCategories[(int)category];
                // Department is a struct copy, so the modified value must be written back into the
                // buffer.
                playerDepartmentBuffer[departmentIdx] = department;
            }
        }
    }

    /// <summary>
    /// Maps each of the five department categories to the global stat recording its largest
    /// department size; any other category gives GlobalStatType.None.
    /// </summary>
    public static GlobalStatType GetStatForCategory(PotionCategory category)
    {
        GlobalStatType globalStat = GlobalStatType.None;
        if (category == PotionCategory.Health)
        {
            globalStat = GlobalStatType.MaxHealthDepartmentSize;
        }
        else if (category == PotionCategory.HomeSupplies)
        {
            globalStat = GlobalStatType.MaxHomeSuppliesDepartmentSize;
        }
        else if (category == PotionCategory.Sorcery)
        {
            globalStat = GlobalStatType.MaxSorceryDepartmentSize;
        }
        else if (category == PotionCategory.Provisions)
        {
            globalStat = GlobalStatType.MaxProvisionsDepartmentSize;
        }
        else if (category == PotionCategory.Novelties)
        {
            globalStat = GlobalStatType.MaxNoveltiesDepartmentSize;
        }

        return globalStat;
    }

    /// <summary>
    /// Returns the localization key for sizes 1 to 5, the same keys the update banner uses; 0 or
    /// any other value returns null.
    /// </summary>
    public static string GetSizeKey(int departmentSize)
    {
        string departmentKey = null;
        if (departmentSize == 1)
        {
            departmentKey = "Department/Small";
        }
        else if (departmentSize == 2)
        {
            departmentKey = "Department/Medium";
        }
        else if (departmentSize == 3)
        {
            departmentKey = "Department/Large";
        }
        else if (departmentSize == 4)
        {
            departmentKey = "Department/Grand";
        }
        else if (departmentSize == 5)
        {
            departmentKey = "Department/Royal";
        }
        return departmentKey;
    }

    /// <summary>
    /// Convenience overload for player 0 in the default world. It reads that player's Department
    /// buffer and the MarketSegmentLeader buffer on the singleton entity of UpdateDepartments'
    /// query, which requires exactly one such entity, then defers to the buffer-based overload.
    /// </summary>
    public static float GetFameBonus(PotionCategory category, out float segmentLeaderBonus)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity humanPlayer = GameState.GetPlayerEntity(0);
        var departmentBuffer = entityManager.GetBuffer<Department>(humanPlayer);
        EntityQuery segmentLeaderQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<Departments.UpdateDepartments>().segmentLeaderQuery;
        var marketBuffer = entityManager.GetBuffer<MarketSegmentLeader>(segmentLeaderQuery.GetSingletonEntity());
        return Departments.GetFameBonus(departmentBuffer, marketBuffer, humanPlayer, category, out segmentLeaderBonus);
    }

    /// <summary>
    /// Sums the configured fame bonus for the category's department size (nothing for size 0 or no
    /// entry) and the segment leader bonus for every market segment of this category led by
    /// humanPlayer. segmentLeaderBonus reports the single bonus value if at least one segment
    /// matched, otherwise 0, even when several entries add to the total.
    /// </summary>
    public static float GetFameBonus(DynamicBuffer<Department> departmentBuffer, DynamicBuffer<MarketSegmentLeader> marketBuffer, Entity humanPlayer, PotionCategory category, out float segmentLeaderBonus)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        float fame = 0f;
        segmentLeaderBonus = 0f;
        {
            int departmentIdx = Departments.FindDepartmentIndex(category, departmentBuffer);
            if (departmentIdx != -1)
            {
                Department department = departmentBuffer[departmentIdx];
                if (department.Size == 1)
                {
                    fame += GameManager.Config.fame.smallDepartmentFameBonus;
                }
                else if (department.Size == 2)
                {
                    fame += GameManager.Config.fame.mediumDepartmentFameBonus;
                }
                else if (department.Size == 3)
                {
                    fame += GameManager.Config.fame.largeDepartmentFameBonus;
                }
                else if (department.Size == 4)
                {
                    fame += GameManager.Config.fame.grandDepartmentFameBonus;
                }
                else if (department.Size == 5)
                {
                    fame += GameManager.Config.fame.royalDepartmentFameBonus;
                }
            }
        }

        foreach (var segment in marketBuffer)
        {
            if (segment.Player == humanPlayer && segment.Segment.Category == category)
            {
                fame += GameManager.Config.fame.segmentLeaderFameBonus;
                segmentLeaderBonus = GameManager.Config.fame.segmentLeaderFameBonus;
            }
        }

        return fame;
    }

    /// <summary>
    /// Fame bonus for a customer group, where only the group's first potion category counts and the
    /// list must hold at least one entry. The department part applies only when that category is
    /// among the tracked categories; the segment leader bonus is added for each matching segment
    /// led by humanPlayer whether or not it is tracked.
    /// </summary>
    public static float GetFameBonus(DynamicBuffer<Department> departmentBuffer, DynamicBuffer<MarketSegmentLeader> marketBuffer, Entity humanPlayer, System.Guid customerGroupId)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        float fame = 0f;

        var customerGroup = Database.GetItem<Database.CustomerGroup>(customerGroupId);
        foreach (PotionCategory category in GameConfiguration.TrackedPotionCategories)
        {
            if (customerGroup.PotionCategories[0] == category)
            {
                int department = 0;

                {
                    int departmentIdx = Departments.FindDepartmentIndex(category, departmentBuffer);
                    if (departmentIdx != -1)
                    {
                        department = departmentBuffer[departmentIdx].Size;
                    }
                }

                if (department == 1)
                {
                    fame += GameManager.Config.fame.smallDepartmentFameBonus;
                }
                else if (department == 2)
                {
                    fame += GameManager.Config.fame.mediumDepartmentFameBonus;
                }
                else if (department == 3)
                {
                    fame += GameManager.Config.fame.largeDepartmentFameBonus;
                }
                else if (department == 4)
                {
                    fame += GameManager.Config.fame.grandDepartmentFameBonus;
                }
                else if (department == 5)
                {
                    fame += GameManager.Config.fame.royalDepartmentFameBonus;
                }
            }
        }

        foreach (var segment in marketBuffer)
        {
            if (segment.Segment.Category == customerGroup.PotionCategories[0] && segment.Player == humanPlayer)
            {
                fame += GameManager.Config.fame.segmentLeaderFameBonus;
            }
        }

        return fame;
    }

    /// <summary>
    /// Linear scan that returns the index of the first entry for the category, or -1 when there is
    /// none; callers treat -1 as size 0.
    /// </summary>
    public static int FindDepartmentIndex(PotionCategory c, DynamicBuffer<Department> buffer)
    {
        for (int i = 0; i < buffer.Length; ++i)
        {
            if (buffer[i].Category == c)
            {
                return i;
            }
        }

        return -1;
    }
}
