using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct Notification : IBufferElementData
{
	public bool RemoveNotification;
	public FixedString128 TextKey;
	public NotificationPriority Priority;
	public bool IsPermanent; //can't be removed from the notification panel (stays until next notification pops up)
	/// <summary>
	/// ContentList may be Entity.Null; TooltipStartIndex only matters when it is set.
	/// </summary>
	public Entity ContentList; //optional linked entity containing notification tooltips
	public int TooltipStartIndex;
	/// <summary>
	/// Id, not buffer index, identifies a notification, because indices shift as entries are
	/// removed.
	/// </summary>
	public int Id; //identifier used to keep track of notifications
	public float Timestamp; //timestamp when the notification was created, used to show the time elapsed

	public int UserId; //potion entity index, only used for NotEnoughIngredients notification type
	public Entity NPC;
	public Entity Entity1;
	public InventoryUnit Item;
	public float Value1;
	public Guid ResearchId;

	public FixedString128 LocalizedKey0;
	public FixedString128 LocalizedKey1;
	public FixedString128 CurrentEvent;
}
