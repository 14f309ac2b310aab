/*
 * Plain struct, not a component, pairing an event entity and trigger index with two strings.
 */
using Unity.Entities;

public struct DelayedEventConversation
{
    public string EventName;
    public Entity Event;
    public int TriggerIndex;
    public string ConversationName;
}
