/*
 * Checkbox for one skill in the details panel. User clicks reach OnToggle and are passed to the
 * panel, while SetValue and SetEnabled change the Unity Toggle and its "Background" and
 * "Background/Checkmark" child images.
 */
using UnityEngine;
using UnityEngine.UI;

public class WorkerAssignmentToggle : MonoBehaviour
{
	public Worker.SkillType Skill => _skill.type;

	private WorkerAssignmentPanelDetails _detailsPanel;

	private LedgerWorkerStatsSkills _skill;

	private bool isInitializing;

	public void Initialize(WorkerAssignmentPanelDetails detailsPanel, LedgerWorkerStatsSkills skill, bool defaultValue)
	{
		isInitializing = true;
		_detailsPanel = detailsPanel;
		_skill = skill;
		isInitializing = false;
	}

	public void SetValue(bool value)
	{
		GetComponent<Toggle>().SetIsOnWithoutNotify(value);
	}

	public void SetEnabled(bool enabled)
	{
		transform.Find("Background").GetComponent<Image>().enabled = enabled;
		transform.Find("Background/Checkmark").GetComponent<Image>().enabled = enabled;
		GetComponent<Toggle>().enabled = enabled;
	}

	public void OnToggle(bool value)
	{
		// isInitializing is true only inside Initialize, so callbacks raised during setup are
		// ignored.
		if (!isInitializing)
		{
			_detailsPanel.OnTogglePressed(value, _skill);
		}
	}
}
