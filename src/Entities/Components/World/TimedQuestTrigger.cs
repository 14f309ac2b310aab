using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Struct component containing the start time and the name of the quest to trigger.
/// </summary>
public struct TimedQuestTrigger : IComponentData
{
    public float StartTime;
    /// <summary>
    /// QuestName must fit FixedString128's capacity; longer names can't be stored.
    /// </summary>
    public FixedString128 QuestName;
}
