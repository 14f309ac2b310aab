using System;
using Unity.Collections;
using Unity.Entities;

// A request to the NotificationSystem, sent as a GameEvent: add (or update, by UserId) a notification, or remove
// the one with its UserId. The fields are those of the Notification it becomes.
public struct NotificationEvent : IComponentData
{
	public bool RemoveNotification;
	public FixedString128 TextKey;
	public NotificationPriority Priority;
	public bool IsPermanent;
	public Entity ContentList;
	public int TooltipStartIndex;

	public int UserId;
	public Entity NPC;
	public Entity Entity1;
	public InventoryUnit Item;
	public float Value1;
	public Guid ResearchId;

	public FixedString128 LocalizedKey0;
	public FixedString128 LocalizedKey1;
	public FixedString128 CurrentEvent;
}

// UserIds of the notifications that stand for a state of the house rather than for one object.
public static class NotificationUserId
{
	public const int NoCrewQuarters = -1;
	public const int CrewQuartersFull = -2;
}
