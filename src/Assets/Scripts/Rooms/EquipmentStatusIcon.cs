/*
 * Shows a warning sprite on the child named "EquipmentStatusIcon" and keeps its sound, its
 * off-screen edge pointer and its tooltip in step with the icon type passed to SetStatusIcon.
 * Awake caches the child's SpriteRenderer and EquipmentStatusEdgeIcon, so it must run before
 * SetStatusIcon is called. Sound and edge pointer change only when the type changes, while sprite,
 * wiggle tween and tooltip are refreshed on every call. The tooltip text comes from the ECS
 * Notification buffer on the NotificationList singleton, matched by UserId. Hovering swaps the
 * shiny sprite for a plain one.
 */
using DG.Tweening;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;

public class EquipmentStatusIcon : MonoBehaviour, IPointerEnterHandler
{
	public enum IconType
	{
		None,
		YellowWarning,
		RedWarning
	}
	
	private SpriteRenderer _spriteRenderer;
	private Sequence _tweener;
	private EquipmentStatusEdgeIcon _edgeIcon;

	public IconType CurrentIcon { get; private set; }
	public int NotificationId { get; private set; }
	public int NumItems { get; private set; }
	
	
	private void Awake()
	{
		// The renderer and the edge icon both come from this one child, so enabling _edgeIcon acts
		// on that child's component.
		Transform statusIcon = transform.Find("EquipmentStatusIcon");
		_spriteRenderer = statusIcon.GetComponent<SpriteRenderer>();
		_edgeIcon = statusIcon.GetComponent<EquipmentStatusEdgeIcon>();
	}
	
	private void Start()
	{
		if (_spriteRenderer != null)
		{
			Vector3 position = _spriteRenderer.transform.position;
			// Only z changes, to world -1, and x and y are kept.
			position.z = -1.0f;
			_spriteRenderer.transform.position = position;
		}
	}
	
	
	public void SetStatusIcon(IconType iconType, int notificationId, int numItems)
	{
		// On a repeated call with the same type, the sound is not restarted and the edge icon is
		// not toggled.
		if (CurrentIcon != iconType)
		{
			AudioManager.StopAudio(gameObject);
			if (iconType == IconType.YellowWarning)
			{
				AudioManager.PlayAudio("ui_yellow_warning_notification", gameObject);
				_edgeIcon.enabled = false;
			}
			else if (iconType == IconType.RedWarning)
			{
				AudioManager.PlayAudio("ui_urgent_log_notification", gameObject);
				// Enabling the edge icon runs its OnEnable, which creates the on-screen pointer,
				// so it is enabled only while this object is active in the hierarchy.
				_edgeIcon.enabled = gameObject.activeInHierarchy;
			}
			else
			{
				_edgeIcon.enabled = false;
			}
		}

		CurrentIcon = iconType;
		NotificationId = notificationId;
		NumItems = numItems;
		
		if (_spriteRenderer != null)
		{
			if (iconType == IconType.None)
			{
				// None hides the child, kills the tween and returns early, so the tooltip keeps
				// its last text.
				_spriteRenderer.gameObject.SetActive(false);
				if (_tweener != null)
				{
					_tweener.Kill();
					_tweener = null;
				}
				return;
			}
			else
			{
				_spriteRenderer.gameObject.SetActive(true);
				
				// Every type other than YellowWarning and None gets the red sprite.
				string notificationIconName = iconType == IconType.YellowWarning ? "notification-icon-warning-yellow-shiny" : "notification-icon-warning-red-shiny";
				_spriteRenderer.sprite = GameManager.UIManager.IconRegistry.GetNotificationIcon(notificationIconName);
				if (_tweener != null)
				{
					_tweener.Kill();
				}
				// The old sequence is killed first so only one runs. Each loop waits 4 s, then
				// punches z rotation by 10 degrees for 0.5 s, giving a 4.5 s cycle that repeats
				// forever (-1).
				_tweener = DOTween.Sequence()
					.AppendInterval(4)
					.Append(_spriteRenderer.transform.DOPunchRotation(new Vector3(0, 0, 10), 0.5f, 10, 1))
					.SetLoops(-1);

				if (iconType == IconType.RedWarning)
				{
					// This runs on every red call, not only when the type changes to red.
					GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.4", "redwarning", _spriteRenderer.transform, true);
					GameManager.Tutorial.ActivateTutorial("TB_01.4");
				}
			}
		}
		
		// Set tooltip text
		Tooltip tooltip = _spriteRenderer.GetComponent<Tooltip>();
		// A positive id takes the first notification whose UserId matches; if none matches, the
		// tooltip keeps its previous text. Zero or a negative id clears it.
		if (notificationId > 0)
		{
			EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
			Entity entity = GameManager.Singletons.GetEntity<NotificationList>();
			DynamicBuffer<Notification> buffer = entityManager.GetBuffer<Notification>(entity);
			foreach (Notification notification in buffer)
			{
				if (notification.UserId == notificationId)
				{
					tooltip.SetText(NotificationLine.BuildContentListText(notification.ContentList, notification.TooltipStartIndex));
					break;
				}
			}
		}
		else
		{
			tooltip.SetText(null);
		}
	}
	
	public void OnPointerEnter(PointerEventData data)
	{
		string notificationIconName = null;
		// Yellow stops its sound on hover, but red keeps playing. None leaves the sprite
		// unchanged.
		if (CurrentIcon == IconType.YellowWarning)
		{
			notificationIconName = "notification-icon-warning-yellow";
			AudioManager.StopAudio(gameObject);
		}
		else if (CurrentIcon == IconType.RedWarning)
		{
			notificationIconName = "notification-icon-warning-red";
		}
		if (notificationIconName != null)
		{
			_spriteRenderer.sprite = GameManager.UIManager.IconRegistry.GetNotificationIcon(notificationIconName);
		}
	}
}
