/*
 * Drives the floating panel for a laboratory kit entity, showing the kit's name, any worker skill
 * requirement, and the research in progress with either a progress bar or a status message. Show
 * caches the progress bar and the count of processing blocks that UpdateContents divides progress
 * by, so Show must come before UpdateContents. The research button opens the research tree and
 * subscribes to its selection event; the handler unsubscribes and assigns the chosen research as
 * work on the kit.
 */
using System;
using TMPro;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UI;

public class LaboratoryKitPanel : EntityUIPanel, IHideable
{
	public TextMeshProUGUI title;
	public GameObject statusPanel;
	public TextMeshProUGUI statusText;
	public TextMeshProUGUI actionText;
	public GameObject workerRequirement;
	public Image requiredSkillIcon;
	public TextMeshProUGUI requiredSkillLevel;
	public Sprite[] requiredSkillIcons;
	private SpriteRenderer _spriteRenderer;
	private ProcessingProgressBar _progressBar;
	private int _numProcessingBlocks;
	private InventoryUnit _processingOutput;
	private string _processingUnitName;

	public override void Show(Entity owner, GameObject targetObject, Transform parent)
	{
		base.Show(owner, targetObject, parent);
		_targetObject = targetObject;
		_spriteRenderer = targetObject.GetComponent<SpriteRenderer>();
		_progressBar = GetComponentInChildren<ProcessingProgressBar>();
		EntityManager mgr = World.DefaultGameObjectInjectionWorld.EntityManager;
		DynamicBuffer<Equipment.ProcessingBlock> processingBlocks = mgr.GetBuffer<Equipment.ProcessingBlock>(Entity);
		// The block count is read only here, so later changes to the buffer are not seen until the
		// panel is shown again.
		_numProcessingBlocks = processingBlocks.Length;

		var multiPhaseEquipment = mgr.GetComponentData<MultiPhaseEquipment>(owner);
		// Entity.Null is passed with the kit's current item id, and the result sets how many
		// phases the progress bar is built with.
		int numProcessingPhases = WorkPhaseManager.GetNumRemainingPhases(Entity.Null, multiPhaseEquipment.ItemId);
		_progressBar.Initialize(owner, numProcessingPhases);
		statusPanel.SetActive(true);

		var rt = transform.GetComponent<RectTransform>();
		if (rt != null)
		{
			GameManager.Tutorial.Graphics.AddGraphicRect("TB_10B.1", "chooseresearch", rt);
		}
		GameManager.Tutorial.SetBarkGraphicState("TB_10B.1", 1);
	}

	public override void Hide()
	{
		base.Hide();
		_progressBar.Hide();
		_targetObject = null;
	}

