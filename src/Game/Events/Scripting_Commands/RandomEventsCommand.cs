using System;
using UnityEngine;

/// <summary>
/// Serializable so Unity stores it in inspector lists of events.
/// </summary>
[Serializable]
public struct RandomEventElement
{
    public enum TriggerType
    {
	    None,
	    AfterHiddenTime, //right after the game starts
	    Timer, //after a specific event occured + random element between max and min values
        Condition, //once a condition is met (a tag on the player entity)
        RandomChance, //at any point on the currently running day (trigger time of day can be random as well)
        EndOfDuration //after the event ended
    }

    public bool RequiresOtherElement;  //true if the event requires another event to have been triggered
    /// <summary>
    /// RequiredElement is only read when RequiresOtherElement is true; it defaults to 0.
    /// </summary>
    public int RequiredElement;        //if RequiresOtherElement is true, then wait until this event triggers

    /// <summary>
    /// Header only groups fields in the inspector and has no effect at runtime.
    /// </summary>
    [Header("Trigger")]
    public TriggerType Trigger;
    public float MinDelayHours; //in hours, delay since game start (takes priority over ev. required element)
    public float MaxDelayHours; //in hours, random added delay trigger (takes priority over ev. required element)
	public EventTriggerType ConditionType; //tag name on player entity
	/// <summary>
	/// TriggerChance is a percentage, e.g. 25 means a one-in-four chance each day.
	/// </summary>
	[Tooltip("Daily % to trigger")]
	public float TriggerChance; //percentage to trigger this event each day (from when it's first eligible)
	[Tooltip("Time in minutes (138 = 02:18), negative value = random")]
	public float TriggerTimeOfDay; //cached time-of-day to not allow this event in the first hours of the next day

    //the following values are used to define one or more actions that get each executed
    [Header("Actions")]
    public bool ShowNewspaper;
    public bool ForceNewspaperOpen; //if the player is already counting money, this can be enabled to switch over to the newspaper
    public string NewspaperLeadParagraphKey;
    public string NewspaperLeftColumnKey;
    public string NewspaperRightColumnKey;
    public string StartConversation;
    public string ShowNotificationKey;
    public string RunScriptFunction;
    public string StartQuest;
}
