/*
 * Shows one goal on the HUD as an icon plus a line of progress text. SetGoal must run first: it
 * loads the goal, records the first subgoal tracked by Progress, picks the icon from the
 * configured goal lists, writes the text and slides the panel in. Update then polls the goal's
 * entry in GameManager.Goals. It rewrites the text when the recorded progress changes, and on
 * every frame for a goal whose tracked subgoal is timed. It also retries a completion that was
 * requested while the object was inactive. Completion plays the icon's "done" and "pop-off"
 * sequences and then asks GameManager.Goals to remove this reminder.
 */
using System.Collections;
using System.Linq;
using BrunoMikoski.AnimationSequencer;
using DG.Tweening;
using TMPro;
using UnityEngine;
using Unity.Mathematics;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class GoalReminder : MonoBehaviour
{
    public TextMeshProUGUI description;
    public Transform fameIcon;
    public Transform serviceIcon;
    public Transform knowledgeIcon;
    public Transform genericIcon;
    
    public System.Guid GoalId { get; set; }
    
    private Database.Goal _goal;

    /// <summary>
    /// Progress of the watched Progress subgoal as last seen; Update compares it each frame to
    /// decide whether to redraw.
    /// </summary>
    private int _previousProgress;
    
    private Transform _icon;
    
    /// <summary>
    /// Index of the first subgoal tracked by Progress, or -1 when the goal has none.
    /// </summary>
    private int _progressEntry;

    /// <summary>
    /// True when the goal's SubgoalToTrack is timed; the text is then rewritten on every Update so
    /// the countdown moves.
    /// </summary>
    private bool _timeUpdate = false;
    /// <summary>
    /// Start time last copied from the timed subgoal's entry; while progress is halted it is
    /// compared to the entry to see whether the start has changed.
    /// </summary>
    private float _timestamp = 0;
    /// <summary>
    /// Game time at which _timestamp was last copied, used as the base for the halted-progress
    /// adjustment.
    /// </summary>
    private float _lastUpdateTime;

    /// <summary>
    /// Set when completion is asked for while the object is inactive, so that Update plays it
    /// later.
    /// </summary>
    private bool _shouldComplete;
    
    public void SetGoal(System.Guid goalId)
    {
        GoalId = goalId;
        
        _goal = Database.GetItem<Database.Goal>(GoalId);

        _progressEntry = -1;
        
        // Only the first Progress subgoal is watched, because of the break below.
        for (int i = 0; i < _goal.Subgoals.Count; i++)
        {
            if (_goal.Subgoals[i].GoalTrackingType == Database.Goal.TrackingType.Progress)
            {
                var goalEntry = GameManager.Goals.GetEntry(goalId);
                
                _previousProgress = goalEntry.Subgoals[i].Progress;
                _progressEntry = i;
                break;
            }
        }

        // See if the goal is a fame goal.
        if (GameManager.Config.goals.fameGoals.Any((StaticDataAsset g) => g.Id.Guid == goalId))
        {
            _icon = fameIcon;
            fameIcon.gameObject.SetActive(true);
            serviceIcon.gameObject.SetActive(false);
            knowledgeIcon.gameObject.SetActive(false);
            genericIcon.gameObject.SetActive(false);
        }
        // See if the goal is a service goal.
        else if (GameManager.Config.goals.serviceGoals.Any((StaticDataAsset g) => g.Id.Guid == goalId))
        {
            _icon = serviceIcon;
            fameIcon.gameObject.SetActive(false);
            serviceIcon.gameObject.SetActive(true);
            knowledgeIcon.gameObject.SetActive(false);
            genericIcon.gameObject.SetActive(false);
        }
        // If the goal is a knowledge goal.
        else if (GameManager.Config.goals.knowledgeGoals.Any((StaticDataAsset g) => g.Id.Guid == goalId))
        {
            _icon = knowledgeIcon;
            fameIcon.gameObject.SetActive(false);
            serviceIcon.gameObject.SetActive(false);
            knowledgeIcon.gameObject.SetActive(true);
            genericIcon.gameObject.SetActive(false);
        }
        // If the goal is a generic hidden goal.
        else
        {
            _icon = genericIcon;
            fameIcon.gameObject.SetActive(false);
            serviceIcon.gameObject.SetActive(false);
            knowledgeIcon.gameObject.SetActive(false);
            genericIcon.gameObject.SetActive(true);
        }

        // Per-frame refresh is enabled only when the tracked subgoal index is set and that subgoal
        // is timed.
        if (_goal.SubgoalToTrack != -1 && _goal.Subgoals[_goal.SubgoalToTrack].GoalTrackingType ==
            Database.Goal.TrackingType.Time)
        {
            _timeUpdate = true;
        }
        
        // Write the latest.
        UpdateText();
        
        // Reveal the panel.
        GetComponent<CanvasGroup>().DOFade(1, 0.1f).SetDelay(0.1f);
        RectTransform rectTransform = (RectTransform)transform;
        // From(true) makes the panel start 250 units to the right of its current anchor and bounce
        // back into place.
        DOTween.Sequence().Append(rectTransform.DOAnchorPosX(250, 0.5f).From(true)).SetEase(Ease.OutBounce);
        
        // Hovering the tooltip rebuilds its text, so it reflects current goal state rather than
        // the state at SetGoal.
        GetComponent<Tooltip>().OnHover = OnTooltipHover;

        GameManager.Tutorial.ActivateModule("TM_15A");
    }

    public void PlayCompletedAnimation()
    {
        // A coroutine can't be started on an inactive GameObject, so completion is deferred;
        // Update retries it once the object runs again.
        if (!gameObject.activeInHierarchy)
        {
            _shouldComplete = true;
            return;
        }
            
        _shouldComplete = false;
        StartCoroutine(PlayDoneAndHide());
    }

    public void Hide()
    {
        // Hide plays only the "pop-off" sequence, and the reminder is removed in its completion
        // callback.
        AnimationSequencerController animSeq = _icon.Find("pop-off").GetComponent<AnimationSequencerController>();
        animSeq.Play(() => GameManager.Goals.RemoveGoalReminder(GoalId));
    }
    
    private IEnumerator PlayDoneAndHide()
    {
        AnimationSequencerController animSeq = _icon.Find("done").GetComponent<AnimationSequencerController>();
        animSeq.Play();
        // Waits for the "done" sequence before the "pop-off" one, and removes the reminder only
        // after both have finished.
        yield return animSeq.PlayEnumerator();
        
        animSeq = _icon.Find("pop-off").GetComponent<AnimationSequencerController>();
        animSeq.Play();
        yield return animSeq.PlayEnumerator();
    
        GameManager.Goals.RemoveGoalReminder(GoalId);
    }
    
    public void UpdateText()
    {
        Database.Goal goal = Database.GetItem<Database.Goal>(GoalId);
        Goals.GoalEntry currentEntry = GameManager.Goals.GetEntry(goal.Id);

        // Goals with no trackable subgoal just show the number of completed subgoals.
        if (goal.SubgoalToTrack == -1)
        {
            // Counts finished subgoals; for example, 2 done out of 3 shows "Name 2/3".
            int numDone = 0;
            for (int i = 0; i < goal.Subgoals.Count; i++)
            {
                if (currentEntry.Subgoals[i].Status == Database.Goal.Status.Done)
                {
                    numDone++;
                }
            }
            description.text = string.Format("{0} {1}/{2}", goal.LocalizedName, numDone, goal.Subgoals.Count);
        }
        else
        {
            GoalStatus subEntry = currentEntry.Subgoals[goal.SubgoalToTrack];

            if (goal.Subgoals[goal.SubgoalToTrack].GoalTrackingType ==
                Database.Goal.TrackingType.PotionCategorySales ||
                goal.Subgoals[goal.SubgoalToTrack].GoalTrackingType ==
                Database.Goal.TrackingType.Progress)
            {
                int numSteps = goal.Subgoals[goal.SubgoalToTrack].NumProgressSteps;
                // For example, progress 4 with NumProgressSteps 10 shows "Name 4/10".
                description.text = $"{goal.LocalizedName} {subEntry.Progress}/{numSteps}";
            }
            else if (_goal.Subgoals[goal.SubgoalToTrack].GoalTrackingType == Database.Goal.TrackingType.Time)
            {
                // If the time of the timerStart is 0. It meanst that the timerStart is not set.
                if (subEntry.Value == 0)
                {
                    _timestamp = subEntry.Value;
                    description.text = goal.LocalizedName ?? "";
                }
                else
                {
                    GameTime gt = GameManager.Singletons.Get<GameTime>();
                    float displayTimestamp;

                    // While progress is halted and the stored start is unchanged, the displayed
                    // start moves forward by the elapsed game time times the penalty rate, and
                    // never past the current time. For example, with rate 0.5 and 10 s elapsed,
                    // the start moves 5 s, so the remaining time falls by 5 s instead of 10.
                    if (currentEntry.Subgoals[goal.SubgoalToTrack].ProgressHalted && _timestamp == subEntry.Value)
                    {
                        displayTimestamp = _timestamp + (gt.Time - _lastUpdateTime) * GameManager.Config.goals.timePenaltyRateOnHaltedProgress;
                        displayTimestamp = Mathf.Min(displayTimestamp, gt.Time);
                    }
                    else
                    {
                        // Otherwise the entry's start is taken as is, and the reference time is
                        // reset so that a later halt measures from now.
                        _timestamp = subEntry.Value;
                        displayTimestamp = _timestamp;
                        _lastUpdateTime = gt.Time;
                    }
                    
                    // The deadline is the start plus TriggerStatValue × 24 game hours; the result
                    // is in game hours. For example, with start 100, TriggerStatValue 1,
                    // secondsPerGameHour 10 and now 150, the deadline is 340 and (340 − 150) / 10
                    // = 19 hours remain.
                    float remainingTime = ((displayTimestamp + (goal.Subgoals[goal.SubgoalToTrack].TriggerStatValue * 24 * GameManager.Config.time.secondsPerGameHour)) - gt.Time) / GameManager.Config.time.secondsPerGameHour;
                    if (remainingTime < 0)
                    {
                        remainingTime = 0;
                    }
                        
                    // Splits fractional hours into h:mm; for example, 19.75 becomes "19:45", and a
                    // time clamped to 0 shows "0:00".
                    int hour = (int) math.floor(remainingTime);
                    int minute = (int) math.floor((remainingTime - hour) * 60);
                        
                    string time = $"{hour}:{minute:D2}";
                    if(currentEntry.Subgoals[goal.SubgoalToTrack].ProgressHalted)
                    {
                        description.text = $"<color=#7a2b24>{goal.LocalizedName} {time}</color>";  // #7a2b24 - rouge_dark
                    }
                    else
                    {
                        description.text = $"{goal.LocalizedName} {time}";
                    }

                }
            }
        }
        
        UpdateTooltip(goal);
    }
    
    public void UpdateTooltip(Database.Goal goal)
    {
        // Set tooltip text
        GetComponent<Tooltip>().SetText(GameManager.Goals.GetTooltipText(goal), null, TextAlignmentOptions.Center);
    }

    private void Update()
    {
        // Goals with a Progress subgoal are redrawn only when that value changes, not on every
        // frame.
        if (_progressEntry != -1)
        {
            Goals.GoalEntry entry = GameManager.Goals.GetEntry(_goal.Id);
            if (entry.Subgoals[_progressEntry].Progress != _previousProgress)
            {
                UpdateText();
                _previousProgress = entry.Subgoals[_progressEntry].Progress;
            }
        }

        if (_timeUpdate)
        {
            UpdateText();
        }

        // Retries a completion that was deferred while the object was inactive.
        if (_shouldComplete)
        {
            PlayCompletedAnimation();
        }
    }

    private void OnTooltipHover(Tooltip tip)
    {
        UpdateTooltip(_goal);
    }
}
