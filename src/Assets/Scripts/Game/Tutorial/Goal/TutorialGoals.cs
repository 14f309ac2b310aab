/*
 * Tracks which tutorial goals are shown (active) and which are done (played), as two lists of goal
 * ids driven by the tutorial config. CheckBark takes a bark id, looks up the current module's goal
 * entries, activates or deactivates goals, and then applies fixed extra rules. Completing or
 * un-completing a goal runs CheckCompletion. That finds the parent goal that lists the id as a
 * sub-goal and completes or un-completes the parent, so a change climbs the goal hierarchy. Each
 * state change calls Setup, but SetPlayed, SetActive and Clear replace the lists without calling
 * it.
 */
using System.Collections.Generic;
using UnityEngine;

public class TutorialGoals : MonoBehaviour
{
    /// <summary>
    /// Ids of completed goals; inside this class entries are added only by CompleteGoal and
    /// SetPlayed.
    /// </summary>
    private List<string> _played = new List<string>();
    /// <summary>
    /// Ids of goals currently shown; an id can be both active and played, since completing a goal
    /// does not remove it from this list.
    /// </summary>
    private List<string> _active = new List<string>();

    public void Setup()
    {
    }

    public void CheckBark(string barkId)
    {
        if (!GameManager.Tutorial.IsTutorialEnabled(true, true))
        {
            return;
        }

        // A bark id that is not the current bark's id is ignored, so a late call changes nothing.
        if (GameManager.Tutorial.CurrentBark.bark.id != barkId)
        {
            return;
        }

        // Only the first goal module whose moduleId matches the current module is used, and inside
        // it only the first entry for this bark, because both loops break after a match.
        for (int i = 0; i < GameManager.Config.tutorial.tutorialData.goalModules.Count; i++)
        {
            if (GameManager.Config.tutorial.tutorialData.goalModules[i].moduleId == GameManager.Tutorial.CurrentModule.module.id)
            {
                for (int j = 0; j < GameManager.Config.tutorial.tutorialData.goalModules[i].barks.Count; j++)
                {
                    if (GameManager.Config.tutorial.tutorialData.goalModules[i].barks[j].barkId == barkId)
                    {
                        if (GameManager.Config.tutorial.tutorialData.goalModules[i].barks[j].deactivateAll)
                        {
                            // Iterates over a copy because Deactivate removes from _active;
                            // walking _active itself by index would skip every other id.
                            List<string> active = new List<string>(_active);

                            for (int k = 0; k < active.Count; k++)
                            {
                                Deactivate(active[k]);
                            }
                        }

                        // Activation runs before this entry's deactivate list, so an id listed in
                        // both ends up inactive.
                        for (int l = 0; l < GameManager.Config.tutorial.tutorialData.goalModules[i].barks[j].activate.Count; l++)
                        {
                            Activate(GameManager.Config.tutorial.tutorialData.goalModules[i].barks[j].activate[l]);
                        }

                        for (int l = 0; l < GameManager.Config.tutorial.tutorialData.goalModules[i].barks[j].deactivate.Count; l++)
                        {
                            Deactivate(GameManager.Config.tutorial.tutorialData.goalModules[i].barks[j].deactivate[l]);
                        }

                        // For any entry after the first, ids in the preceding entry's deactivate
                        // list are switched off again if they are active now.
                        if (j > 0)
                        {
                            for (int l = 0; l < GameManager.Config.tutorial.tutorialData.goalModules[i].barks[j - 1].deactivate.Count; l++)
                            {
                                if (GoalIsActive(GameManager.Config.tutorial.tutorialData.goalModules[i].barks[j - 1].deactivate[l]))
                                {
                                    Deactivate(GameManager.Config.tutorial.tutorialData.goalModules[i].barks[j - 1].deactivate[l]);
                                }
                            }
                        }

                        break;
                    }
                }

                break;
            }
        }

        // These run whether or not a goal entry matched, as long as the tutorial and bark checks
        // above passed.
        DisablePreviousBarkGoals(barkId);
        CheckExtraRules(barkId);
    }

    private void DisablePreviousBarkGoals(string id)
    {
    }

    /// <summary>
    /// Finds the first goal item whose subIds contain id and sets that parent from its children:
    /// complete when every sub-goal is played, otherwise incomplete. Example: item A has subIds a1
    /// and a2, and a1 is played; completing a2 makes AllCompleted true and calls Complete("A"),
    /// which also needs A to be active. Because Complete and Incomplete call back here, the change
    /// keeps climbing if A is itself a sub-goal.
    /// </summary>
    private void CheckCompletion(string id)
    {
        for (int i = 0; i < GameManager.Config.tutorial.tutorialData.goalSubs.Count; i++)
        {
            if (GameManager.Config.tutorial.tutorialData.goalSubs[i].subIds.Contains(id))
            {
                if (AllCompleted(GameManager.Config.tutorial.tutorialData.goalSubs[i].subIds))
                {
                    Complete(GameManager.Config.tutorial.tutorialData.goalSubs[i].id);
                }
                else
                {
                    Incomplete(GameManager.Config.tutorial.tutorialData.goalSubs[i].id);
                }

                break;
            }
        }
    }

