/*
 * Holds the ECS data for one running random event: ActiveRandomEvent carries its id, timing,
 * cooldown and finish state, and ActiveEventElementTrigger buffer elements carry each element's
 * trigger settings and outcome flags. Nested empty structs and OverrideAudioState are separate
 * components that can be added to the same entity.
 */
using System;
using OdinSerializer;
using Unity.Collections;
using Unity.Entities;
using Unity.Properties;

public struct ActiveEventElementTrigger : IBufferElementData
{
    public int ElementIndex;
    public bool Enabled;
    public bool IsConfigured; // is false if there is no way to handle this and no existing handling (e.g. its not a known type to Initialize)
    public bool WasTriggered;
    public bool WasDelayed;
    public bool IsNewspaperRead;
    
    public RandomEventElement.TriggerType TriggerType;
    public float TriggerChance;
    public float TriggerTimeOfDay;
    public float TriggerTime;
    public EventTriggerType ConditionType;
    
    /// <summary>
    /// The three newspaper keys carry DontCreateProperty, so Unity.Properties generates no property
    /// for them.
    /// </summary>
    [DontCreateProperty]
    public FixedString128 NewspaperLeadKey;
    [DontCreateProperty]
    public FixedString128 NewspaperLeftColumnKey;
    [DontCreateProperty]
    public FixedString128 NewspaperRightColumnKey;    
}

public struct ActiveRandomEvent : IComponentData
{
    /// <summary>
    /// Empty tag component: whether it is present on the entity is its only information.
    /// </summary>
    public struct InCooldown : IComponentData
    {
    }

    public struct UpdateTriggers : IComponentData
    {
    }

    public Guid Id;
    public float StartTime;
    public float Duration;
    public float HiddenTime;
    public float EndHiddenTime;
    public float FinishTime;
    public float Cooldown;
    public int LastHandledElementOrder;
    public bool HasReminder;
    public bool IsFinished;
    public bool FinishedByPlayer;
    
    public struct OverrideAudioState : IComponentData
    {
        [DontCreateProperty]
        public FixedString128 OnSpawnState;
        [DontCreateProperty]
        public FixedString128 OnLoadState;
    }
    
    [DontCreateProperty]
    public FixedString128 NewspaperLeadKey;
    [DontCreateProperty]
    public FixedString128 NewspaperLeftColumnKey;
    [DontCreateProperty]
    public FixedString128 NewspaperRightColumnKey;
}
