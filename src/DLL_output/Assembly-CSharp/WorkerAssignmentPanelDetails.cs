/*
 * Fills a worker details panel and keeps its skill checkboxes in step with the worker entity's
 * assignment data. Initialize shows the worker's picture, name, title and traits, rebuilds one
 * skill row and one toggle per skill, and enables the browse buttons. Toggle clicks come back
 * through OnTogglePressed, which writes the skill filter and refreshes overlays. UpdateToggles
 * reads the filter bits back onto the toggles. The select, copy and paste handlers change entity
 * data and then refresh overlays one frame later. Browsing with pending changes first opens a
 * confirm dialog and continues in OnConfirmDialogDone.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Burst.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

public class WorkerAssignmentPanelDetails : MonoBehaviour, IHoverTraitOwner
{
	public Image workerPortrait;

	public Image workerUniform;

	public TextMeshProUGUI workerName;

	public TextMeshProUGUI workerTitle;

	public Transform traitsPanel;

	public GameObject traitElementPrefab;

	public GameObject hoverPopupPrefab;

	private LedgerWorkerStats _worker;

	private GameObject _hoverPopup;

	public Transform skillPanel;

	public GameObject skillPrefab;

	public Transform skillTogglePanel;

	public GameObject skillTogglePrefab;

	private List<LedgerWorkerStatsSkills> _skills = new List<LedgerWorkerStatsSkills>();

	private List<WorkerAssignmentToggle> _skillToggles = new List<WorkerAssignmentToggle>();

	public Button previousWorker;

	public Button nextWorker;



	public void Initialize(LedgerWorkerStats worker)
	{
		_worker = worker;
		workerPortrait.sprite = _worker.portrait;
		workerUniform.sprite = _worker.uniform;
		workerName.text = _worker.name;
		// The title reads the skill at the index of the profession's enum value, so the skills
		// list must be indexed by skill type.
		workerTitle.text = Worker.GetWorkerTitle(_worker.profession, _worker.skills[(int)_worker.profession].value);
		foreach (Transform item in traitsPanel)
		{
			Object.Destroy(item.gameObject);
		}
		for (int i = 0; i < _worker.traits.Count; i++)
		{
			LedgerWorkerTraitElement component = Object.Instantiate(traitElementPrefab, traitsPanel).GetComponent<LedgerWorkerTraitElement>();
			if (component != null)
			{
				component.Initialize(this, _worker.traits[i]);
			}
		}
		CreateSkills();
		GameManager.UIManager.ledgerPanel.workersPanel.RefreshCurrentWorkers(true);
		CheckBrowseWorkersButtons();
	}

	public void ShowHoverTrait(WorkerTrait trait, Vector3 position)
	{
		// Hiding first keeps at most one popup open at a time.
		HideHoverTrait();
		_hoverPopup = Object.Instantiate(hoverPopupPrefab, GameManager.UIManager.popupCanvas);
		HoverPopupText component = _hoverPopup.GetComponent<HoverPopupText>();
		if (component != null)
		{
			NativeHashMap<int, WorkerTraitData> workerTraitLookup = World.DefaultGameObjectInjectionWorld.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup;
			WorkerTraitData data = WorkerTraits.GetData(trait, in workerTraitLookup);
			// Both localization keys are built from the trait's enum name, and the tooltip is
			// filled with the trait's two data values.
			string text = Localize.GetText("Trait/" + trait.ToString() + "/Name");
			string text2 = Localize.FormatText("Trait/" + trait.ToString() + "/Tooltip", data.Value1, data.Value2);
			// Moves the popup 30 units right of the hover point.
			position.x += 30f;
			component.Show(position, text, text2);
		}
	}

	public void HideHoverTrait()
	{
		if (_hoverPopup != null)
		{
			Object.Destroy(_hoverPopup);
		}
	}

	private void CreateSkills()
	{
		RemoveSkills();
		// i is the display slot, and WorkerSkillDisplayOrder maps it to an index into the worker's
		// skills. If the order's entry 0 is 3, the first row shows skills[3]. _skills therefore
		// ends up in display order, and _skills[i] is the entry just added.
		for (int i = 0; i < _worker.skills.Count; i++)
		{
			int num = (int)GameConfiguration.WorkerSkillDisplayOrder[i];
			_skills.Add(new LedgerWorkerStatsSkills(_worker.skills[num].type, _worker.skills[num].value, _worker.skills[num].main));
			LedgerWorkersListSkills component = Object.Instantiate(skillPrefab, skillPanel).GetComponent<LedgerWorkersListSkills>();
			if (component != null)
			{
				component.Initialize(_skills[i], null);
			}
			WorkerAssignmentToggle component2 = Object.Instantiate(skillTogglePrefab, skillTogglePanel).GetComponent<WorkerAssignmentToggle>();
			if (component2 != null)
			{
				component2.Initialize(this, _skills[i], defaultValue: true);
				// The Administration toggle is shown but cannot be changed.
				component2.SetEnabled(_skills[i].type != Worker.SkillType.Administration);
				// Only toggles that have the component are tracked, so UpdateToggles ignores any
				// others.
				_skillToggles.Add(component2);
			}
		}
	}

	private void RemoveSkills()
	{
		foreach (Transform item in skillPanel)
		{
			Object.Destroy(item.gameObject);
		}
		foreach (Transform item2 in skillTogglePanel)
		{
			Object.Destroy(item2.gameObject);
		}
		// The lists are cleared along with the destroyed objects so CreateSkills can rebuild both
		// lists and the panels together.
		_skills.Clear();
		_skillToggles.Clear();
	}

	public void BrowseWorkers(int direction)
	{
		// When there are pending changes, browsing stops here and resumes in OnConfirmDialogDone
		// once the user answers.
		if (GameManager.WorkerAssignmentManager.HasChanges())
		{
			GameManager.UIManager.ShowModalDimmer(true);
			GameManager.SaveManager.EnableSaveLoad = false;
			GameManager.UIManager.ShowConfirmDialog(_worker.name, Localize.FormatText("WorkerAssignment/ConfirmChanges", _worker.name), Localize.GetText("Menu/Apply"), Localize.GetText("UI/Cancel"), delegate(ConfirmDialogResult result)
			{
				OnConfirmDialogDone(result, direction);
			}, true);
			return;
		}
		// Returns the neighbouring worker in that direction, or null at the end of the list, in
		// which case nothing changes.
		LedgerWorkerStats ledgerWorkerStats = GameManager.UIManager.ledgerPanel.workersPanel.BrowseWorkers(_worker, direction);
		if (ledgerWorkerStats != null)
		{
			Initialize(ledgerWorkerStats);
			GameManager.WorkerAssignmentManager.SetWorker(ledgerWorkerStats.entity);
		}
	}

	private void OnConfirmDialogDone(ConfirmDialogResult result, int direction)
	{
		// The dimmer and save/load lock set in BrowseWorkers are undone for every result, Cancel
		// included.
		GameManager.UIManager.ShowModalDimmer(false);
		GameManager.SaveManager.EnableSaveLoad = true;
		if (result != ConfirmDialogResult.Cancel)
		{
			LedgerWorkerStats ledgerWorkerStats = GameManager.UIManager.ledgerPanel.workersPanel.BrowseWorkers(_worker, direction);
			if (ledgerWorkerStats != null)
			{
				Initialize(ledgerWorkerStats);
				GameManager.WorkerAssignmentManager.SetWorker(ledgerWorkerStats.entity);
			}
		}
	}

	private void CheckBrowseWorkersButtons()
	{
		// Each button is enabled only if a worker exists in its direction.
		previousWorker.interactable = GameManager.UIManager.ledgerPanel.workersPanel.BrowseWorkers(_worker, -1) != null;
		nextWorker.interactable = GameManager.UIManager.ledgerPanel.workersPanel.BrowseWorkers(_worker, 1) != null;
	}

	public void OnTogglePressed(bool value, LedgerWorkerStatsSkills skill)
	{
		WorkerAssignments existingSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkerAssignments>();
		AudioManager.PlayAudio("ui_ledger_common_button");
		existingSystem.SetSkillFilter(_worker.entity, skill.type, value);
		GameManager.WorkerAssignmentManager.UpdateOverlays();
	}

	public void UpdateToggles()
	{
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		// Each skill is one bit, indexed by the SkillType's integer value.
		BitField32 skills = entityManager.GetComponentData<WorkerAssignments.SkillFilter>(_worker.entity).Skills;
		foreach (WorkerAssignmentToggle skillToggle in _skillToggles)
		{
			// SetValue does not notify, so updating the toggles does not call OnTogglePressed
			// again.
			skillToggle.SetValue(skills.IsSet((int)skillToggle.Skill));
		}
	}

	public void OnSelectNone()
	{
		AudioManager.PlayAudio("ui_menu_option_button_radio_press");
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		entityManager.GetBuffer<Worker.Assignment>(_worker.entity).Clear();
		// Removing Cached along with the cleared buffer forces the worker's assignments to be
		// worked out again.
		entityManager.RemoveComponent<WorkerAssignments.Cached>(_worker.entity);
		StartCoroutine(Refresh());
	}

	public void OnSelectAll()
	{
		AudioManager.PlayAudio("ui_menu_option_button_radio_press");
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		entityManager.SetComponentData(_worker.entity, new WorkerAssignments.SkillFilter
		{
			Skills = new BitField32(65535u)
		});
		entityManager.GetBuffer<Worker.Assignment>(_worker.entity).Clear();
		entityManager.RemoveComponent<WorkerAssignments.Initialized>(_worker.entity);
		entityManager.RemoveComponent<WorkerAssignments.Cached>(_worker.entity);
		StartCoroutine(Refresh());
	}

	/// <summary>
	/// Waits one frame before updating overlays, so the update comes after the entity changes made
	/// by the caller.
	/// </summary>
	private IEnumerator Refresh()
	{
		yield return null;
		GameManager.WorkerAssignmentManager.UpdateOverlays();
	}

	public void OnCopySettings()
	{
		AudioManager.PlayAudio("ui_menu_option_button_radio_press");
		GameManager.WorkerAssignmentManager.CopyAssignments();
	}

	public void OnPasteSettings()
	{
		AudioManager.PlayAudio("ui_menu_option_button_radio_press");
		GameManager.WorkerAssignmentManager.PasteAssignments();
		StartCoroutine(Refresh());
	}
}
