/*
 * Shows one potion category's fame as a fill bar and its department size as a prestige icon,
 * refreshing both every frame from the game state and player entities. The tooltip text is set
 * once GameManager is initialized and again on each locale change, and the handler is removed on
 * destroy. Hover swaps the filler and icon sprites, and a click toggles the FameSummaryPanel for
 * this category.
 */
using System;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FameTracker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
	public PotionCategory potionCategory;
	public Image prestige;
	public Image filler;
	public Image icon;
	
	public Sprite fillerNormal;
	public Sprite fillerHover;
	
	public Sprite iconNormal;
	public Sprite iconHover;
	
	public FameSummaryPanel summaryPanel;
	
	public Sprite[] prestigeIcons;
	
	/// <summary>
	/// Set on the first Update after GameManager is ready. It guards the one-time tooltip setup and
	/// the event subscription.
	/// </summary>
	public bool _isInitialized;
	
	void Start()
	{
		filler.sprite = fillerNormal;
		icon.sprite = iconNormal;
	}

	private void OnDestroy()
	{
		// Unsubscribes only while a GameManager instance still exists.
		if(GameManager.HasInstance)
			GameManager.Instance.OnLocaleChanged -= OnLocaleChanged;
	}
	
	void Update()
    {
		if (!GameManager.IsInitialized)
			return;
		
		if (!_isInitialized)
		{
			var tooltip = GetComponent<Tooltip>();

			var title = Localize.GetText("UI/FameTracker/Title").Replace("{Segment}", potionCategory.GetLocalizedName());
			var text = Localize.GetText("UI/FameTracker/Tooltip");
			tooltip.SetText(text, title, TextAlignmentOptions.Center);
			_isInitialized = true;
			
			GameManager.Instance.OnLocaleChanged += OnLocaleChanged;
		}
		
		var gameStateEntity = GameManager.Instance.GetGameStateEntity();

		// Until the game state entity exists there is no fame buffer to read.
		if (gameStateEntity == Entity.Null)
			return;
		
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

		var fameBuffer = entityManager.GetBuffer<PotionCategoryFame>(gameStateEntity);
		
		foreach (var categoryFame in fameBuffer)
		{
			if (categoryFame.Category == potionCategory)
			{
				// Fame is on a 0–100 scale, so 75 fills the bar to 0.75. If the category has no
				// entry, the fill keeps its last value.
				filler.fillAmount = categoryFame.Fame / 100f;
				break;
			}
		}
		
		var departments = entityManager.GetBuffer<Department>(GameState.GetPlayerEntity(0));
		int departmentSize = 0;
		
		int departmentIndex = Departments.FindDepartmentIndex(potionCategory, departments);
		
		if (departmentIndex != -1)
		{
			departmentSize = departments[departmentIndex].Size;
		}

		// Size 0 is used when no department exists, so prestigeIcons needs one sprite for each
		// size from 0 up to the largest.
		prestige.sprite = prestigeIcons[departmentSize];
    }
	
	private void OnLocaleChanged()
	{
		var tooltip = GetComponent<Tooltip>();

		var title = Localize.GetText("UI/FameTracker/Title").Replace("{Segment}", potionCategory.GetLocalizedName());
		var text = Localize.GetText("UI/FameTracker/Tooltip").Replace("{Segment}", potionCategory.GetLocalizedName());
		
		tooltip.SetText(text, title, TextAlignmentOptions.Center);
	}
	
	public void OnPointerEnter(PointerEventData data)
	{
		filler.sprite = fillerHover;
		icon.sprite = iconHover;
	}
	
	public void OnPointerExit(PointerEventData data)
	{
		filler.sprite = fillerNormal;
		icon.sprite = iconNormal;
	}
	
	public void OnPointerClick(PointerEventData data)
	{
		if (!summaryPanel.IsVisible)
		{
			// The hover tooltip is hidden before the panel opens.
			var tooltip = GetComponent<Tooltip>();
			tooltip.Hide();
			
			summaryPanel.Show(potionCategory);
		}
		else
		{
			summaryPanel.Hide();
		}
	}
}
