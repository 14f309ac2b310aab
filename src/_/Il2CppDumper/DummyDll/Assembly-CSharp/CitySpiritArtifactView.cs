/*
 * Shows a potion bottle sprite next to a city-spirit object, driven by the potion id stored on its
 * entity. Update positions the bottle every frame. It swaps the sprite or hides it only when the
 * stored id changes, and skips entities that are not prefab instances or are still being built.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Unity.Entities;
using Spine.Unity;
using PixelCrushers;
using TMPro;

public class CitySpiritArtifactView : MonoBehaviour
{
	public Transform bottleFollower;
	public SpriteRenderer bottle;
	public float yOffset;
	/// <summary>
	/// Starts as Guid.Empty, so an entity with no potion causes no change, and the bottle stays
	/// hidden from Awake.
	/// </summary>
	private Guid _potionId;
	private SkeletonAnimation _skeleton;
	
	private void Awake()
	{
		bottle.gameObject.SetActive(false);
		_skeleton = GetComponent<SkeletonAnimation>();
	}
	
	private void Update()
	{
		if (_skeleton != null && bottleFollower.gameObject.activeSelf && bottle.sprite != null)
		{
			// Shifts the bottle left by half its width in world units; a sprite 64 px wide at 100
			// pixels per unit gives x = -0.32.
			bottle.transform.localPosition = new Vector3(-bottle.sprite.rect.size.x / bottle.sprite.pixelsPerUnit / 2f, yOffset, -0.1f);
		}
		
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		Entity entity = GameManager.AssetManager.GetEntity(gameObject);
		if (entity == Entity.Null || !entityManager.HasComponent<EntityPrefab>(entity))
		{
			return;
		}
		if (entityManager.HasComponent<PlannedForConstruction>(entity) || entityManager.HasComponent<UnderConstruction>(entity))
		{
			return;
		}
		
		MoonlightCitySpirit spirit = entityManager.GetComponentData<MoonlightCitySpirit>(entity);
		// Returns early when the id is unchanged, so the sprite lookup runs only on a change.
		if (spirit.PotionId == _potionId)
		{
			return;
		}
		_potionId = spirit.PotionId;
		if (_potionId == Guid.Empty)
		{
			bottle.gameObject.SetActive(false);
			return;
		}
		
		Entity potion = Inventory.Database.GetUnit(_potionId).entity;
		bottle.sprite = GameManager.UIManager.bottleIconManager.GetBottleSprite(potion, true);
		bottle.gameObject.SetActive(true);
	}
}
