using Unity.Collections;
using Unity.Entities;

// Keeps the notification list (the NotificationList singleton's Notification buffer): turns NotificationEvents into
// notifications, replaces one with the same UserId, removes them on request or when they expire (all but the
// permanent ones), and shows the list in the notification panel; it runs after the other UI systems, which raise
// notifications too (random event triggers, quests).
[UpdateInGroup(typeof(UIUpdateGroup), OrderLast = true)]
public class NotificationSystem : SystemBase
{
	private EntityQuery _eventQuery;
	private int _nextId = 1;

	// Set while a new game is set up, so that its setup raises no notifications.
	public bool DisableNewNotifications { get; set; }

	protected override void OnCreate()
	{
		_eventQuery = GetEntityQuery(ComponentType.ReadOnly<NotificationEvent>());
		RequireSingletonForUpdate<NotificationList>();
		RequireSingletonForUpdate<GameTime>();
	}

	protected override void OnUpdate()
	{
		var listEntity = GetSingletonEntity<NotificationList>();
		var notifications = EntityManager.GetBuffer<Notification>(listEntity);
		var time = GetSingleton<GameTime>().Time;
		var panel = GameManager.UIManager != null ? GameManager.UIManager.notificationPanel : null;

		var events = _eventQuery.ToComponentDataArray<NotificationEvent>(Allocator.Temp);
		foreach (var evt in events)
		{
			if (evt.RemoveNotification)
			{
				Remove(notifications, evt.UserId, panel);
				continue;
			}

			if (DisableNewNotifications)
				continue;

			var notification = ToNotification(evt, time);
			var index = IndexOfUser(notifications, evt.UserId);
			if (index >= 0)
			{
				notification.Id = notifications[index].Id;
				notifications[index] = notification;
				if (panel != null)
					panel.UpdateNotification(notification);
			}
			else
			{
				notification.Id = _nextId++;
				notifications.Add(notification);
			}
		}
		events.Dispose();

		// Notifications that ran out of time leave the list; a permanent one stays until a newer one comes.
		var duration = GameTime.WorldSecondsToTime(GameManager.Config.ui.notificationDuration);
		for (int i = notifications.Length - 1; i >= 0; i--)
		{
			var n = notifications[i];
			bool expired = duration > 0 && time - n.Timestamp > duration;
			bool superseded = n.IsPermanent && i < notifications.Length - 1;
			if (expired && (!n.IsPermanent || superseded))
			{
				notifications.RemoveAt(i);
				if (panel != null)
					panel.RemoveNotification(n.Id);
			}
		}

		if (panel != null)
			panel.UpdatePanel(notifications.AsNativeArray());
	}

	private static Notification ToNotification(NotificationEvent evt, float time)
	{
		return new Notification
		{
			TextKey = evt.TextKey,
			Priority = evt.Priority,
			IsPermanent = evt.IsPermanent,
			ContentList = evt.ContentList,
			TooltipStartIndex = evt.TooltipStartIndex,
			Timestamp = time,
			UserId = evt.UserId,
			NPC = evt.NPC,
			Entity1 = evt.Entity1,
			Item = evt.Item,
			Value1 = evt.Value1,
			ResearchId = evt.ResearchId,
			LocalizedKey0 = evt.LocalizedKey0,
			LocalizedKey1 = evt.LocalizedKey1,
			CurrentEvent = evt.CurrentEvent
		};
	}

	private static int IndexOfUser(DynamicBuffer<Notification> notifications, int userId)
	{
		if (userId == 0)
			return -1;
		for (int i = 0; i < notifications.Length; i++)
		{
			if (notifications[i].UserId == userId)
				return i;
		}
		return -1;
	}

	private static void Remove(DynamicBuffer<Notification> notifications, int userId, NotificationPanel panel)
	{
		for (int i = notifications.Length - 1; i >= 0; i--)
		{
			if (notifications[i].UserId != userId)
				continue;
			var id = notifications[i].Id;
			notifications.RemoveAt(i);
			if (panel != null)
				panel.RemoveNotification(id);
		}
	}

	// An entity that holds a notification's tooltip lines and their placeholders.
	public static Entity CreateContentEntity(EntityCommandBuffer ecb)
	{
		var entity = ecb.CreateEntity();
		ecb.AddBuffer<NotificationTextEntry>(entity);
		ecb.AddBuffer<NotificationTextEntry.Placeholder>(entity);
		return entity;
	}

	// A notification whose text is a content list (several lines); it goes the way of every NotificationEvent.
	public static void AddMultiNotification(EntityCommandBuffer ecb, ref Notification notification)
	{
		GameEvent.Create(ecb, new NotificationEvent
		{
			TextKey = notification.TextKey,
			Priority = notification.Priority,
			IsPermanent = notification.IsPermanent,
			ContentList = notification.ContentList,
			TooltipStartIndex = notification.TooltipStartIndex,
			UserId = notification.UserId,
			NPC = notification.NPC,
			Entity1 = notification.Entity1,
			Item = notification.Item,
			Value1 = notification.Value1,
			ResearchId = notification.ResearchId,
			LocalizedKey0 = notification.LocalizedKey0,
			LocalizedKey1 = notification.LocalizedKey1,
			CurrentEvent = notification.CurrentEvent
		});
	}

	public static void ChangeNotificationPriority(int userId, NotificationPriority priority)
	{
		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var listEntity = GameManager.Singletons.GetEntity<NotificationList>();
		if (listEntity == Entity.Null)
			return;

		var notifications = manager.GetBuffer<Notification>(listEntity);
		for (int i = 0; i < notifications.Length; i++)
		{
			if (notifications[i].UserId != userId)
				continue;
			var n = notifications[i];
			n.Priority = priority;
			notifications[i] = n;
			if (GameManager.UIManager != null && GameManager.UIManager.notificationPanel != null)
				GameManager.UIManager.notificationPanel.UpdateNotification(n);
		}
	}
}

// NotificationEvents raised inside the simulation or by UI and Lua code before it would be destroyed with the other
// simulation events before NotificationSystem sees them: they last until the end of the frame, as lateUpdate ones do.
[UpdateInGroup(typeof(GameSimulationGroup), OrderLast = true)]
[UpdateBefore(typeof(DestroySimulationGameEvents))]
public class KeepNotificationEventsForUI : SystemBase
{
	private EntityQuery _query;

	protected override void OnCreate()
	{
		_query = GetEntityQuery(ComponentType.ReadOnly<GameEvent>(), ComponentType.ReadOnly<NotificationEvent>(), ComponentType.Exclude<GameEvent.UntilEndOfFrame>());
		RequireForUpdate(_query);
	}

	protected override void OnUpdate()
	{
		EntityManager.AddComponent<GameEvent.UntilEndOfFrame>(_query);
	}
}
