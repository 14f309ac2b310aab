/*
 * Shows a panel for an entity under construction. Show sets the title from the entity's prefab or
 * room name and computes the total build time from its processing blocks. UpdatePosition keeps the
 * panel over the target on screen. UpdateContents drives the progress bar and hides the panel once
 * the entity no longer has UnderConstruction.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using ProcessingBlock = Equipment.ProcessingBlock;

public class UnderConstructionPanel : EntityUIPanel, IHideable
{
	public TextMeshProUGUI title;

	private SpriteRenderer _spriteRenderer;
	private ProcessingProgressBar _progressBar;
	private float _totalProcessingTime;

	public override void Show(Entity owner, GameObject targetObject, Transform parent)
	{
		base.Show(owner, targetObject, parent);

		_targetObject = targetObject;
		_spriteRenderer = targetObject.GetComponent<SpriteRenderer>();

		_progressBar = GetComponentInChildren<ProcessingProgressBar>();

		EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

		#region determine title text
		// Prefab name takes precedence over room name; with neither component the title keeps
		// whatever text it had.
		if (manager.HasComponent<EntityPrefab>(Entity))
		{
			EntityPrefab entityPrefab = manager.GetComponentData<EntityPrefab>(Entity);
			title.text = Localize.GetText(entityPrefab.PrefabName.ToString() + "/Name");
		}
		else if (manager.HasComponent<Room>(Entity))
		{
			Room entityPrefab = manager.GetComponentData<Room>(Entity);
			title.text = Localize.GetText(entityPrefab.NameKey.ToString());
		}
		#endregion

		DynamicBuffer<ProcessingBlock> buffer = manager.GetBuffer<ProcessingBlock>(Entity);
		// Total time is one block's duration per processing block; 4 blocks at 30 seconds gives
		// 120, the denominator for progress.
		_totalProcessingTime = GameManager.Config.time.secondsPerProductionBlock * buffer.Length;

		_progressBar.Initialize(owner, 0);
		_progressBar.gameObject.SetActive(true);

	}

	public override void Hide()
	{
		base.Hide();
		_progressBar.Hide();
		_targetObject = null;
	}

	public override void UpdatePosition()
	{
		if (_targetObject == null)
			return;

		Vector3 position = Vector3.zero;

		// With a sprite, its bounds centre is used with z flattened to 0; otherwise the transform
		// position.
		if (_spriteRenderer != null)
		{
			Bounds bounds = _spriteRenderer.bounds;
			position = new Vector3(bounds.center.x, bounds.center.y, 0f);
		}
		else
		{
			position = _targetObject.transform.position;
		}

		RectTransform rt = (RectTransform)transform;

		Vector2 ViewportPosition = RectTransformUtility.WorldToScreenPoint(Camera.main, position);
		// A null camera here treats the parent rect as screen-space overlay when converting the
		// screen point to local coordinates.
		RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, ViewportPosition, null, out Vector2 result);
		rt.anchoredPosition = result;
	}

	public override void UpdateContents(EntityManager manager)
	{
		if (!manager.HasComponent<UnderConstruction>(Entity))
		{
			Hide();
			return;
		}

		UnderConstruction identifier = manager.GetComponentData<UnderConstruction>(Entity);
		// Progress is elapsed processing time over the total; 60 of 120 gives 0.5.
		_progressBar.SetProgress(identifier.ProcessingTime / _totalProcessingTime);
	}
}