    /// <summary>
    /// Counts the ids found in _played and compares that count with the list length; an empty list
    /// gives true, and a repeated id counts once per occurrence.
    /// </summary>
    private bool AllCompleted(List<string> ids)
    {
        int completed = 0;

        for (int i = 0; i < ids.Count; i++)
        {
            if (_played.Contains(ids[i]))
            {
                completed++;
            }
        }

        return (completed == ids.Count);
    }

    /// <summary>
    /// An empty barkId means no bark restriction; otherwise the call takes effect only while that
    /// bark is current. Nothing happens without a current bark, and an id that is already active is
    /// not added twice.
    /// </summary>
    public void Activate(string id, string barkId = "")
    {
        if (!GameManager.Tutorial.IsTutorialEnabled(false, false))
        {
            return;
        }

        if (GameManager.Tutorial.CurrentBark == null)
        {
            return;
        }

        if (barkId != "" && GameManager.Tutorial.CurrentBark.bark.id != barkId)
        {
            return;
        }

        if (!_active.Contains(id))
        {
            _active.Add(id);
            Setup();
        }
    }

    public void Deactivate(string id)
    {
        if (!GameManager.Tutorial.IsTutorialEnabled(false, false))
        {
            return;
        }

        if (_active.Contains(id))
        {
            _active.Remove(id);
            Setup();
        }
    }

    /// <summary>
    /// overrideActive lets a goal that is not in _active be completed. In both cases an already
    /// played goal is left alone, so Setup and CheckCompletion run once per completion.
    /// </summary>
    public void Complete(string id, bool overrideActive = false)
    {
        if (!GameManager.Tutorial.IsTutorialEnabled(false, false))
        {
            return;
        }

        if (overrideActive)
        {
            if (!_played.Contains(id))
            {
                CompleteGoal(id);
            }
        }
        else
        {
            if (_active.Contains(id) && !_played.Contains(id))
            {
                CompleteGoal(id);
            }
        }
    }

    /// <summary>
    /// The id must be added before CheckCompletion, since AllCompleted reads _played to decide the
    /// parent goal.
    /// </summary>
    private void CompleteGoal(string id)
    {
        _played.Add(id);
        Setup();
        CheckCompletion(id);
    }

    /// <summary>
    /// Removing the id and then running CheckCompletion turns a completed parent back to
    /// incomplete, because the parent no longer has all of its sub-goals played.
    /// </summary>
    public void Incomplete(string id)
    {
        if (!GameManager.Tutorial.IsTutorialEnabled(false, false))
        {
            return;
        }

        if (_played.Contains(id))
        {
            _played.Remove(id);
            Setup();
            CheckCompletion(id);
        }
    }

    /// <summary>
    /// Returns the live list, not a copy, so a caller that changes it changes this component's
    /// state directly; Active does the same.
    /// </summary>
    public List<string> Played()
    {
        return _played;
    }

    public List<string> Active()
    {
        return _active;
    }

    public bool GoalIsActive(string id)
    {
        return _active.Contains(id);
    }

    public bool GoalsAreActive()
    {
        return (_active.Count > 0);
    }

    public bool IsPlayed(string id)
    {
        return _played.Contains(id);
    }

    /// <summary>
    /// True when any goal item lists id as a sub-goal, even if that goal is neither active nor
    /// played.
    /// </summary>
    public bool IsSubGoal(string id)
    {
        for (int i = 0; i < GameManager.Config.tutorial.tutorialData.goalSubs.Count; i++)
        {
            if (GameManager.Config.tutorial.tutorialData.goalSubs[i].subIds.Contains(id))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces the played list as given, duplicates included, without Setup or completion checks;
    /// null leaves the list empty.
    /// </summary>
    public void SetPlayed(string[] value)
    {
        _played.Clear();

        if (value != null)
        {
            _played.AddRange(value);
        }
    }

    /// <summary>
    /// Replaces the active list in the same way; null leaves no goal active.
    /// </summary>
    public void SetActive(string[] value)
    {
        _active.Clear();

        if (value != null)
        {
            _active.AddRange(value);
        }
    }

    /// <summary>
    /// Hides all goals but keeps completion progress in _played.
    /// </summary>
    public void Hide()
    {
        _active.Clear();
        Setup();
    }

    /// <summary>
    /// Empties both lists without calling Setup.
    /// </summary>
    public void Clear()
    {
        _played.Clear();
        _active.Clear();
    }

    /// <summary>
    /// Runs only while the tutorial check passes; an empty barkId falls back to the current bark's
    /// id. One fixed bark id then completes one fixed goal, which must still be active because
    /// overrideActive is false.
    /// </summary>
    public void CheckExtraRules(string barkId = "")
    {
        if (!GameManager.Tutorial.IsTutorialEnabled(true, true))
        {
            return;
        }

        if (barkId == "")
        {
            barkId = GameManager.Tutorial.CurrentBark.bark.id;
        }

        if (barkId == "TB_03.13")
        {
            Complete("TG_03.2.4");
        }
    }

    public void PlantSeed()
    {
        CheckPlantedSeeds();
    }

    public void CheckPlantedSeeds()
    {
    }
}
