/*
 * Reads entity state and global statistics on a timer and turns them into goal statuses and
 * progress in GameManager.Goals. A pass runs every 24 frames and is skipped while a save is
 * loading. While early hint goals are active, a pass checks only the room, path and equipment
 * hints. Otherwise it runs a fixed chain of checks, one per goal or goal family, and each check
 * returns early unless its goal is Unlocked. Timed subgoals keep their start time in the subgoal's
 * Value and share _lastCheckTime, which a full pass sets at its end, so the gap between passes can
 * be charged as a penalty while a requirement is lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BovineLabs.Event.Containers;
using BovineLabs.Event.Systems;
using UnityEngine;
using Unity.Entities;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;
using Unity.Mathematics;
using PixelCrushers.DialogueSystem;
using Goal = Database.Goal;

/// <summary>
/// Holds no goal data of its own apart from the Tycoon id cache and the timing fields. All statuses
/// live in GameManager.Goals entries and are changed either in place or through SetSubgoalStatus
/// and SetSubgoalProgress.
/// </summary>
[UpdateInGroup(typeof(PostSimulationGroup))]
public class UpdateGoals : SystemBase
{
    #region Unity methods

    /// <summary>
    /// Builds the cached queries once. The building and content queries leave out anything still
    /// planned or under construction, so only finished objects count toward goals.
    /// </summary>
    protected override void OnCreate()
    {
        // With this requirement OnUpdate does not run until a GameInitialized singleton exists, so
        // goal checks do not run against a world that is still being set up.
        RequireSingletonForUpdate<GameInitialized>();
        _labQuery = GetEntityQuery(new[]
        {
            new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<LaboratoryKit>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>()
                }
            }
        });
        // Matches finished marketing desks; Get Noticed subgoal 2 only checks that this query is
        // non-empty.
        _marketingQuery = GetEntityQuery(new[]
        {
            new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<MarketingDesk>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>()
                }
            }
        });
        // Matches potions owned by the player that are not flagged Removed; CheckPotionGoals reads
        // their Potion data.
        potionQuery = GetEntityQuery(new[]
        {
            new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<Potion>(),
                    ComponentType.ReadOnly<PlayerProduct>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<Potion.Removed>()
                }
            }
        });
        // Matches room content used by the BranchOut and hint checks; Removed items are left out
        // as well as planned and unfinished ones.
        _roomContentQuery = GetEntityQuery(new[]
        {
            new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<RoomContent>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>(),
                    ComponentType.ReadOnly<RoomContent.Removed>()
                }
            }
        });
        // Must match exactly one entity, because CheckTycoonGoal reads the ranking buffer from it
        // with GetSingletonEntity.
        _leaderboardQuery = GetEntityQuery(new[]
        {
            ComponentType.ReadOnly<LeaderboardRanking>(),
        });
    }

    // Update is called once per frame
    protected override void OnUpdate()
    {
        // Zeroing _lastCheckTime here stops the first timed check after a load from charging a
        // halted-progress penalty against a time taken before the load.
        if (GameManager.SaveManager.IsLoading)
        {
            _lastCheckTime = 0f;
            return;
        }

        // Post-increment throttle: counter values 0 through 22 return, so the pass runs on the
        // 24th call and the counter is reset below.
        if (_frameCount++ < 23)
        {
            return;
        }

        _frameCount = 0;

        // If there are hint goals active, handle those instead of the normal goals
        if (GameManager.Goals.EarlyHintsActive)
        {
            // Hint mode returns before _lastCheckTime is updated, so that field keeps the time of
            // the last full pass.
            CheckEarlyHintGoals();
            return;
        }

        CheckPotionGoals();

        // Branch Out Checks
        Goal branchOut = Database.GetItem<Goal>("BranchOut");
        // Subgoal 3 is only written once a second open-to-customers item is seen; with fewer, its
        // earlier status is left as it was.
        if (GameManager.Goals.GetGoalStatus(branchOut.Id) == Goal.Status.Unlocked)
        {
            EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
            NativeArray<Entity> contents = _roomContentQuery.ToEntityArray(Allocator.Temp);

            int openToPublicCount = 0;
            foreach (Entity e in contents)
            {
                if (manager.HasComponent<Storage.OpenToCustomers>(e))
                {
                    ++openToPublicCount;

                    // At the second match, CheckRoomContent rescans the array; because a match
                    // exists it returns Done.
                    if (openToPublicCount >= 2)
                    {
                        GameManager.Goals.SetSubgoalStatus(branchOut.Id, 3,
                            CheckRoomContent(manager, contents, ComponentType.ReadOnly<Storage.OpenToCustomers>()));
                        break;
                    }
                }
            }

            // Subgoal 2 is rechecked only until it is Done, and
            // CheckNewPotionEquipmentRequirements can set it Done but never reopen it.
            if (GameManager.Goals.GetSubgoalStatus(branchOut.Id, 2, out float dummy) != Goal.Status.Done)
            {
                CheckNewPotionEquipmentRequirements(branchOut.Id);
            }
        }


        // The full goal list is passed so CheckSalesGoals can scan every goal for sales-tracking
        // subgoals.
        IList<Goal> allGoals = Database.GetItems<Goal>();
        CheckSalesGoals(allGoals);
        CheckTycoonGoal();
        CheckDepartmentStoreGoal();
        CheckDepartmentOfTypeGoals("AdventureArcade", PotionCategory.Provisions);
        CheckDepartmentOfTypeGoals("Pharmacy", PotionCategory.Health);
        CheckDepartmentOfTypeGoals("SorcerySuperstore", PotionCategory.Sorcery);
        CheckTimedDepartmentGoals();

        // ART AND SCIENCE
        Goal artAndScience = Database.GetItem<Goal>("ArtAndScience");

        // GET NOTICED
        Goal getNoticed = Database.GetItem<Goal>("GetNoticed");

        // TRENDSETTER
        Goal trendsetter = Database.GetItem<Goal>("Trendsetter");

        // Art and Science subgoal 0 completes once any finished laboratory kit exists; its subgoal
        // 2 is handled per potion in CheckPotionGoals.
        if (GameManager.Goals.GetGoalStatus(artAndScience.Id) == Goal.Status.Unlocked)
        {
            if (!_labQuery.IsEmpty)
            {
                GameManager.Goals.SetSubgoalStatus(artAndScience.Id, 0, Goal.Status.Done);
            }
        }

        // Get Noticed uses the same lab check for subgoal 0 and a finished marketing desk for
        // subgoal 2; neither is ever set back to Unlocked here.
        if (GameManager.Goals.GetGoalStatus(getNoticed.Id) == Goal.Status.Unlocked)
        {
            if (!_labQuery.IsEmpty)
            {
                GameManager.Goals.SetSubgoalStatus(getNoticed.Id, 0, Goal.Status.Done);
            }

            if (!_marketingQuery.IsEmpty)
            {
                GameManager.Goals.SetSubgoalStatus(getNoticed.Id, 2, Goal.Status.Done);
            }
        }

        if (GameManager.Goals.GetGoalStatus(trendsetter.Id) == Goal.Status.Unlocked)
        {
            // Hot and hyped sales are truncated to int, summed and capped at the step count. For
            // example, 6 hot plus 5 hyped with 10 steps gives progress 10.
            int numHypedHot = (int) GlobalStats.GetValue(GlobalStatType.NumHotPotionSales) + (int) GlobalStats.GetValue(GlobalStatType.NumHypedPotionSales);
            GameManager.Goals.SetSubgoalProgress(trendsetter.Id, 0, Mathf.Min(numHypedHot, trendsetter.Subgoals[0].NumProgressSteps));
        }
        CheckVIPGoals();
        CheckAlchemyAuthorityGoal();

        // Set only after a full pass; the timed checks above compare the current game time against
        // this value to size the halted-progress penalty.
        _lastCheckTime = GameManager.Singletons.Get<GameTime>().Time;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Only ever sets Done, so removing a potion does not undo a subgoal. Grade thresholds are
    /// inclusive: grade 2.3 completes Art and Science subgoal 2 and grade 7 completes Alchemy
    /// Authority subgoal 1. The category branches are exclusive, so each potion counts toward at
    /// most one of Apothecary, Sorcerer and Supply Depot.
    /// </summary>
    private void CheckPotionGoals()
    {
        NativeArray<Potion> potions = potionQuery.ToComponentDataArray<Potion>(Allocator.Temp);
        
        foreach (Potion potion in potions)
        {
            // ART AND SCIENCE
            if (potion.Grade >= 2.3f)
            {
                Goal artAndMusic = Database.GetItem<Goal>("ArtAndScience");
                if (GameManager.Goals.GetGoalStatus(artAndMusic.Id) == Goal.Status.Unlocked)
                {
                    GameManager.Goals.SetSubgoalStatus(artAndMusic.Id, 2, Goal.Status.Done);
                }
            }

            // ALCHEMY AUTHORITY
            if (potion.Grade >= 7f)
            {
                Goal alchemyAuthority = Database.GetItem<Goal>("AlchemyAuthority");
                if (GameManager.Goals.GetGoalStatus(alchemyAuthority.Id) == Goal.Status.Unlocked)
                {
                    GameManager.Goals.SetSubgoalStatus(alchemyAuthority.Id, 1, Goal.Status.Done);
                }
            }

            // APOTHECARY
            if (potion.Category == PotionCategory.Health)
            {
                Goal apothecary = Database.GetItem<Goal>("Apothecary");
                if (GameManager.Goals.GetGoalStatus(apothecary.Id) == Goal.Status.Unlocked)
                {
                    GameManager.Goals.SetSubgoalStatus(apothecary.Id, 0, Goal.Status.Done);
                }
            }

            // SORCERER
            else if (potion.Category == PotionCategory.Sorcery)
            {
                Goal sorcerer = Database.GetItem<Goal>("Sorcerer");
                if (GameManager.Goals.GetGoalStatus(sorcerer.Id) == Goal.Status.Unlocked)
                {
                    GameManager.Goals.SetSubgoalStatus(sorcerer.Id, 0, Goal.Status.Done);
                }
            }

            // SUPPLY DEPOT
            else if (potion.Category == PotionCategory.Provisions)
            {
                Goal supplyDepot = Database.GetItem<Goal>("SupplyDepot");
                if (GameManager.Goals.GetGoalStatus(supplyDepot.Id) == Goal.Status.Unlocked)
                {
                    GameManager.Goals.SetSubgoalStatus(supplyDepot.Id, 0, Goal.Status.Done);
                }
            }
        }
    }

    /// <summary>
    /// For each Unlocked goal, each PotionCategorySales subgoal gets progress equal to its
    /// TriggerStatType statistic, truncated to int and capped at NumProgressSteps. Once the subgoal
    /// reports Done it is no longer written.
    /// </summary>
    private void CheckSalesGoals(IList<Goal> goals)
    {
        foreach (Goal goal in goals)
        {
            // SALESMEN
            if (GameManager.Goals.GetGoalStatus(goal.Id) == Goal.Status.Unlocked)
            {
                for (int i = 0; i < goal.Subgoals.Count; i++)
                {
                    if (goal.Subgoals[i].GoalTrackingType == Goal.TrackingType.PotionCategorySales)
                    {
                        float dummy;
                        if (GameManager.Goals.GetSubgoalStatus(goal.Id, i, out dummy) != Goal.Status.Done)
                        {
                            // For example, a statistic of 37.8 with 25 steps truncates to 37 and
                            // is capped to progress 25.
                            GameManager.Goals.SetSubgoalProgress(goal.Id, i, Mathf.Min((int)GlobalStats.GetValue(goal.Subgoals[i].TriggerStatType), goal.Subgoals[i].NumProgressSteps));
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Several goals may share the name Tycoon. Only the first one found Unlocked is checked.
    /// Subgoal 0 means holding first place, and subgoal 1 means keeping it for TriggerStatValue
    /// game days, with the start time kept in the entry's Value.
    /// </summary>
    private void CheckTycoonGoal()
    {
        // An empty cache is refilled on the next pass, so if no goal is named Tycoon the database
        // is searched again every time.
        if (_tycoonGoalIds.Count == 0)
        {
            _tycoonGoalIds = Database.GetItems<Goal>()
                .Where((Goal g) => g.Name == "Tycoon")
                .Select((Goal g) => g.Id)
                .ToList();
        }

        Guid goalId = Guid.Empty;
        foreach (Guid id in _tycoonGoalIds)
        {
            if (GameManager.Goals.GetGoalStatus(id) == Goal.Status.Unlocked)
            {
                goalId = id;
                break;
            }
        }

        if (goalId == Guid.Empty)
        {
            return;
        }

        Goal goal = Database.GetItem<Goal>(goalId);
        Goals.GoalEntry entry = GameManager.Goals.GetEntry(goal.Id);

        Entity player = _leaderboardQuery.GetSingletonEntity();
        DynamicBuffer<LeaderboardRanking> rankings = GetBuffer<LeaderboardRanking>(player);
        // With no rankings yet, neither subgoal changes on this pass.
        if (rankings.Length == 0)
        {
            return;
        }

        float newTime = GameManager.Singletons.Get<GameTime>().Time;

        // The leader is rankings[0]; player index 0 at the front means the player leads.
        if (rankings[0].PlayerIndex == 0)
        {
            // These entry fields are written directly rather than through SetSubgoalStatus.
            entry.Subgoals[0].Status = Goal.Status.Done;
            entry.Subgoals[1].ProgressHalted = false;

            float subgoalStartTime = entry.Subgoals[1].Value;
            // Value 0 means the streak has not started, so the current time is recorded as its
            // start and the completion test waits for a later pass. With a TriggerStatValue of 0
            // this branch is skipped and the test below passes at once, since any time is at least
            // 0.
            if (subgoalStartTime == 0f && goal.Subgoals[1].TriggerStatValue > 0f)
            {
                entry.Subgoals[1].Value = newTime;
                entry.Subgoals[1].Status = Goal.Status.Unlocked;
                return;
            }

            // The required span is days × 24 × seconds per game hour. For example, 3 days at 10
            // seconds per hour needs 720 seconds after the start time.
            if (newTime >= subgoalStartTime + (goal.Subgoals[1].TriggerStatValue * 24f * GameManager.Config.time.secondsPerGameHour))
            {
                GameManager.Goals.SetSubgoalStatus(goal.Id, 1, Goal.Status.Done);
            }
        }
        else
        {
            // Losing first place reopens both subgoals and halts progress on subgoal 1.
            entry.Subgoals[0].Status = Goal.Status.Unlocked;
            entry.Subgoals[1].Status = Goal.Status.Unlocked;
            entry.Subgoals[1].ProgressHalted = true;

            // The penalty moves the recorded start forward by elapsed time × penalty rate, which
            // shrinks the credited span. For example, start 100, last check 200, now 210 and rate
            // 3 give a new start of 130. No penalty is applied if the streak never started or the
            // last check was reset by a load.
            if (entry.Subgoals[1].Value > 0f && _lastCheckTime > 0f)
            {
                entry.Subgoals[1].Value += (newTime - _lastCheckTime) * GameManager.Config.goals.timePenaltyRateOnHaltedProgress;

                // Once the pushed start reaches the current time all credit is gone, so the streak
                // goes back to not started.
                if (entry.Subgoals[1].Value >= newTime)
                {
                    entry.Subgoals[1].Value = 0f;
                    return;
                }
                else
                {
                    entry.Subgoals[1].Value = Mathf.Min(entry.Subgoals[1].Value, newTime);
                }
            }
        }
    }

    /// <summary>
    /// Counts the player's departments by size: size 2 or more counts as at least medium and size 4
    /// or more as large. The achievement for three large departments is attempted on every pass,
    /// whatever the goal's status.
    /// </summary>
    private void CheckDepartmentStoreGoal()
    {
        Goal departmentStoreGoal = Database.GetItem<Goal>("DepartmentStore");

        int departmentsOfAtLeastMedium = 0;
        int departmentsOfLarge = 0;
        // Reads player 0's Department buffer; the other department checks read the same entity.
        DynamicBuffer<Department> playerDepartments = GetBuffer<Department>(GameState.GetPlayerEntity(0));
        foreach (Department department in playerDepartments)
        {
            if (department.Size >= 2)
            {
                ++departmentsOfAtLeastMedium;
            }

            if (department.Size >= 4)
            {
                ++departmentsOfLarge;
            }
        }

        if (departmentsOfLarge >= 3)
        {
            GameManager.Instance.Achievements.UnlockAchievement("ACH_MULTIPLE_GRAND_DEPARTMENTS");
        }

        if (GameManager.Goals.GetGoalStatus(departmentStoreGoal.Id) != Goal.Status.Unlocked)
        {
            return;
        }

        GameTime time = GameManager.Singletons.Get<GameTime>();
        Goals.GoalEntry entry = GameManager.Goals.GetEntry(departmentStoreGoal.Id);

        // Subgoal 0 needs NumProgressSteps departments of at least medium size. Subgoal 1 then
        // times how long that holds, using the same start-time and penalty rules as the Tycoon
        // check.
        if (departmentsOfAtLeastMedium >= departmentStoreGoal.Subgoals[0].NumProgressSteps)
        {
            GameManager.Goals.SetSubgoalStatus(departmentStoreGoal.Id, 0, Goal.Status.Done);
            entry.Subgoals[1].ProgressHalted = false;

            float subgoalStartTime = entry.Subgoals[1].Value;
            // Unlike the Tycoon check, starting the streak here does not also set subgoal 1's
            // status.
            if (subgoalStartTime == 0f && departmentStoreGoal.Subgoals[1].TriggerStatValue > 0f)
            {
                entry.Subgoals[1].Value = time.Time;
                return;
            }

            if (time.Time >= subgoalStartTime + (departmentStoreGoal.Subgoals[1].TriggerStatValue * 24f * GameManager.Config.time.secondsPerGameHour))
            {
                GameManager.Goals.SetSubgoalStatus(departmentStoreGoal.Id, 1, Goal.Status.Done);
            }
        }
        else
        {
            // Falling short reopens both subgoals and halts progress on subgoal 1, as in the
            // Tycoon check.
            entry.Subgoals[0].Status = Goal.Status.Unlocked;
            entry.Subgoals[1].Status = Goal.Status.Unlocked;
            entry.Subgoals[1].ProgressHalted = true;

            if (entry.Subgoals[1].Value > 0f && _lastCheckTime > 0f)
            {
                entry.Subgoals[1].Value += (time.Time - _lastCheckTime) * GameManager.Config.goals.timePenaltyRateOnHaltedProgress;

                if (entry.Subgoals[1].Value >= time.Time)
                {
                    entry.Subgoals[1].Value = 0f;
                    return;
                }
                else
                {
                    entry.Subgoals[1].Value = Mathf.Min(entry.Subgoals[1].Value, time.Time);
                }
            }
        }
    }

    /// <summary>
    /// Copies the player's department of the given category into subgoal 0, with Value taking its
    /// size and Progress its stocked potion count. If several departments share the category, the
    /// last one in the buffer wins. If none matches, the entry keeps its earlier values.
    /// </summary>
    private void CheckDepartmentOfTypeGoals(string goalName, PotionCategory category)
    {
        Goal goal = Database.GetItem<Goal>(goalName);

        DynamicBuffer<Department> playerDepartments = GetBuffer<Department>(GameState.GetPlayerEntity(0));

        if (GameManager.Goals.GetGoalStatus(goal.Id) != Goal.Status.Unlocked)
        {
            return;
        }

        Goals.GoalEntry entry = GameManager.Goals.GetEntry(goal.Id);
        foreach (Department department in playerDepartments)
        {
            if (department.Category == category)
            {
                entry.Subgoals[0].Value = department.Size;
                entry.Subgoals[0].Progress = department.NumPotionsStocked;
            }
        }

        // Compares the size with NumProgressSteps, so size 3 against 3 steps is Done. A smaller
        // size, such as after a department shrinks, sets the subgoal back to Unlocked.
        if (entry.Subgoals[0].Value >= goal.Subgoals[0].NumProgressSteps)
        {
            GameManager.Goals.SetSubgoalStatus(goal.Id, 0, Goal.Status.Done);
        }
        else
        {
            entry.Subgoals[0].Status = Goal.Status.Unlocked;
        }
    }    

    /// <summary>
    /// Emporium works on categories that have a department of size 3 or more, and Pilgrimage on
    /// size 5 or more. Categories are stored as ints in hash sets, so two departments of one
    /// category count once.
    /// </summary>
    private void CheckTimedDepartmentGoals()
    {
        Goal emporiumGoal = Database.GetItem<Goal>("Emporium");
        Goal pilgrammageGoal = Database.GetItem<Goal>("Pilgrimage");

        // When both goals are inactive, the department scan and the shop inventory query are
        // skipped.
        if (GameManager.Goals.GetGoalStatus(emporiumGoal.Id) != Goal.Status.Unlocked &&
            GameManager.Goals.GetGoalStatus(pilgrammageGoal.Id) != Goal.Status.Unlocked)
        {
            return;
        }

        NativeHashSet<int> sizableDepartments = new NativeHashSet<int>(8, Allocator.Temp);
        NativeHashSet<int> largeDepartments = new NativeHashSet<int>(8, Allocator.Temp);
        DynamicBuffer<Department> playerDepartments = GetBuffer<Department>(GameState.GetPlayerEntity(0));
        foreach (Department department in playerDepartments)
        {
            if (department.Size >= 3)
            {
                sizableDepartments.Add((int)department.Category);
            }
            
            if (department.Size >= 5)
            {
                largeDepartments.Add((int)department.Category);
            }
        }

        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Shop inventories come from the query held by NPCDeliverItems, so this check needs that
        // system in the default world.
        EntityQuery shopInventoriesQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().shopInventoriesQuery;
        NativeArray<Entity> shopInventories = shopInventoriesQuery.ToEntityArray(Allocator.Temp);

        if (GameManager.Goals.GetGoalStatus(emporiumGoal.Id) == Goal.Status.Unlocked)
        {
            // The subgoal indices differ between the goals: Emporium times subgoal 1 and grades
            // subgoal 2, while Pilgrimage times subgoal 2 and grades subgoal 1.
            CheckDepartmentDuration(emporiumGoal.Id, sizableDepartments, 1);
            
            CheckDepartmentGrades(manager, shopInventories, sizableDepartments, ref emporiumGoal, 2);
        }

        if (GameManager.Goals.GetGoalStatus(pilgrammageGoal.Id) == Goal.Status.Unlocked)
        {
            CheckDepartmentDuration(pilgrammageGoal.Id, largeDepartments, 2);
            
            CheckDepartmentGrades(manager, shopInventories, largeDepartments, ref pilgrammageGoal, 1);
        }
    }

    /// <summary>
    /// Subgoal 0 completes when the number of qualifying categories reaches its NumProgressSteps.
    /// Subgoal goalNumber then times how long that holds, using the shared start-time and penalty
    /// rules. When the count falls short, only goalNumber is reopened and subgoal 0 keeps its
    /// status.
    /// </summary>
    private void CheckDepartmentDuration(Guid goalId, NativeHashSet<int> departments, int goalNumber)
    {
        Goal goal = Database.GetItem<Goal>(goalId);
        Goals.GoalEntry entry = GameManager.Goals.GetEntry(goalId);

        float newTime = GameManager.Singletons.Get<GameTime>().Time;
        
        if (departments.Count() >= goal.Subgoals[0].NumProgressSteps)
        {
            GameManager.Goals.SetSubgoalStatus(goalId, 0, Goal.Status.Done);
            entry.Subgoals[goalNumber].ProgressHalted = false;

            float subgoalStartTime = entry.Subgoals[goalNumber].Value;
            if (subgoalStartTime == 0f && goal.Subgoals[goalNumber].TriggerStatValue > 0f)
            {
                entry.Subgoals[goalNumber].Value = newTime;
                return;
            }

            if (newTime >= subgoalStartTime + (goal.Subgoals[goalNumber].TriggerStatValue * 24f * GameManager.Config.time.secondsPerGameHour))
            {
                GameManager.Goals.SetSubgoalStatus(goal.Id, goalNumber, Goal.Status.Done);
            }
        }
        else
        {
            entry.Subgoals[goalNumber].Status = Goal.Status.Unlocked;
            entry.Subgoals[goalNumber].ProgressHalted = true;

            if (entry.Subgoals[goalNumber].Value > 0f && _lastCheckTime > 0f)
            {
                entry.Subgoals[goalNumber].Value += (newTime - _lastCheckTime) * GameManager.Config.goals.timePenaltyRateOnHaltedProgress;

                if (entry.Subgoals[goalNumber].Value >= newTime)
                {
                    entry.Subgoals[goalNumber].Value = 0f;
                    return;
                }
                else
                {
                    entry.Subgoals[goalNumber].Value = Mathf.Min(entry.Subgoals[goalNumber].Value, newTime);
                }
            }
        }
    }

    /// <summary>
    /// Sets the subgoal Done only when at least one qualifying category exists and none of those
    /// categories has a shop inventory holding a potion graded below TriggerStatValue. Only the
    /// first slot of each inventory buffer is inspected, and an empty or zero-stack slot is
    /// ignored.
    /// </summary>
    private void CheckDepartmentGrades(EntityManager manager, NativeArray<Entity> shopInventories, NativeHashSet<int> departments, ref Goal goal, int goalNumber)
    {
        NativeHashSet<int> departmentsWithLowGradeItems = new NativeHashSet<int>(8, Allocator.Temp);
        
        if (!departments.IsEmpty)
        {
            foreach (Entity shopInventory in shopInventories)
            {
                DynamicBuffer<InventoryUnit> buffer = manager.GetBuffer<InventoryUnit>(shopInventory);
                if (buffer.Length > 0 && buffer[0].StackCount > 0)
                {
                    // The item entity is looked up from the inventory database, and its Potion
                    // component supplies the grade and category.
                    Entity item = Inventory.Database.GetUnit(buffer[0].ItemId).entity;
                    Potion potion = GetComponent<Potion>(item);
                    // Low-grade categories are collected even when they lie outside departments;
                    // below, only categories in departments are looked up.
                    if (potion.Grade < goal.Subgoals[goalNumber].TriggerStatValue)
                    {
                        departmentsWithLowGradeItems.Add((int)potion.Category);
                    }
                }
            }
        }

        int counter = 0;
        int departmentWithHighGradeItems = 0;
        foreach (int department in departments)
        {
            ++counter;
            if (!departmentsWithLowGradeItems.Contains(department))
            {
                ++departmentWithHighGradeItems;
            }
        }

        // For example, departments {Health, Sorcery} with a low-grade Sorcery shelf give counter 2
        // and high 1, so the result is Unlocked. An empty set gives counter 0 and also Unlocked,
        // which can reopen a subgoal that was Done.
        if (counter > 0 && departmentWithHighGradeItems == counter)
        {
            GameManager.Goals.SetSubgoalStatus(goal.Id, goalNumber, Goal.Status.Done);
        }
        else
        {
            GameManager.Goals.SetSubgoalStatus(goal.Id, goalNumber, Goal.Status.Unlocked);
        }
    }

    /// <summary>
    /// Each endorser goal's subgoal 0 completes when any one of its listed VIPs reaches the
    /// configured favor count.
    /// </summary>
    private void CheckVIPGoals()
    {
        CheckEndorserGoal("FamousFriends", new string[] { "Hooded Crow" }, 0);
        CheckEndorserGoal("GuildCompanions", new string[] { "Guildmaster" }, 0);
        CheckEndorserGoal("WiseFriends", new string[] { "Lady Of The Moon", "Sorbus" }, 0);
        CheckEndorserGoal("SecretPact", new string[] { "Doctor Philby" }, 0);
        CheckEndorserGoal("FaithfulFriends", new string[] { "Captain Gutter" }, 0);
        CheckEndorserGoal("ArcaneAlly", new string[] { "The Hag", "Librarian" }, 0);
        
        Database.Goal neighborhoodHero = Database.GetItem<Database.Goal>("NeighborhoodHero");
        if (GameManager.Goals.GetGoalStatus(neighborhoodHero.Id) == Database.Goal.Status.Unlocked)
        {
            // Subgoal index i matches position i in _neighborhoodHeroVIPs, and any positive
            // endorsement points from that VIP complete it.
            for (int i = 0; i < _neighborhoodHeroVIPs.Length; ++i)
            {
                if (VIPEndorsements.GetPoints(_neighborhoodHeroVIPs[i]) > 0)
                {
                    GameManager.Goals.SetSubgoalStatus(neighborhoodHero.Id, i, Database.Goal.Status.Done);
                }
            }
        }
    }

    /// <summary>
    /// Only sets Done, so a VIP dropping below the threshold does not reopen the subgoal. Reaching
    /// numFavorsNeeded exactly counts.
    /// </summary>
    private void CheckEndorserGoal(string goalName, IEnumerable<string> vipNames, int subgoalId)
    {
        Database.Goal goal = Database.GetItem<Database.Goal>(goalName);
        if (GameManager.Goals.GetGoalStatus(goal.Id) != Goal.Status.Unlocked)
        {
            return;
        }
        
        int numFavorsNeeded = GameManager.Config.vips.numFavorsNeeded;
        foreach (string vipName in vipNames)
        {
            if (VIPEndorsements.GetPoints(vipName) >= numFavorsNeeded)
            {
                GameManager.Goals.SetSubgoalStatus(goal.Id, subgoalId, Goal.Status.Done);
            }
        }
    }

    /// <summary>
    /// Progress for subgoal 0 is the number of workers whose first skill value is at least
    /// TriggerStatValue truncated to int; a threshold of 5.9 compares against 5. Progress is
    /// rewritten on each pass, so it can fall as well as rise.
    /// </summary>
    private void CheckAlchemyAuthorityGoal()
    {
        Goal goal = Database.GetItem<Goal>("AlchemyAuthority");
        if (GameManager.Goals.GetGoalStatus(goal.Id) != Goal.Status.Unlocked)
        {
            return;
        }

        Goals.GoalEntry entry = GameManager.Goals.GetEntry(goal.Id);

        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        // Workers come from the query held by WorkManager.AssignOrders in the default world.
        EntityQuery workerQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
        NativeArray<Entity> workers = workerQuery.ToEntityArray(Allocator.Temp);

        int qualifiedWorkerCount = 0;
        foreach (Entity worker in workers)
        {
            // Only skills[0] is read, so each worker needs at least one Skill entry.
            DynamicBuffer<Worker.Skill> skills = manager.GetBuffer<Worker.Skill>(worker);
            if (skills[0].Value >= (int)goal.Subgoals[0].TriggerStatValue)
            {
                ++qualifiedWorkerCount;
            }
        }

        GameManager.Goals.SetSubgoalProgress(goal.Id, 0, qualifiedWorkerCount);
    }

    /// <summary>
    /// Evaluates the four early hint goals from the room layout, paths to the staircase landing and
    /// placed content. Every subgoal is written Done or Unlocked on each pass, so a hint can reopen
    /// when its condition stops holding.
    /// </summary>
    private void CheckEarlyHintGoals()
    {
        Guid ingredientCultivationId = Database.GetItem<Database.Goal>("Hint_IngredientCultivation").Id;
        Guid productionLineId = Database.GetItem<Database.Goal>("Hint_ProductionLine").Id;
        Guid crewQuartersId = Database.GetItem<Database.Goal>("Hint_CrewQuarters").Id;
        Guid shopFloorId = Database.GetItem<Database.Goal>("Hint_ShopFloor").Id;

        // CHECK ROOMS
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        NativeHashMap<Entity, Room> rooms = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().Rooms;
        PathFinder pathFinder = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().PathFinder;
        NativeList<PathNode> pathFinderResults = new NativeList<PathNode>(64, Allocator.Temp);

        bool hasUnderGround = false;
        bool hasStaircase = false;
        bool hasOverGround = false;
        bool hasUndergroundStaircaseAccess = false;
        bool hasOvergroundStaircaseAccess = false;
        bool hasCrewQuarters = false;

        float3 staircaseLandingPos = float3.zero;

        // Get a path from the staircase landing out so can do a simple "can path" check to see if
        // the goal rooms can get path to this landing
        foreach (KeyValue<Entity, Room> roomEntryKeyVal in rooms)
        {
            Room room = roomEntryKeyVal.Value;
            // A staircase whose bottom sits at y -1 supplies the landing, and with several such
            // staircases the last one enumerated wins. Without one, no path searches run and every
            // access subgoal stays Unlocked.
            if (room.IsStaircase)
            {
                if (room.Bounds.min.y == -1)
                {
                    hasStaircase = true;
                    // Center the position in X so that it is generally on the preferred side (left below deck and right above deck)
                    staircaseLandingPos = new float3(room.Bounds.center.x, 0, 0);
                }
            }
        }
        
        // Staircases are skipped here because they are only used as the path target.
        foreach (KeyValue<Entity, Room> roomEntryKeyVal in rooms)
        {
            Room room = roomEntryKeyVal.Value;
            if (room.IsStaircase)
            {
                continue;
            }

            if (HasComponent<CrewQuarters>(roomEntryKeyVal.Key))
            {
                hasCrewQuarters = true;
            }

            // Paths start one unit above the room's floor at its horizontal centre and end at the
            // landing.
            float3 checkPos = new float3(room.Bounds.center.x, room.Bounds.min.y + 1, 0);

            // Rooms whose bottom is below -1 count as underground; all others count as overground.
            if (room.Bounds.min.y < -1)
            {
                hasUnderGround = true;
                // Once access is found for a level, later rooms on that level skip the path
                // search; pathFinderResults is reused as scratch output.
                if (!hasUndergroundStaircaseAccess && hasStaircase && pathFinder.FindPath(checkPos, staircaseLandingPos, pathFinderResults, PathFinderFlags.ConstructionAccess))
                {
                    hasUndergroundStaircaseAccess = true;
                }
            }
            else
            {
                hasOverGround = true;
                
                if (!hasOvergroundStaircaseAccess && hasStaircase && pathFinder.FindPath(checkPos, staircaseLandingPos, pathFinderResults, PathFinderFlags.ConstructionAccess))
                {
                    hasOvergroundStaircaseAccess = true;
                }
            }
        }

        // Room presence feeds subgoal 0 of each hint. Crew Quarters needs any room at all,
        // Ingredient Cultivation and Production Line need an underground room, and Shop Floor
        // needs an overground one.
        GameManager.Goals.SetSubgoalStatus(ingredientCultivationId, 0, (hasUnderGround ? Goal.Status.Done : Goal.Status.Unlocked));
        GameManager.Goals.SetSubgoalStatus(productionLineId, 0, (hasUnderGround ? Goal.Status.Done : Goal.Status.Unlocked));
        GameManager.Goals.SetSubgoalStatus(crewQuartersId, 0, (hasUnderGround || hasOverGround ? Goal.Status.Done : Goal.Status.Unlocked));
        GameManager.Goals.SetSubgoalStatus(shopFloorId, 0, (hasOverGround ? Goal.Status.Done : Goal.Status.Unlocked));

        // Staircase access on the matching level feeds subgoal 1; Crew Quarters has no access
        // subgoal.
        GameManager.Goals.SetSubgoalStatus(ingredientCultivationId, 1, (hasUndergroundStaircaseAccess ? Goal.Status.Done : Goal.Status.Unlocked));
        GameManager.Goals.SetSubgoalStatus(productionLineId, 1, (hasUndergroundStaircaseAccess ? Goal.Status.Done : Goal.Status.Unlocked));
        GameManager.Goals.SetSubgoalStatus(shopFloorId, 1, (hasOvergroundStaircaseAccess ? Goal.Status.Done : Goal.Status.Unlocked));


        // CHECK INGREDIENTS AND & EQUIPMENT
        NativeArray<Entity> roomContents = _roomContentQuery.ToEntityArray(Allocator.Temp);

        // hasAnyCultivator covers mushroom or herb cultivators. hasStartingIngredientCultivator
        // also needs the group to fit the scenario's starting ingredient set read from the
        // dialogue Lua variable: mushrooms for Standard or HighTech, and herbs for Herbs or
        // OceanGhost.
        bool hasAnyCultivator = false;
        bool hasStartingIngredientCultivator = false;
        Guid mushroomGroupId = Database.GetIngredientGroup("Mushrooms").Id;
        Guid herbGroupId = Database.GetIngredientGroup("Herbs").Id;
        foreach (Entity content in roomContents)
        {
            if (manager.HasComponent<Cultivator>(content))
            {
                Cultivator cultivator = manager.GetComponentData<Cultivator>(content);
                if (cultivator.IngredientGroupId == mushroomGroupId)
                {
                    hasAnyCultivator = true;
                    if (DialogueLua.GetVariable("Scenario_StartingIngredientSet").AsInt == (int)StartingScenario.Ingredients.Standard || DialogueLua.GetVariable("Scenario_StartingIngredientSet").AsInt == (int)StartingScenario.Ingredients.HighTech)
                    {
                        hasStartingIngredientCultivator = true;
                    }
                }

                if (cultivator.IngredientGroupId == herbGroupId)
                {
                    hasAnyCultivator = true;
                    if (DialogueLua.GetVariable("Scenario_StartingIngredientSet").AsInt == (int)StartingScenario.Ingredients.Herbs || DialogueLua.GetVariable("Scenario_StartingIngredientSet").AsInt == (int)StartingScenario.Ingredients.OceanGhost)
                    {
                        hasStartingIngredientCultivator = true;
                    }
                }
            }
        }

        // Don't show the hint to place a cultivator if we have one.
        GameManager.Goals.SetSubgoalStatus(ingredientCultivationId, 2, (hasAnyCultivator ? Goal.Status.Done : Goal.Status.Unlocked));
        // Subgoal 3 is Done only when a cultivator matches the scenario's starting ingredient set.
        GameManager.Goals.SetSubgoalStatus(ingredientCultivationId, 3, (hasStartingIngredientCultivator ? Goal.Status.Done : Goal.Status.Unlocked));

        // Production Line subgoals 2 to 4 each need at least one pallet, cooker or bottler among
        // the finished room content.
        GameManager.Goals.SetSubgoalStatus(productionLineId, 2, CheckRoomContent(manager, roomContents, ComponentType.ReadOnly<Storage.Pallet>()));
        GameManager.Goals.SetSubgoalStatus(productionLineId, 3, CheckRoomContent(manager, roomContents, ComponentType.ReadOnly<Equipment.Cooker>()));
        GameManager.Goals.SetSubgoalStatus(productionLineId, 4, CheckRoomContent(manager, roomContents, ComponentType.ReadOnly<Equipment.Bottler>()));

        // CHECK FACILITIES
        GameManager.Goals.SetSubgoalStatus(crewQuartersId, 1, (hasCrewQuarters ? Goal.Status.Done  : Goal.Status.Unlocked));

        // Shop Floor subgoals 2 and 3 need finished open-to-customers storage and a cash register
        // respectively.
        GameManager.Goals.SetSubgoalStatus(shopFloorId, 2, CheckRoomContent(manager, roomContents, ComponentType.ReadOnly<Storage.OpenToCustomers>()));
        GameManager.Goals.SetSubgoalStatus(shopFloorId, 3, CheckRoomContent(manager, roomContents, ComponentType.ReadOnly<Shop.CashRegister>()));
    }

    /// <summary>
    /// Returns Done at the first entity that has the component, and Unlocked otherwise, including
    /// for an empty array.
    /// </summary>
    private Goal.Status CheckRoomContent(EntityManager manager, NativeArray<Entity> contents, ComponentType type)
    {
        foreach (Entity e in contents)
        {
            if (manager.HasComponent(e, type))
            {
                return Goal.Status.Done;
            }
        }

        return Goal.Status.Unlocked;
    }

    /// <summary>
    /// Collects each distinct potion entity ordered on an enabled, finished cooker, skipping null
    /// products, non-potions and potions whose TimeCreated is 0. Subgoal 2 of the given goal is set
    /// Done when any such potion's recipe has processing equipment for every ingredient; otherwise
    /// nothing is written.
    /// </summary>
    private void CheckNewPotionEquipmentRequirements(Guid goalId)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery cookerQuery = manager.CreateEntityQuery(new[]
        {
            new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<Equipment.Cooker>(),
                },
                None = new[]
                {
                    ComponentType.ReadOnly<Equipment.Disabled>(),
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>()
                }
            }
        });

        NativeArray<Entity> cookers = cookerQuery.ToEntityArray(Allocator.Temp);

        // The HashSet stops a potion that appears in several orders or on several cookers from
        // being checked twice.
        HashSet<Entity> queuedPotions = new HashSet<Entity>();
        foreach (Entity cooker in cookers)
        {
            DynamicBuffer<ProductionOrder> orders = manager.GetBuffer<ProductionOrder>(cooker);
            foreach (ProductionOrder order in orders)
            {
                if (order.Product != Entity.Null && HasComponent<Potion>(order.Product))
                {
                    Potion productPotion = manager.GetComponentData<Potion>(order.Product);
                    if (productPotion.TimeCreated != 0f)
                    {
                        queuedPotions.Add(order.Product);
                    }
                }
            }
        }

        bool goalStatus = false;

        // Check if there is any potion queued that can be used by existing equipment
        foreach (Entity potion in queuedPotions)
        {
            Potion potionData = manager.GetComponentData<Potion>(potion);
            Entity recipe = Inventory.Database.GetUnit(potionData.RecipeId).entity;
            DynamicBuffer<InventoryUnit> ingredients = GetBuffer<InventoryUnit>(recipe);
            // A recipe with no ingredient units stays valid and therefore satisfies the check.
            bool allIngredientsAreValid = true;
            foreach (InventoryUnit ingredient in ingredients)
            {
                if (!Equipment.ProcessingEquipmentExistsForIngredient(ingredient))
                {
                    allIngredientsAreValid = false;
                    break;
                }
            }

            if (allIngredientsAreValid)
            {
                goalStatus = true;
                break;
            }
        }

        if (goalStatus)
        {
            GameManager.Goals.SetSubgoalStatus(goalId, 2, Goal.Status.Done);
        }
    }
    #endregion

    #region Public fields

    public EntityQuery potionQuery;

    #endregion

    #region Private fields

    /// <summary>
    /// Holds the ids of every goal named Tycoon, filled on first use by CheckTycoonGoal.
    /// </summary>
    List<Guid> _tycoonGoalIds = new List<Guid>();
    /// <summary>
    /// Order matters, because index i is NeighborhoodHero subgoal i.
    /// </summary>
    readonly string[] _neighborhoodHeroVIPs = { "Hooded Crow", "Lady Of The Moon", "Sorbus", "Captain Gutter" };

    /// <summary>
    /// Counts calls since the last pass and is reset to 0 when a pass runs.
    /// </summary>
    int _frameCount;
    EntityQuery _labQuery;
    EntityQuery _marketingQuery;
    EntityQuery _roomContentQuery;
    EntityQuery _leaderboardQuery;
    /// <summary>
    /// Game time at the end of the last full pass, or 0 after a load; the timed checks apply no
    /// penalty while it is 0.
    /// </summary>
    float _lastCheckTime;

    #endregion
}