	public override void UpdatePosition()
	{
		EntityManager mgr = World.DefaultGameObjectInjectionWorld.EntityManager;
		Translation translation = mgr.GetComponentData<Translation>(Entity);
		ConstructionData constructionData = mgr.GetComponentData<ConstructionData>(Entity);
		// Half the construction height is added to the entity's translation so the panel anchors
		// at the kit's top edge.
		Vector3 worldPos = new Vector3(translation.Value.x, translation.Value.y + constructionData.Size.y / 2.0f, 0);
		RectTransform rectTransform = (RectTransform)transform;
		Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(Camera.main, worldPos);
		Vector2 localPosition;
		RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, screenPoint, null, out localPosition);
		rectTransform.anchoredPosition = localPosition;
	}

	public override void UpdateContents(EntityManager manager)
	{
		EntityPrefab entityPrefab = manager.GetComponentData<EntityPrefab>(Entity);
		string entityName = Localize.GetText($"{entityPrefab.PrefabName}/Name");
		title.text = entityName;

		// The badge shows only when the panel has one, the entity has a RequiredSkill, and its
		// minimum level is above zero. The icon is picked by the skill's enum value, so
		// requiredSkillIcons must follow that enum's order.
		if (workerRequirement != null && manager.HasComponent<Equipment.RequiredSkill>(Entity))
		{
			Equipment.RequiredSkill skill = manager.GetComponentData<Equipment.RequiredSkill>(Entity);
			if (skill.MinimumLevel > 0)
			{
				workerRequirement.SetActive(true);
				requiredSkillLevel.text = skill.MinimumLevel.ToString();
				requiredSkillIcon.sprite = requiredSkillIcons[(int) skill.Skill];
			}
			else
			{
				workerRequirement.SetActive(false);
			}
		}
		else if (workerRequirement != null)
		{
			workerRequirement.SetActive(false);
		}

		MultiPhaseEquipment mpmEquip = manager.GetComponentData<MultiPhaseEquipment>(Entity);
		// An empty item id means no research is assigned, which shows the idle status instead of
		// progress.
		if (mpmEquip.ItemId != Guid.Empty)
		{
			var researchItem = Database.GetItem<Database.ResearchItem>(mpmEquip.ItemId);

			actionText.text = researchItem.LocalizedName;

			if (manager.HasComponent<Equipment.NeedsOperator>(Entity) && !manager.HasComponent<Equipment.HasOperator>(Entity))
			{
				string failedReason = Localize.GetText("Equipment/WaitingForOperator");
				if (manager.HasComponent<Equipment.RequiredSkill>(Entity))
				{
					var rs = manager.GetComponentData<Equipment.RequiredSkill>(Entity);
					// The localized waiting message may contain {Rank} and {WorkerType}
					// placeholders, which are filled from the required skill's level and type.
					failedReason = failedReason.Replace("{Rank}", Worker.GetWorkerRankText(rs.MinimumLevel));
					failedReason = failedReason.Replace("{WorkerType}", Worker.GetWorkerSkillText(rs.Skill));
				}

				statusText.gameObject.SetActive(true);
				_progressBar.gameObject.SetActive(false);
				statusText.text = failedReason;
			}
			else
			{
				_progressBar.gameObject.SetActive(true);
				statusText.gameObject.SetActive(false);
				int numProcessingPhases = WorkPhaseManager.GetNumRemainingPhases(Entity.Null, mpmEquip.ItemId);
				// Progress is normalized by the number of processing blocks counted in Show, and
				// the remaining-phase count is read again on each update.
				_progressBar.SetProgress(mpmEquip.Progress / _numProcessingBlocks, numProcessingPhases);
			}
		}
		else
		{
			actionText.text = "";
			_progressBar.gameObject.SetActive(false);
			statusText.gameObject.SetActive(true);
			statusText.text = Localize.GetText("Worker/Idle");
		}
	}

	public void OnWorkerClick()
	{
		EntityManager mgr = World.DefaultGameObjectInjectionWorld.EntityManager;
		// The entity must have a RequiredSkill component here, because it is read without a check;
		// its skill and minimum level filter the assignment panel.
		Equipment.RequiredSkill skill = mgr.GetComponentData<Equipment.RequiredSkill>(Entity);
		GameManager.UIManager.assignWorkerPanel.Show(Entity, skill.Skill, skill.MinimumLevel, null);
		Hide();
	}

	public void OnSelectResearchClick()
	{
		GameManager.UIManager.researchTree.OnItemSelected += OnResearchSelected;
		EntityManager mgr = World.DefaultGameObjectInjectionWorld.EntityManager;
		int researchTier = mgr.GetComponentData<LaboratoryKit>(Entity).MaxResearchLevel;
		GameManager.UIManager.researchTree.Show(researchTier);
	}

	private void OnResearchSelected(Guid id)
	{
		// Unsubscribing first ties each subscription to a single selection; an empty id assigns no
		// work.
		GameManager.UIManager.researchTree.OnItemSelected -= OnResearchSelected;
		if (id != Guid.Empty)
		{
			WorkPhaseManager.AssignWork(Entity, id, true);
		}
	}
}
