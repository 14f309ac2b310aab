/*
 * Draws one skill row: an icon chosen by skill type, tooltips on the icon and promotion button,
 * and a row of dot images showing the skill level. With a promotion panel, the button is shown,
 * hovering previews the next level, and clicking asks the panel to raise the skill by one, up to
 * 5.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class LedgerWorkersListSkills : MonoBehaviour
{
	public LedgerWorkerStatsSkills Skill { get; private set; }

	public void Initialize(LedgerWorkerStatsSkills skill_, WorkerPromotionPanel promotionPanel_ = null)
	{
		this.Skill = skill_;
		// skillTypes is indexed by the skill type's integer value.
		this.icon.sprite = this.skillTypes[(int)this.Skill.type];
		Tooltip component = this.icon.GetComponent<Tooltip>();
		if (component != null)
		{
			this.InitializeTooltip(component);
		}
		component = this.promotionButton.GetComponent<Tooltip>();
		if (component != null)
		{
			this.InitializeTooltip(component);
		}
		this.UpdateDots(false);
		this.promotionPanel = promotionPanel_;
		// Promotion mode is on only when a panel is passed.
		this._isPromoting = (this.promotionPanel != null);
		this._hasUpgraded = false;
		this.promotionButton.SetActive(this._isPromoting);
	}

	public void InitializeTooltip(Tooltip tooltip)
	{
		string workerSkillKey = Worker.GetWorkerSkillKey(this.Skill.type);
		// An empty key means the skill has no tooltip text, so the tooltip is left as is.
		if (workerSkillKey != "")
		{
			tooltip.SetText("<size=125%>" + Localize.GetText(workerSkillKey) + "</size>\n" + Localize.GetText(workerSkillKey + "/Tootip"), "", TextAlignmentOptions.MidlineLeft);
		}
	}

	/// <summary>
	/// Marks the row as upgraded, which stops a main skill's hover preview from highlighting the
	/// next dot.
	/// </summary>
	public void UpdateValue(bool selected)
	{
		this._hasUpgraded = true;
		this.UpdateDots(selected);
	}

	public void Clear()
	{
	}

	/// <summary>
	/// Normally the first value dots are active, using the primary sprite for main skills and the
	/// secondary sprite otherwise. On hover those dots show the hover sprite and the dot at index
	/// value shows the selected sprite. For example, value 3 on hover shows dots 0–2 as hover and
	/// dot 3 as selected.
	/// </summary>
	public void UpdateDots(bool hover)
	{
		for (int i = 0; i < this.skillDots.Count; i++)
		{
			if (!hover)
			{
				if (this.Skill.main)
				{
					this.skillDots[i].sprite = ((this.Skill.value > i) ? this.dotActive : this.dotNormal);
				}
				else
				{
					this.skillDots[i].sprite = ((this.Skill.value > i) ? this.dotActiveSecondary : this.dotNormal);
				}
			}
			else if (this.Skill.value > i)
			{
				this.skillDots[i].sprite = this.dotHover;
			}
			else if (this.Skill.value == i && (!this.Skill.main || !this._hasUpgraded))
			{
				this.skillDots[i].sprite = this.dotSelected;
			}
			else
			{
				this.skillDots[i].sprite = this.dotNormal;
			}
		}
	}

	public void PromotionButtonHover(bool isOn)
	{
		this.UpdateDots(isOn);
	}

	public void OnPromotionButton()
	{
		// Skills at 5 or above cannot be raised.
		if (this.Skill.value >= 5)
		{
			return;
		}
		this.promotionPanel.OnSkillUpgraded(this.Skill.type, this.Skill.value + 1);
	}

	public List<Image> skillDots = new List<Image>();

	public Image icon;

	public List<Sprite> skillTypes = new List<Sprite>();

	public List<Sprite> skillStates = new List<Sprite>();

	public Sprite dotNormal;

	public Sprite dotActiveSecondary;

	public Sprite dotActive;

	public Sprite dotHover;

	public Sprite dotOnClick;

	public Sprite dotSelected;

	public GameObject promotionButton;

	private WorkerPromotionPanel promotionPanel;

	private bool _isPromoting;

	private bool _hasUpgraded;
}
