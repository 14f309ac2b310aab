/*
 * Base for popup panels bound to an ECS entity. Show parents and scales the panel once and
 * registers it with UpdateUIPanelsSystem, which drives UpdatePanel; subclasses supply the content
 * and position updates.
 */
using System;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Bit flags: Default sets both bits, and NoHideOnMouseExit sets only position tracking.
/// </summary>
[Flags]
public enum UIPanelOptions
{
	UpdatePosition = 1 << 0,
	HideOnMouseExit = 1 << 1,

	Default = UpdatePosition | HideOnMouseExit,
	NoHideOnMouseExit = UpdatePosition
}

public abstract class EntityUIPanel : MonoBehaviour, IPointerExitHandler
{
	public Entity Entity { get; set; }
	public bool NeedsUpdate { get; set; }
	public UIPanelOptions PanelOptions { get; set; }
	public Vector2 WorldOffset { get; set; }
	public bool IsVisible { get; private set; }
	public Action<GameObject> OnHide;

	protected GameObject _targetObject;

	public virtual void Show(Entity owner, GameObject targetObject, Transform parent = null)
	{
		if (!IsVisible)
		{
			_targetObject = targetObject;
			IsVisible = true;

			if (parent == null)
			{
				parent = GameManager.UIManager.popupCanvas;
			}

			gameObject.SetActive(true);
			// The UI scale setting is a percentage, e.g. 125 gives a local scale of 1.25.
			float scale = (float)GameManager.Settings.GetValue("Game/UIScale") / 100;
			transform.SetParent(parent, false);
			transform.localScale = new Vector3(scale, scale, 1);
		}

		// Entity rebinding and registration run on every call, even when the panel is already
		// visible.
		Entity = owner;

		World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateUIPanelsSystem>().AddPanel(this);
	}

	public virtual void Hide()
	{
		if (IsVisible)
		{
			IsVisible = false;
			OnHide?.Invoke(_targetObject);
			gameObject.SetActive(false);

			World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateUIPanelsSystem>().RemovePanel(this);
		}
	}

	public virtual void OnOutsideClickHide()
	{
		GameManager.UIManager.HideEntityPanel(_targetObject);
	}

	public virtual bool UpdatePanel(EntityManager manager)
	{
		if (Entity != Entity.Null)
		{
			// Returns false and asks the UI manager to hide the panel when the bound entity no
			// longer exists or has neither EntityPrefab nor UnderConstruction; an Entity.Null
			// binding skips this check.
			if (!manager.Exists(Entity) || (!manager.HasComponent<EntityPrefab>(Entity) && !manager.HasComponent<UnderConstruction>(Entity)))
			{
				if (_targetObject != null)
				{
					GameManager.UIManager.HideEntityPanel(_targetObject);
				}

				return false;
			}
		}

		UpdateContents(manager);

		// NeedsUpdate forces one reposition even without the UpdatePosition flag and is cleared
		// afterwards.
		if (NeedsUpdate || (PanelOptions & UIPanelOptions.UpdatePosition) != 0)
		{
			UpdatePosition();
		}

		NeedsUpdate = false;

		return true;
	}

	public abstract void UpdatePosition();
	public abstract void UpdateContents(EntityManager manager);

	public virtual void OnPointerExit(PointerEventData data)
	{
		if ((PanelOptions & UIPanelOptions.HideOnMouseExit) != 0)
		{
			GameManager.UIManager.HideEntityPanel(_targetObject);
		}
	}
}
