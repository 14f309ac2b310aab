/*
 * Defines an editor-created asset that holds one goal's settings; Convert turns it into a
 * Database.Goal record, copying each list and the reward array into new lists so the record and
 * the asset hold separate collections.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "New Goal", menuName = "PT/Database/Goal")]
public class GoalAsset : StaticDataAsset, IDatabaseAsset<Database.Goal>
{
    public string goalName;
    public Database.Goal.Status startingStatus;
    [Tooltip("-1 = overall progress")]
    public int subgoalToTrack;
    [TextArea(1, 10)]
    public string prizeScript;
    public List<Database.Goal.Subgoal> subgoals = new List<Database.Goal.Subgoal>();
    public int milestone;
    public bool disabled;
    /// <summary>
    /// Starts as an empty array rather than null, because Convert passes it to the List
    /// constructor, which throws on null.
    /// </summary>
    public string[] rewardTexts = new string[] {};
    public List<GoalDescription> descriptionEntries = new List<GoalDescription>();

    /// <summary>
    /// Each copy is shallow: if Subgoal or GoalDescription are reference types, the asset and the
    /// record share those elements.
    /// </summary>
    public Database.Goal Convert() =>
        new Database.Goal
        {
            Id = Id.Guid,
            GoalName = goalName,
            StartingStatus = startingStatus,
            PrizeScript = prizeScript,
            SubgoalToTrack = subgoalToTrack,
            Subgoals = new List<Database.Goal.Subgoal>(subgoals),
            DescriptionEntries = new List<GoalDescription>(descriptionEntries),
            RewardTexts = new List<string>(rewardTexts),
            Milestone = milestone,
            Disabled = disabled
        };
}
