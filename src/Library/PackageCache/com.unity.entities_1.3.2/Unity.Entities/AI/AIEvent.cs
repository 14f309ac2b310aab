using Unity.Collections;
using Unity.Entities;

/// <summary>
/// Buffer entry. What Name holds depends on Type, as noted beside each AIEventType value.
/// </summary>
public struct AIEvent : IBufferElementData
{
    public float Time;
    public int PlayerId;
    public AIEventType Type;
    public FixedString128 Name;

    // NOTE: this shouldn't ideally be here, but nothing else makes this information available
    public bool ActiveLoop;
}

public enum AIEventType
{
    /// <summary>
    /// No explicit numbers: None is 0 and the default, and the rest follow in order, so inserting a
    /// value renumbers every later one.
    /// </summary>
    None,
    
    Debug,
    StartLoop,          // Name = state machine name, ActiveLoop = true only if the player is the TIER_1_LOOP_PLAYER_INDEX
    ExecuteLoop,        // Name = state machine name, ActiveLoop = true only if the player is the TIER_1_LOOP_PLAYER_INDEX
    
    RandomEventCompleted,   // Name = info
    QuestFailed,        
    DepartmentFormed,       // Name = category
    DevelopmentPhaseUpgraded,
    LaunchPotion,       // Name = potion id
}
