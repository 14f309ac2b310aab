/*
 * Watches game state and unlocks achievements once their conditions hold. CheckStats compares
 * counters from the achievement manager with limits in GameManager.Config. Three systems in the
 * presentation group throttle themselves, to once every two seconds or once every 54 updates, and
 * then inspect workers, cooker production orders, faction reputation variables, milestones, seed
 * artifacts and potion appeal. Every unlock goes through GameManager.Instance.Achievements. Some
 * checks are skipped while their achievement is reported unlocked. Each check allocates native
 * containers and disposes them before the update returns.
 */
using System.Collections.Generic;
using static Database;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public static class Achievements
{
    /// <summary>
    /// Each test uses &gt;=, so a stat exactly equal to its configured threshold unlocks the
    /// achievement. The tests are independent, so one call can unlock several achievements.
    /// </summary>
    public static void CheckStats()
    {
        var achievements = GameManager.Instance.Achievements;
        if (achievements.GetStat("TotalPotionsSold") >= GameManager.Config.achievements.totalPotionsSold)
            achievements.UnlockAchievement("ACH_TOTAL_POTIONS_SOLD");
        if (achievements.GetStat("TotalRequestsCompleted") >= GameManager.Config.achievements.totalRequestsCompleted)
            achievements.UnlockAchievement("ACH_TOTAL_REQUESTS_COMPLETED");
        if (achievements.GetStat("TotalIngredientsGrown") >= GameManager.Config.achievements.totalIngredientsGrown)
            achievements.UnlockAchievement("ACH_TOTAL_INGREDIENTS_GROWN");
        if (achievements.GetStat("TotalCreditsGained") >= GameManager.Config.achievements.totalCreditsGained)
            achievements.UnlockAchievement("ACH_TOTAL_CREDITS_GAINED");
        if (achievements.GetStat("TotalMarketingActionsUsed") >= GameManager.Config.achievements.totalMarketingActionsUsed)
            achievements.UnlockAchievement("ACH_TOTAL_MARKETING_ACTIONS_USED");
        if (achievements.GetStat("TotalPremiumPotionsSold") >= GameManager.Config.achievements.totalPremiumPotionsSold)
            achievements.UnlockAchievement("ACH_TOTAL_PREMIUM_POTIONS_SOLD");
        if (achievements.GetStat("TotalSuperiorityGained") >= GameManager.Config.achievements.numSuperiorityGained)
            achievements.UnlockAchievement("ACH_GAIN_SUPERIORITY");
        if (achievements.GetStat("TotalSalesRequestsCompleted") >= GameManager.Config.achievements.totalSalesRequestsCompleted)
            achievements.UnlockAchievement("ACH_TOTAL_SALES_REQUESTS");
    }

    [UpdateInGroup(typeof(PresentationSystemGroup))]
    public class CheckWorkerAchievements : SystemBase
    {
        /// <summary>
        /// Starting at 0 means the first check waits until Time.time reaches 2 seconds.
        /// </summary>
        private float _lastCheckTime = 0;

        protected override void OnCreate()
        {
            // The system stays idle until a GameInitialized singleton exists.
            RequireSingletonForUpdate<GameInitialized>();
        }

        protected override void OnUpdate()
        {
            // For example, after a check at 10.0 s, every update returns early until Time.time
            // reaches 12.0 s.
            if (UnityEngine.Time.time < _lastCheckTime + 2f)
                return;

            _lastCheckTime = UnityEngine.Time.time;

            // The worker query is taken from the AssignOrders system, so workers are counted by
            // the same filter that order assignment uses.
            var query = World.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
            var allWorkers = query.ToEntityArray(Allocator.TempJob);

            // This array is shared by all workers and indexed by skill position. Entry i becomes
            // true once any worker has skill i at 5 or higher.
            var hasMaxSkill = new bool[Worker.NumSkills];

            // The number of entities the worker query matches is compared with the configured
            // count.
            if (allWorkers.Length >= GameManager.Config.achievements.numActiveWorkers)
                GameManager.Instance.Achievements.UnlockAchievement("ACH_NUM_WORKERS");

            foreach (var worker in allWorkers)
            {
                var skills = GetBuffer<Worker.Skill>(worker);
                // Unlike hasMaxSkill, this flag is reset for each worker.
                bool hasZeroSkill = false;
                for (int i = 0; i < skills.Length; i++)
                {
                    if (skills[i].Value == 0)
                        hasZeroSkill = true;
                    if (skills[i].Value >= 5)
                        hasMaxSkill[i] = true;
                }

                // A single worker with no skill at zero is enough to unlock this.
                if (!hasZeroSkill)
                    GameManager.Instance.Achievements.UnlockAchievement("ACH_JACK_OF_ALL_TRADES");

                // hasMaxSkill accumulates across workers, so this count can only grow through the
                // loop. With three skills, worker A at 5 in skill 0 and worker B at 5 in skills 1
                // and 2 bring the count to 3 while B is checked, and the all-skills achievement
                // unlocks.
                int numSkillsAtMax = 0;
                foreach (var it in hasMaxSkill)
                    if (it == true)
                        numSkillsAtMax++;
                if (numSkillsAtMax > 0)
                    GameManager.Instance.Achievements.UnlockAchievement("ACH_GRANDMASTER");

                if (numSkillsAtMax == Worker.NumSkills)
                    GameManager.Instance.Achievements.UnlockAchievement("ACH_GRANDMASTER_ALL_SKILLS");
            }

            // The TempJob array has to be released in the same update that created it.
            allWorkers.Dispose();
        }
    }

    [UpdateInGroup(typeof(PresentationSystemGroup))]
    public class CheckProductionAchievement : SystemBase
    {
        /// <summary>
        /// The post-increment compare returns on counts 0 to 52 and runs when the count is 53, so
        /// checks happen once every 54 updates.
        /// </summary>
        private int _frameCount = 0;
        private EntityQuery _cookerQuery;

        protected override void OnCreate()
        {
            // Only cookers that have not been marked Removed are matched.
            _cookerQuery = GetEntityQuery(new EntityQueryDesc[] {
                new EntityQueryDesc
                {
                    All = new ComponentType[] { ComponentType.ReadOnly<Equipment.Cooker>()},
                    None = new ComponentType[] { ComponentType.ReadOnly<RoomContent.Removed>() },
                }
            });
        }

        protected override void OnUpdate()
        {
            if (_frameCount++ < 53)
                return;

            _frameCount = 0;

            if (GameManager.Instance.Achievements.IsAchievementUnlocked("ACH_NUM_POTIONS_IN_PRODUCTION"))
                return;

            var allCookers = _cookerQuery.ToEntityArray(Allocator.TempJob);
            // Holds the distinct products across all enabled orders. 256 is only the starting
            // capacity.
            var products = new NativeHashSet<Entity>(256, Allocator.TempJob);

            foreach (var cooker in allCookers)
            {
                var buffer = GetBuffer<ProductionOrder>(cooker);
                // The same product ordered on several cookers counts once, so ten enabled orders
                // for one product give a count of 1.
                foreach (var order in buffer)
                {
                    if (order.Enabled)
                    {
                        products.Add(order.Product);
                        // Reaching ten distinct products unlocks at once. Both containers are
                        // disposed here because the return skips the disposal at the end.
                        if (products.Count() >= 10)
                        {
                            GameManager.Instance.Achievements.UnlockAchievement("ACH_NUM_POTIONS_IN_PRODUCTION");
                            allCookers.Dispose();
                            products.Dispose();
                            return;
                        }

                    }
                }
            }

            allCookers.Dispose();
            products.Dispose();
        }
    }

    [UpdateInGroup(typeof(PresentationSystemGroup))]
    public class CheckMiscAchievements : SystemBase
    {
        private int _frameCount = 0;
        /// <summary>
        /// Matches player potions that are not marked Removed. These are the candidates for the
        /// perfect-appeal check.
        /// </summary>
        private EntityQuery _potionQuery;
        /// <summary>
        /// Same as _potionQuery but limited to potions that also carry Potion.Superior.
        /// </summary>
        private EntityQuery _superiorPlayerPotionsQuery;

        /// <summary>
        /// Names of Dialogue System Lua variables, each read as an integer reputation level.
        /// </summary>
        private readonly string[] _factionVariables = { "Guards_Reputation", "Wizards_Reputation", "Witches_Reputation", "Rogues_Reputation" };

        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();

            _potionQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Potion>(), ComponentType.ReadOnly<PlayerProduct>() },
                None = new ComponentType[] { ComponentType.ReadOnly<Potion.Removed>() }
            });
            _superiorPlayerPotionsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Potion>(), ComponentType.ReadOnly<PlayerProduct>(), ComponentType.ReadOnly<Potion.Superior>() },
                None = new ComponentType[] { ComponentType.ReadOnly<Potion.Removed>() }
            });
        }

        protected override void OnUpdate()
        {
            // Same cadence as CheckProductionAchievement, once every 54 updates.
            if (_frameCount++ < 53)
                return;

            _frameCount = 0;

            foreach (var item in _factionVariables)
            {
                // A value of 2 unlocks level 1 and 3 unlocks level 2; any other value unlocks
                // nothing. A faction read at 3 in this pass does not unlock level 1 here. Any one
                // of the four factions is enough.
                var value = PixelCrushers.DialogueSystem.DialogueLua.GetVariable(item).AsInt;
                if (value == 2)
                    GameManager.Instance.Achievements.UnlockAchievement("ACH_FACTION_LEVEL_1");
                else if (value == 3)
                    GameManager.Instance.Achievements.UnlockAchievement("ACH_FACTION_LEVEL_2");
            }

            if (GameManager.Goals.GetMilestoneStatus(1) == Goal.Status.Done)
                GameManager.Instance.Achievements.UnlockAchievement("ACH_MILESTONE_1");
            if (GameManager.Goals.GetMilestoneStatus(2) == Goal.Status.Done)
                GameManager.Instance.Achievements.UnlockAchievement("ACH_MILESTONE_2");

            // Counts distinct keys in the owned seed-artifact dictionary.
            if (Artifacts.GetOwnedSeedArtifacts().Keys.Count >= 16)
                GameManager.Instance.Achievements.UnlockAchievement("ACH_NUM_INGREDIENT_SEEDS");

            if (!GameManager.Instance.Achievements.IsAchievementUnlocked("ACH_PERFECT_APPEAL"))
            {
                var allPlayerPotions = _potionQuery.ToEntityArray(Allocator.TempJob);
                // Starts as the full set of player potions. Potions evaluated in a shop context
                // are removed, so the second pass only looks at the rest.
                var fullAppealPotions = new NativeHashSet<Entity>(allPlayerPotions.Length, Allocator.Persistent);
                foreach (var potion in allPlayerPotions)
                    fullAppealPotions.Add(potion);

                var shopCashRegisterQuery = World.GetExistingSystem<NPCDeliverItems>().shopInventoriesQuery;
                var shopInventories = shopCashRegisterQuery.ToEntityArray(Allocator.TempJob);
                var shopInventoriesData = shopCashRegisterQuery.ToComponentDataArray<Inventory.InventoryHolder>(Allocator.TempJob);
                var isPerfectAppealFound = false;
                for (int i = 0; i < shopInventories.Length && !isPerfectAppealFound; i++)
                {
                    // Only the first slot of each shop inventory counts, and only when its stack
                    // is not empty.
                    var inventoryBuffer = GetBuffer<InventoryUnit>(shopInventories[i]);
                    if (inventoryBuffer.Length > 0 && inventoryBuffer[0].StackCount > 0)
                    {
                        // The owner of the inventory holder supplies the RoomContent whose Room
                        // becomes the context for the appeal calculation.
                        var holder = shopInventoriesData[i].Owner;
                        var roomContent = GetComponent<RoomContent>(holder);
                        var item = inventoryBuffer[0].ItemId;
                        // The item id is resolved to its potion entity through the inventory
                        // database, then checked against the player potions.
                        var potionEntity = Inventory.Database.GetUnit(item).entity;
                        if (fullAppealPotions.Contains(potionEntity))
                        {
                            fullAppealPotions.Remove(potionEntity);
                            var appeal = Potion.CalculateTotalAppeal(potionEntity, roomContent.Room);
                            // The threshold is a total appeal of at least 100.
                            if (appeal >= 100f)
                            {
                                GameManager.Instance.Achievements.UnlockAchievement("ACH_PERFECT_APPEAL");
                                break;
                            }
                        }
                    }
                }

                if (!isPerfectAppealFound)
                {
                    // Potions not found in any shop's first slot are evaluated with Entity.Null as
                    // the room.
                    foreach (var entity in fullAppealPotions)
                    {
                        if (Potion.CalculateTotalAppeal(entity, Entity.Null) >= 100f)
                        {
                            GameManager.Instance.Achievements.UnlockAchievement("ACH_PERFECT_APPEAL");
                            break;
                        }
                    }
                }

                // All four containers are released whichever path was taken above.
                fullAppealPotions.Dispose();
                allPlayerPotions.Dispose();
                shopInventories.Dispose();
                shopInventoriesData.Dispose();
            }

            if (!GameManager.Instance.Achievements.IsAchievementUnlocked("ACH_SUPERIOR_ALL_CATEGORIES"))
            {
                var superiorPlayerPotionComponents = _superiorPlayerPotionsQuery.ToComponentDataArray<Potion>(Allocator.TempJob);
                // Holds the distinct categories that have at least one superior player potion.
                var topNativeCategories = new NativeHashSet<int>(16, Allocator.TempJob);
                for (int i = 0; i < superiorPlayerPotionComponents.Length; i++)
                    topNativeCategories.Add((int)superiorPlayerPotionComponents[i].Category);

                // Only the number of distinct categories is compared. For example, with five
                // tracked categories, superior potions in five different categories unlock it.
                if (topNativeCategories.Count() >= GameConfiguration.TrackedPotionCategories.Length)
                    GameManager.Instance.Achievements.UnlockAchievement("ACH_SUPERIOR_ALL_CATEGORIES");

                superiorPlayerPotionComponents.Dispose();
                topNativeCategories.Dispose();
            }
        }
    }
}
