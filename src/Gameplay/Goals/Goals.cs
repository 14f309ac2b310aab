/*
 * Tracks the overall status and per-subgoal progress of every database goal, keyed by goal id, and
 * keeps on-screen reminder widgets in step with those statuses. Progress calls feed into
 * SetSubgoalStatus, which marks the whole goal Done once all its subgoals are Done. SetGoalStatus
 * then raises a notification or banner, runs the prize script, closes the other goals of the same
 * milestone, and unlocks the next goal along the configured fame, knowledge or service paths.
 * Reminders are children of the quest manager's reminder container and are added, refreshed or
 * released as statuses change, except for paths the player has hidden. Initialize registers this
 * object with the save manager so that its state is written and restored with save games.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Serialization;
using PixelCrushers.DialogueSystem;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.ResourceManagement.AsyncOperations;
using BovineLabs.Event.Systems;

public class Goals : ISaveDataOwner
{
    /// <summary>
    /// Runtime state for one goal: an overall status plus one GoalStatus per subgoal, matched by
    /// index to the database goal's Subgoals list.
    /// </summary>
    public class GoalEntry
    {
        public Guid GoalId;
        public GoalStatus Status;
        public List<GoalStatus> Subgoals;

        public GoalEntry(Guid id)
        {
            GoalId = id;
            
            var goal = Database.GetItem<Database.Goal>(id);
            // The overall status starts at the database StartingStatus, while each subgoal entry
            // starts with default field values (progress 0).
            Status = new GoalStatus { Status = goal.StartingStatus };
            Subgoals = new List<GoalStatus>();
            for (int i = 0; i < goal.Subgoals.Count; i++)
                Subgoals.Add(new GoalStatus { });
        }
    }

    /// <summary>
    /// GetEntry and SetSubgoalStatus add an entry for any id that is not yet present, so status
    /// queries on an unknown id create its state instead of failing.
    /// </summary>
    Dictionary<Guid, GoalEntry> _goals = new Dictionary<Guid, GoalEntry>();
    /// <summary>
    /// Paths whose reminders the player has switched off; AddGoalReminder checks this list before
    /// creating a widget.
    /// </summary>
    List<GoalPath> _hiddenGoalPaths = new List<GoalPath>();

    public void Initialize()
    {
        // Registration means the save manager will call WriteSaveData and ReadSaveData on this
        // object; a fresh entry is then built for every database goal.
        GameManager.SaveManager.AddSaveDataOwner(this);
        ResetGoals();
    }

    public bool EarlyHintsActive { get; set; }

    public void ResetGoals()
    {
        // Clearing first is required because Dictionary.Add throws on a key that is already
        // present.
        _goals.Clear();
        EarlyHintsActive = false;
        foreach (var goal in Database.GetItems<Database.Goal>())
            _goals.Add(goal.Id, new GoalEntry(goal.Id));
    }

    public void WriteSaveData(SaveData data)
    {
        // This is a shallow copy of the dictionary, so the GoalEntry objects themselves are shared
        // with the save data rather than duplicated.
        data.Goals = new Dictionary<Guid, GoalEntry>(_goals);
        data.HiddenGoalPaths = new List<GoalPath>(_hiddenGoalPaths);
    }

    public void ReadSaveData(SaveData data)
    {
        if (data.Goals != null)
        {
            // The saved dictionary is adopted as is. Subgoal lists are then padded when the
            // database goal now has more subgoals than were saved, so that indexing by subgoal
            // number stays in range. For example, 2 saved statuses against 3 database subgoals
            // gets one default status appended.
            _goals = data.Goals;
            foreach (GoalEntry entry in _goals.Values)
            {
                Database.Goal goal = Database.GetItem<Database.Goal>(entry.GoalId);
                // Only goals whose database record has a non-empty name are padded; lists longer
                // than the database list are left untouched.
                if (!string.IsNullOrEmpty(goal.Name))
                {
                    if (entry.Subgoals.Count < goal.Subgoals.Count)
                    {
                        for (int i = entry.Subgoals.Count; i < goal.Subgoals.Count; i++)
                            entry.Subgoals.Add(new GoalStatus());
                    }
                }
            }
            
            // Recomputes the flag from the loaded statuses; the ResetGoals branch sets it to false
            // instead.
            CheckEarlyHintsActive();
        }
        else
            ResetGoals();

        // Hidden paths are always replaced, and become an empty list when the save carries none.
        _hiddenGoalPaths = new List<GoalPath>();
        if (data.HiddenGoalPaths != null)
            _hiddenGoalPaths = new List<GoalPath>(data.HiddenGoalPaths);
    }

    public GoalPath GetGoalPath(Guid goalId)
    {
        // Searches fame, then service, then knowledge; the first path that contains the id wins,
        // and None is returned for a goal in no path.
        if (Array.FindIndex(GameManager.Config.goals.fameGoals, g => g.Id.Guid == goalId) != -1)
            return GoalPath.Fame;
        else if (Array.FindIndex(GameManager.Config.goals.serviceGoals, g => g.Id.Guid == goalId) != -1)
            return GoalPath.Service;
        else if(Array.FindIndex(GameManager.Config.goals.knowledgeGoals, g => g.Id.Guid == goalId) != -1)
            return GoalPath.Knowledge;
        return GoalPath.None;
    }

    public bool IsGoalReminderEnabled(GoalPath path)
    {
        return !_hiddenGoalPaths.Contains(path);
    }

    public void EnableGoalReminders(GoalPath path, bool enabled)
    {
        if (enabled)
        {
            // The path must leave the hidden list before AddGoalReminder runs, because that method
            // returns early for hidden paths. Only unlocked goals of this path that have no
            // reminder yet get one.
            _hiddenGoalPaths.Remove(path);

            foreach (var pair in _goals)
            {
                if (pair.Value.Status.Status == Database.Goal.Status.Unlocked && 
                    GetGoalReminder(pair.Key) == null && GetGoalPath(pair.Key) == path)
                    AddGoalReminder(pair.Key);
            }
        }
        else if (!_hiddenGoalPaths.Contains(path))
        {
            // The Contains guard keeps each path in the list at most once, which matters because
            // List.Remove above drops only the first occurrence.
            _hiddenGoalPaths.Add(path);

            foreach (var goalId in _goals.Keys)
            {
                if (GetGoalPath(goalId) == path)
                    RemoveGoalReminder(goalId);
            }
        }
    }

    public void CheckEarlyHintsActive()
    {
        // True when any one of the four named hint goals is Unlocked. GetGoalStatus creates
        // entries on demand, so missing entries do not throw.
        EarlyHintsActive =
            GetGoalStatus(Database.GetItem<Database.Goal>("Hint_IngredientCultivation").Id) == Database.Goal.Status.Unlocked ||
            GetGoalStatus(Database.GetItem<Database.Goal>("Hint_ProductionLine").Id) == Database.Goal.Status.Unlocked ||
            GetGoalStatus(Database.GetItem<Database.Goal>("Hint_CrewQuarters").Id) == Database.Goal.Status.Unlocked ||
            GetGoalStatus(Database.GetItem<Database.Goal>("Hint_ShopFloor").Id) == Database.Goal.Status.Unlocked;
    }

    public string GetTooltipText(Database.Goal goal)
    {
        // Substitution pairs collected from the goal's description entries; Dictionary.Add throws
        // if two entries share a key.
        var subs = new Dictionary<string, string>();

        var tooltipText = new StringBuilder();
        var pathName = "";
        if (GameManager.Config.goals.fameGoals.Any(g => g.Id.Guid == goal.Id))
            pathName = Localize.GetText("Goals/PathOfFame");
        else if (GameManager.Config.goals.serviceGoals.Any(g => g.Id.Guid == goal.Id))
            pathName = Localize.GetText("Goals/PathOfService");
        // This is a separate if, not an else-if, so a knowledge match replaces any name chosen
        // above.
        if (GameManager.Config.goals.knowledgeGoals.Any(g => g.Id.Guid == goal.Id))
            pathName = Localize.GetText("Goals/PathOfKnowledge");

        string colon = Localize.GetColon();
        string boldFont = Localize.GetFontName("Default Bold");

        // Uses rich-text tags: a centred, underlined bold header, prefixed with the path name and
        // localized colon when the goal belongs to a path.
        if (!string.IsNullOrEmpty(pathName))
            tooltipText.Append($"<align=center><u><font=\"{boldFont}\">{pathName}{colon} {goal.LocalizedName}</font></u>\n\n");
        else
            tooltipText.Append($"<align=center><u><font=\"{boldFont}\">{goal.LocalizedName}</font></u>\n\n");

        tooltipText.Append("<align=left>");
        tooltipText.Append(goal.LocalizedFlavorText);
        
        for (int i = 0; i < goal.DescriptionEntries.Count; i++)
            subs.Add(goal.DescriptionEntries[i].Key, goal.DescriptionEntries[i].Value);

        string reqs = Localize.GetText("Goal/Requirements");
        reqs = Utils.ExpandVariables(reqs, subs);
        tooltipText.Append($"\n\n<font=\"{boldFont}\">{reqs}</font>\n");
        for (int i = 0; i < goal.Subgoals.Count; i++)
        {
            // Each subgoal's text comes from an indexed key, for example subgoal 1 of goal "X"
            // reads "Goals/X/Requirements/1". Done subgoals get a checkmark sprite and a colour;
            // all others get a bullet.
            var text = Localize.GetText(string.Format("Goals/{0}/Requirements/{1}", goal.Name, i));
            var status = GameManager.Goals.GetSubgoalStatus(goal.Id, i, out float value);
            if (status == Database.Goal.Status.Done)
                tooltipText.Append($"<sprite name=\"GreenCheckmark\"><color=#6f7849>{text}</color>\n");
            else
                tooltipText.Append($"<sprite name=\"SmallBullet\">{text}\n");
        }

        if (goal.RewardTexts.Count > 0)
        {
            string rewards = Localize.GetText("Goal/Rewards");
            tooltipText.Append($"\n<font=\"{boldFont}\">{rewards}</font>\n");
            tooltipText.Append(goal.GetLocalizedRewards(subs));
        }
        
        var finalString = tooltipText.ToString();
        // The final expansion covers placeholders in the flavour text and requirement lines, which
        // were not expanded earlier.
        finalString = Utils.ExpandVariables(finalString, subs);
        return finalString;
    }

    public GoalEntry GetEntry(Guid goalId)
    {
        // Creates and stores a fresh entry, with the database starting status, for ids not seen
        // yet.
        if (!_goals.TryGetValue(goalId, out var entry))
        {
            entry = new GoalEntry(goalId);
            _goals.Add(goalId, entry);
        }
        return entry;
    }

    public Database.Goal.Status GetGoalStatus(Guid goalId)
    {
        var entry = GetEntry(goalId);
        return entry.Status.Status;
    }

    public Database.Goal.Status GetSubgoalStatus(Guid goalId, int subgoal, out float value)
    {
        var entry = GetEntry(goalId);
        // The subgoal index is not range-checked here, so an index past the list throws from the
        // List indexer.
        value = entry.Subgoals[subgoal].Value;
        return entry.Subgoals[subgoal].Status;
    }

    public void SetSubgoalProgress(Guid goalId, int subgoal, int progress)
    {
        var entry = GetEntry(goalId);
        var goalData = Database.GetItem<Database.Goal>(goalId);
        var subgoalData = entry.Subgoals[subgoal];
        // Overwrites the progress. Reaching NumProgressSteps marks the subgoal Done; otherwise
        // only the reminder text is refreshed. Lowering progress never clears an existing Done
        // status.
        subgoalData.Progress = progress;
        if (subgoalData.Progress >= goalData.Subgoals[subgoal].NumProgressSteps)
        {
            SetSubgoalStatus(goalId, subgoal, Database.Goal.Status.Done);
        }
        else
        {
            UpdateGoalReminder(goalId);
        }
    }

    public void IncrementSubgoalProgress(Guid goalId, int subgoal, int increment)
    {
        var entry = GetEntry(goalId);
        var goalData = Database.GetItem<Database.Goal>(goalId);
        var subgoalData = entry.Subgoals[subgoal];
        // For example, progress 2 with increment 1 against 3 steps gives 3 >= 3, which marks the
        // subgoal Done. Later increments reach SetSubgoalStatus again, and SetGoalStatus ignores
        // the repeated Done.
        subgoalData.Progress += increment;
        if (subgoalData.Progress >= goalData.Subgoals[subgoal].NumProgressSteps)
        {
            SetSubgoalStatus(goalId, subgoal, Database.Goal.Status.Done);
        }
        else
        {
            UpdateGoalReminder(goalId);
        }
    }

    public void SetSubgoalStatus(Guid goalId, int subgoal, Database.Goal.Status newStatus)
    {
        if (!_goals.TryGetValue(goalId, out var entry))
        {
            entry = new GoalEntry(goalId);
            _goals.Add(goalId, entry);
        }

        var oldStatus = entry.Subgoals[subgoal].Status;
        entry.Subgoals[subgoal].Status = newStatus;

        // When every subgoal is Done the whole goal is completed. Otherwise the reminder is
        // refreshed only if this subgoal's status actually changed.
        if (entry.Subgoals.Count(s => s.Status == Database.Goal.Status.Done) >= entry.Subgoals.Count)
        {
            SetGoalStatus(goalId, Database.Goal.Status.Done);
        }
        else if (oldStatus != newStatus)
        {
            UpdateGoalReminder(goalId);
        }
    }

    public void SetGoalStatus(Guid goalId, Database.Goal.Status newStatus)
    {
        var entry = GetEntry(goalId);
        var goal = Database.GetItem<Database.Goal>(goalId);
        // Does nothing when the status is unchanged. Targets other than the three handled below
        // leave the status as it is but still re-evaluate the early-hint flag.
        if (newStatus != entry.Status.Status)
        {
            // Unlocking is accepted only from Locked. It posts a notification, lifts any
            // still-locked subgoals to Unlocked and adds a reminder.
            if (newStatus == Database.Goal.Status.Unlocked && entry.Status.Status == Database.Goal.Status.Locked)
            {
                entry.Status.Status = newStatus;
                Debug.Log("Goal unlocked: " + goal.Name);
                GameEvent.Create(new NotificationEvent { TextKey = "Goals/GoalUnlocked" }, true);
                for (int i = 0; i < goal.Subgoals.Count; i++)
                    if (entry.Subgoals[i].Status == Database.Goal.Status.Locked)
                        entry.Subgoals[i].Status = Database.Goal.Status.Unlocked;
                AddGoalReminder(goalId);
            }
            else if (newStatus == Database.Goal.Status.Done)
            {
                NoticeBannerSystem.ShowBanner(new PendingNoticeBanner()
                {
                     TitleKey = $"Goals/{goal.Name}/Name",
                     SubtitleKey = "Goal/Completed",
                     GoalId = goalId,
                });
                
                entry.Status.Status = newStatus;

                if (!string.IsNullOrEmpty(goal.PrizeScript))
                    Lua.Run(goal.PrizeScript);
                
                // Only the first matching reminder plays the completed animation: either this
                // goal's own reminder or one for another goal of the same milestone.
                var reminders = GameManager.QuestManager.reminderContainer.GetComponentsInChildren<GoalReminder>();
                foreach (var reminder in reminders)
                {
                    var remindergoal = Database.GetItem<Database.Goal>(reminder.GoalId);

                    if (reminder.GoalId == goalId || 
                        goal.Milestone > 0 && remindergoal.Milestone == goal.Milestone)
                    {
                        reminder.PlayCompletedAnimation();
                        break;
                    }
                }

                if (goal.Milestone > 0)
                {
                    // The other goals sharing this milestone are set to Done directly, bypassing
                    // SetGoalStatus, so they get no banner, prize script or reminder handling.
                    var goals = Database.GetItems<Database.Goal>().Where(g => g.Milestone == goal.Milestone && g.Id != goal.Id);
                    foreach (var g in goals)
                        GetEntry(g.Id).Status.Status = Database.Goal.Status.Done;
                    
                    // For milestones below 4, each path may unlock the goal after its milestone
                    // slot. Non-milestone goals unlock the next goal in their own path instead.
                    if (goal.Milestone < 4)
                    {
                        CheckMilestoneUnlock(GameManager.Config.goals.fameGoals, goal.Milestone);
                        CheckMilestoneUnlock(GameManager.Config.goals.serviceGoals, goal.Milestone);
                        CheckMilestoneUnlock(GameManager.Config.goals.knowledgeGoals, goal.Milestone);
                    }
                }
                else
                    UnlockNextGoal(goalId);
            }
            else if (newStatus == Database.Goal.Status.Locked)
            {
                entry.Status.Status = newStatus;
                RemoveGoalReminder(goalId);
            }

            CheckEarlyHintsActive();
        }
    }

    public void UnlockNextGoal(Guid goalId)
    {      
        // Tries the fame, knowledge and service paths in that order and unlocks the first next
        // goal found.
        var nextGoal = FindNextGoal(GameManager.Config.goals.fameGoals, goalId);
        if (nextGoal == Guid.Empty)
            nextGoal = FindNextGoal(GameManager.Config.goals.knowledgeGoals, goalId);
        if (nextGoal == Guid.Empty)
            nextGoal = FindNextGoal(GameManager.Config.goals.serviceGoals, goalId);

        if (nextGoal != Guid.Empty)
            SetGoalStatus(nextGoal, Database.Goal.Status.Unlocked);
    }

    public void CheckMilestoneUnlock(StaticDataAsset[] goalPath, int milestoneId)
    {
        // Finds the first goal in the path with this milestone. If that goal is not last in the
        // path and the goal before it is Done, the goal after it is unlocked. For example, in the
        // path [A, M, B] with M at milestone 1 and A Done, B is unlocked.
        var idx = Array.FindIndex(goalPath, g => Database.GetItem<Database.Goal>(g.Id.Guid).Milestone == milestoneId);
        if (idx != -1 && idx < goalPath.Length - 1)
        {
            var prevGoal = goalPath[idx - 1].Id.Guid;
            if (GetEntry(prevGoal).Status.Status == Database.Goal.Status.Done)
            {
                var nextGoal = goalPath[idx + 1].Id.Guid;
                SetGoalStatus(nextGoal, Database.Goal.Status.Unlocked);
            }
        }
    }

    public Database.Goal.Status GetMilestoneStatus(int milestone)
    {
        // Returns the status of the first database goal with this milestone number, which stands
        // for the group because completion marks every goal of a milestone Done together. First
        // throws if no goal has that number.
        var goal = Database.GetItems<Database.Goal>().First(g => g.Milestone == milestone);
        return GetGoalStatus(goal.Id);
    }

    /// <summary>
    /// Returns the goal that follows goalId in the array, or Empty when goalId is last, not found,
    /// or followed by a disabled goal or one without subgoals. A milestone follower is returned
    /// directly at milestone 0. The result is Empty while the milestone is Unlocked, the goal after
    /// it (if valid) once the milestone is Done, and the milestone goal itself in any other state.
    /// </summary>
    Guid FindNextGoal(StaticDataAsset[] goals, Guid goalId)
    {
        for (int i = 0; i < goals.Length; i++)
        {
            if (goals[i].Id.Guid == goalId && i < goals.Length - 1)
            {
                var nextGoal = (GoalAsset)goals[i+1];
                if (nextGoal.subgoals != null && nextGoal.subgoals.Count > 0 && !nextGoal.disabled)
                {
                    var milestone = Database.GetItem<Database.Goal>(nextGoal.Id.Guid).Milestone;
                    if (milestone == 0)
                        return goals[i+1].Id.Guid;     
                    
                    var status = GetMilestoneStatus(milestone);
                    if (status == Database.Goal.Status.Unlocked)
                        return Guid.Empty;

                    if (status == Database.Goal.Status.Done)
                    {
                        if (i + 2 >= goals.Length)
                            return Guid.Empty;
                        
                        var nextnextGoal = (GoalAsset)goals[i+2];
                        if (nextnextGoal.subgoals != null && nextnextGoal.subgoals.Count > 0 && !nextnextGoal.disabled)
                            return nextnextGoal.Id.Guid;
                        return Guid.Empty;
                    }

                    // return the next goal in the milestone
                    return goals[i+1].Id.Guid;
                }  
            }
        }
        return Guid.Empty;
    }

    public void MakeReminders()
    {
        foreach (var goal in Database.GetItems<Database.Goal>())
        {
            // Adds reminders for every enabled, unlocked goal; AddGoalReminder skips goals that
            // already show one.
            if (!goal.Disabled && GetGoalStatus(goal.Id) == Database.Goal.Status.Unlocked)
                AddGoalReminder(goal.Id);
        }
    }

    public void AddGoalReminder(Guid goalId)
    {
        if (_hiddenGoalPaths.Contains(GetGoalPath(goalId)))
            return;

        var reminders = GameManager.QuestManager.reminderContainer.GetComponentsInChildren<GoalReminder>();
        var goal = Database.GetItem<Database.Goal>(goalId);
        foreach(var reminder in reminders)
        {
            if (reminder.gameObject.activeSelf && reminder.GoalId == goalId)
                return;

            // An active reminder for this goal, or for another goal of the same milestone, blocks
            // a new one, so each milestone shows at most one reminder.
            if (reminder.gameObject.activeSelf && goal.Milestone > 0 && Database.GetItem<Database.Goal>(reminder.GoalId).Milestone == goal.Milestone)
                return;
        }
        // Instantiates synchronously by blocking on the Addressables handle. The widget is
        // parented without keeping its world position, moved to the end of the container, bound to
        // the goal, and the quest manager is then notified.
        var prefab = Addressables.InstantiateAsync("UI/GoalReminder");
        var handle = prefab.WaitForCompletion();
        var obj = handle.GetComponent<GoalReminder>();
        obj.transform.SetParent(GameManager.QuestManager.reminderContainer, false);
        obj.transform.SetAsLastSibling();
        obj.SetGoal(goalId);
        GameManager.QuestManager.RemindersUpdated();
    }

    public void RemoveGoalReminder(Guid goalId)
    {
        var reminders = GameManager.QuestManager.reminderContainer.GetComponentsInChildren<GoalReminder>();
        foreach(var reminder in reminders)
        {
            if (reminder.GoalId == goalId)
            {
                // Releases only the first matching widget, through Addressables to match
                // InstantiateAsync; the quest manager is notified even when nothing matched.
                Addressables.ReleaseInstance(reminder.gameObject);
                break;
            }
        }
        GameManager.QuestManager.RemindersUpdated();
    }

    public GoalReminder GetGoalReminder(Guid goalId)
    {
        var reminders = GameManager.QuestManager.reminderContainer.GetComponentsInChildren<GoalReminder>();
        foreach(var reminder in reminders)
        {
            if (reminder.GoalId == goalId)
                return reminder;
        }
        return null;
    }

    public void UpdateGoalReminder(Guid goalId)
    {
        var reminders = GameManager.QuestManager.reminderContainer.GetComponentsInChildren<GoalReminder>();
        foreach(var reminder in reminders)
        {
            // Refreshes the text of the first reminder bound to the goal, and does nothing when
            // there is none.
            if (reminder.GoalId == goalId)
            {
                reminder.UpdateText();
                return;
            }
        }
    }

    public void NewDayGoalReset()
    {
        var culturalIconsGoal = Database.GetItem<Database.Goal>("CulturalIcon");
        var highSocietyGoal = Database.GetItem<Database.Goal>("HighSociety");
        // Zeroes the daily progress of the unlocked goals: subgoal 0 of CulturalIcon, and subgoals
        // 0 and 1 of HighSociety. Subgoals already Done stay Done.
        if (GameManager.Goals.GetGoalStatus(culturalIconsGoal.Id) == Database.Goal.Status.Unlocked)
            GameManager.Goals.SetSubgoalProgress(culturalIconsGoal.Id, 0, 0);
        if (GameManager.Goals.GetGoalStatus(highSocietyGoal.Id) == Database.Goal.Status.Unlocked)
        {
            GameManager.Goals.SetSubgoalProgress(highSocietyGoal.Id, 0, 0);
            GameManager.Goals.SetSubgoalProgress(highSocietyGoal.Id, 1, 0);
        }
    }
}
