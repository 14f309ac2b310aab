/*
 * Runs the worker promotion dialog. Initialize copies the worker's skills into an editable list
 * and creates one UI element per skill in the configured display order, leaving Approve disabled.
 * Picking a skill value resets every other skill to its original value. If the highest skill rises
 * above the old maximum, up to three perks are offered, drawn from a seed stored on the worker.
 * Approve needs enough tycoon points and, on a level rise, a selected perk. OnApprove writes
 * skills, traits, profession, mood and wage back to the entity, raises events and spends the
 * points.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Random = Unity.Mathematics.Random;

public class WorkerPromotionPanel : MonoUIPanel
{
    public TextMeshProUGUI workerName;
    public TextMeshProUGUI workerTitle;
    public TextMeshProUGUI tycoonPointsText;
    public GameObject selectPerksText;

    public Transform skillPanel;
    public GameObject skillPrefab;

    public Button cancelButton;
    public Button approveButton;

    public Transform traitsPanel;
    public GameObject traitsPrefab;

    public LedgerWorkerHoverTrait hoverTrait;

    List<LedgerWorkersListSkills> skillList = new List<LedgerWorkersListSkills>();
    List<LedgerWorkerTraitPromotion> traitList = new List<LedgerWorkerTraitPromotion>();
    /// <summary>
    /// `_skills` is the editable copy, indexed by skill type. `_worker.skills` keeps the
    /// pre-promotion values used for resets, the wage difference and the old main skill.
    /// </summary>
    List<LedgerWorkerStatsSkills> _skills = new List<LedgerWorkerStatsSkills>();
    private LedgerWorkerStats _worker;
    /// <summary>
    /// The highest skill value before promotion, set in CreateSkills. `_newSkillLevel` is compared
    /// against it to decide whether a perk must be chosen.
    /// </summary>
    private int _originalSkillLevel;
    private int _newSkillLevel;
    /// <summary>
    /// The skill type chosen last. It is -1 after Initialize so the first pick always counts.
    /// </summary>
    private int _lastChanged;
    private Worker.SkillType _originalProfession;

    public void Initialize(LedgerWorkerStats worker_)
    {
        _worker = worker_;

        // Reset here because CreateSkills only raises `_originalSkillLevel` toward the maximum
        // skill value.
        _originalSkillLevel = 0;
        _newSkillLevel = 0;

        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Worker.State workerState = manager.GetComponentData<Worker.State>(_worker.entity);
        _originalProfession = workerState.Profession;

        CreateSkills();
        RemovePerks();

        workerName.SetText(Localize.GetText("Worker/PromoteWorker", _worker.name));
        workerTitle.SetText("");

        UpdateApproveButton(false);
        CheckTycoonPoints();

        gameObject.SetActive(true);

        _lastChanged = -1;

        AudioManager.PlayAudio("ui_worker_level_window_open");
        GameManager.Tutorial.SetBarkGraphicState("CB_05", 2);
    }

    public void Clear()
    {
        RemoveSkills();

        workerName.SetText("");
        workerTitle.SetText("");

        _worker = null;
    }

    private void CreateSkills()
    {
        RemoveSkills();

        // The first loop records the maximum and copies each skill, so `_skills[i]` matches
        // `_worker.skills[i]` by position.
        for(int i = 0; i < _worker.skills.Count; i++)
        {
            if(_originalSkillLevel < _worker.skills[i].value)
            {
                _originalSkillLevel = _worker.skills[i].value;
            }

            _skills.Add(new LedgerWorkerStatsSkills(
                _worker.skills[i].type,
                _worker.skills[i].value,
                _worker.skills[i].main));
        }

        for (int i = 0; i < _worker.skills.Count; i++)
        {
            // Element i shows skill WorkerSkillDisplayOrder[i], so skillList is in display order
            // while `_skills` stays in skill-type order.
            LedgerWorkersListSkills element = Instantiate(skillPrefab, skillPanel).GetComponent<LedgerWorkersListSkills>();
            if (element != null)
            {
                int index = (int)GameConfiguration.WorkerSkillDisplayOrder[i];
                element.Initialize(_skills[index], this);
                skillList.Add(element);
            }
        }
    }

    private void RemoveSkills()
    {
        foreach (Transform child in skillPanel)
        {
            Destroy(child.gameObject);
        }

        skillList.Clear();
        _skills.Clear();
    }

    private void CreatePerks()
    {
        RemovePerks();

        selectPerksText.SetActive(true);

        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Worker.State workerState = manager.GetComponentData<Worker.State>(_worker.entity);
        // Unity.Mathematics.Random is a struct passed by value below. Each pick therefore starts
        // from this same seeded state, and the offered perks depend only on the worker's
        // PromotionSeed and the candidate lists.
        Random random = Random.CreateFromIndex(workerState.PromotionSeed);

        // get main stat for previous and new skill
        LedgerWorkerStatsSkills oldSkill = GameManager.UIManager.ledgerPanel.workersPanel.GetMainSkill(_worker.skills);
        LedgerWorkerStatsSkills newSkill = GameManager.UIManager.ledgerPanel.workersPanel.GetMainSkill(_skills);

        List<WorkerTrait> usedTraits = new List<WorkerTrait>();

        // The loop stops at the first empty pool. If the old skill's pool has nothing left, no
        // perks are offered at all, even if the other pools have some.
        for (int i=0; i<3; i++)
        {
            // first is from the previous skill pool
            // second is from the new skill pool
            // third is from the common pool
            WorkerTrait newTrait = WorkerTrait.None;
            switch(i)
            {
                case 0:
                    newTrait = GetPromotionPerk(WorkerTraits.SkillToTraitCategory(oldSkill.type), random, usedTraits);
                    break;
                case 1:
                    newTrait = GetPromotionPerk(WorkerTraits.SkillToTraitCategory(newSkill.type), random, usedTraits);
                    break;
                case 2:
                    newTrait = GetPromotionPerk(WorkerTraitCategory.Common, random, usedTraits);
                    break;
            }

            // in case there's no data in the pool
            if(newTrait == WorkerTrait.None)
            {
                break;
            }

            LedgerWorkerTraitPromotion element = Instantiate(traitsPrefab, traitsPanel).GetComponent<LedgerWorkerTraitPromotion>();
            if (element != null)
            {
                element.Initialize(this, newTrait);
                // Recording the perk keeps later slots from offering it again, for example when
                // the old and new skills map to the same category.
                usedTraits.Add(newTrait);

                traitList.Add(element);
            }
        }
    }

    // category specifies the pool to get it from
    // random is used to get a consistent result across multiple updates
    // used makes sure that there isn't a duplicate
    private WorkerTrait GetPromotionPerk(WorkerTraitCategory category, Random random, List<WorkerTrait> used)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        NativeHashMap<int, WorkerTraitData> traitData = World.DefaultGameObjectInjectionWorld.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup;

        // don't consider any perks that worker already has
        List<WorkerTrait> ignorePerks = new List<WorkerTrait>();
        DynamicBuffer<WorkerTraitEntry> skills = manager.GetBuffer<WorkerTraitEntry>(_worker.entity);
        for (int i = 0; i < skills.Length; i++)
        {
            ignorePerks.Add(skills[i].Type);
        }

        // Every enum value is looked up. Kept are those in the requested category that the worker
        // doesn't own, that aren't already offered this round, and that aren't in the configured
        // ignore list.
        List<WorkerTrait> availablePerks =  System.Enum.GetValues(typeof(WorkerTrait))
            .Cast<WorkerTrait>()
            .Select(t => WorkerTraits.GetData(t, in traitData))
            .Where(t => t.Category == category && !ignorePerks.Contains(t.Type) && !used.Contains(t.Type) && !GameManager.Config.workers.ignoredTraits.Contains(t.Type))
            .Select(t => t.Type)
            .ToList();

        if(availablePerks.Count <= 0)
        {
            return WorkerTrait.None;
        }

        // we need the random to stay consistent for the entirety of the promotion panel, so don't re-seed it
        int index = random.NextInt(0, availablePerks.Count);
        return availablePerks[index];
    }

    private void RemovePerks()
    {
        selectPerksText.SetActive(false);

        foreach (Transform child in traitsPanel)
        {
            Destroy(child.gameObject);
        }

        traitList.Clear();
    }

    private void UpdateTitle(Worker.SkillType newProfession)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        // Both wages are cast to int before the difference is shown after a "+".
        int originalWage = (int)WorkerWagesManager.GetWage(_worker.skills);
        int newWage = (int)WorkerWagesManager.GetWage(_skills);

        builder.AppendFormat("{0} {1} <color=#7a2b24>(+{2})</color>\n", Localize.GetText("Worker/NewDailyWage"), Localize.FormatCredits(newWage), Localize.FormatCredits(newWage - originalWage));
        builder.Append("\n");
        builder.AppendFormat("{0}{1} {2}\n", Localize.GetText("Worker/NewTitle"), Localize.GetColon(), Worker.GetWorkerTitle(newProfession, _skills[(int)newProfession].value));

        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Worker.State workerState = manager.GetComponentData<Worker.State>(_worker.entity);
        DynamicBuffer<Worker.Skill> mainSkill = manager.GetBuffer<Worker.Skill>(_worker.entity);
        // The mood-penalty entry is picked by the worker's current profession skill, read from the
        // entity before promotion and clamped to the list. A value of 7 with 5 entries uses index
        // 4.
        int skillInd = Mathf.Clamp(mainSkill[(int)workerState.Profession].Value, 0, GameManager.Config.workers.workerMoodPenaltyPerLevel.Count - 1);
        builder.AppendFormat(Localize.GetText("Worker/RoomRatingRequirement"), GameManager.Config.workers.workerMoodPenaltyPerLevel[skillInd]);

        workerTitle.SetText(builder);
    }

    public void OnSkillUpgraded(Worker.SkillType skill, int newValue)
    {
        // Picking the same skill again changes nothing.
        if(_lastChanged == (int)skill)
        {
            return;
        }

        _lastChanged = (int)skill;

        AudioManager.PlayAudio("ui_worker_level_window_choose_point");

        for (int i = 0; i < skillList.Count; i++)
        {
            int index = System.Array.IndexOf(GameConfiguration.WorkerSkillDisplayOrder, (Worker.SkillType)i);
            // The loop index i is the skill type, and `index` finds its display position so the
            // matching element is refreshed. Every skill except the chosen one is restored from
            // the originals, so only one skill differs at a time, and the main flag moves to the
            // chosen skill.
            _skills[i].value = i == (int)skill ? newValue : _worker.skills[i].value;
            _skills[i].main = i == (int)skill ? true : false;
            skillList[index].UpdateValue(i == (int)skill);
        }

        int highestSkill = GetHighest(_skills, out Worker.SkillType highestSkillType);
        // There are three outcomes. A higher maximum means a level up with perks; the same maximum
        // with a different top skill means a new title only; otherwise the level is restored and
        // perks are removed.
        if(highestSkill > _originalSkillLevel)
        {
            // new level
            _newSkillLevel = highestSkill;
            CreatePerks();
            UpdateTitle(skill);
            GameManager.Tutorial.SetBarkGraphicState("CB_05", 3);
        }
        else if(highestSkillType != _originalProfession)
        {
            // new title
            RemovePerks();
            UpdateTitle(skill);
            GameManager.Tutorial.SetBarkGraphicState("CB_05", 3);
        }
        else
        {
            _newSkillLevel = _originalSkillLevel;
            RemovePerks();
            UpdateTitle(_originalProfession);
            GameManager.Tutorial.SetBarkGraphicState("CB_05", 4);
        }

        UpdateApproveButton(CheckApproveButton());
    }

    /// <summary>
    /// Skills are scanned in display order with a strict "&gt;", so on a tie the skill earliest in
    /// display order wins. If every value is 0, the result is 0 with Greasing.
    /// </summary>
    private int GetHighest(List<LedgerWorkerStatsSkills> skills, out Worker.SkillType skill)
    {
        int value = 0;
        skill = Worker.SkillType.Greasing;

        for (int i = 0; i < skills.Count; i++)
        {
            int index = (int)GameConfiguration.WorkerSkillDisplayOrder[i];
            if(skills[index].value > value)
            {
                value = skills[index].value;
                skill = (Worker.SkillType)index;
            }
        }
        return value;
    }

    private void UpdateApproveButton(bool active)
    {
        approveButton.interactable = active;
        // The button's EventTrigger is toggled along with interactable so its pointer events
        // follow the same state.
        approveButton.GetComponent<EventTrigger>().enabled = active;
    }

    private bool CheckApproveButton()
    {
        // Not enough tycoon points blocks approval whatever the skill or perk state.
        if (GameManager.Instance.GetGameState().GetTycoonPoints() < GameManager.Config.workers.workerPromotionTPCost)
        {
            return false;
        }

        // A perk is required only when the level rises. A title-only change can be approved
        // without one.
        if (_newSkillLevel > _originalSkillLevel)
        {
            bool checkTraits = false;
            for (int i = 0; i < traitList.Count; i++)
            {
                if (traitList[i].IsSelected)
                {
                    checkTraits = true;
                }
            }
            if (!checkTraits)
            {
                // only enable if we have a trait selected
                return false;
            }
        }

        return true;
    }

    private void CheckTycoonPoints()
    {
        GameState gameState = GameManager.Instance.GetGameState();
        // The warning shows only when points are below the promotion cost; the text is set either
        // way.
        tycoonPointsText.gameObject.SetActive((gameState.GetTycoonPoints() < GameManager.Config.workers.workerPromotionTPCost));
        tycoonPointsText.SetText(Localize.FormatText("Ledger/NotEnough") + " <sprite name=\"TycoonPoint\">!");
    }

    public void OnCancel()
    {
        Clear();
        gameObject.SetActive(false);

        AudioManager.PlayAudio("ui_worker_level_window_close");
    }

    public void OnApprove()
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Worker.State state = manager.GetComponentData<Worker.State>(_worker.entity);

        // Level stops at maxLevel, but skills, traits and the other changes below still apply.
        if(state.Level < GameManager.Config.workers.maxLevel)
        {
            state.Level++;
        }

        // A new list is made because Clear later empties `_skills` through RemoveSkills.
        _worker.skills = new List<LedgerWorkerStatsSkills>(_skills);

        Entity promotionEvent = GameEvent.Create(new Worker.Promoted() { Worker = _worker.entity });
        // The promotion event gets a snapshot of the skill buffer, copied before SetSkill changes
        // workerSkills below.
        DynamicBuffer<Worker.Skill> originalSkills = manager.AddBuffer<Worker.Skill>(promotionEvent);
        DynamicBuffer<Worker.Skill> workerSkills = manager.GetBuffer<Worker.Skill>(_worker.entity);
        originalSkills.CopyFrom(workerSkills);

        // change the actual skill buffer
        for (int i=0; i<_skills.Count; i++)
        {
            Worker.SetSkill(workerSkills, (Worker.SkillType)i, _worker.skills[i].value);
        }

        for(int i=0; i<traitList.Count; i++)
        {
            if(traitList[i].IsSelected)
            {
                Worker.AddTrait(_worker.entity, traitList[i].GetTrait());
            }
        }

        LedgerWorkerStatsSkills mainSkill = GameManager.UIManager.ledgerPanel.workersPanel.GetMainSkill(_worker.skills);
        state.Profession = mainSkill.type;
        state.ReadyForPromotionSince = 0.0f;
        state.LastPromotionTime = GameManager.Singletons.Get<GameTime>().Time;

        // mood bonus for promotion
        state.Mood += GameManager.Config.workers.workerPromotionMoodIncrease;
        DynamicBuffer<Stats.NPCStatModifier> statModifier = manager.GetBuffer<Stats.NPCStatModifier>(_worker.entity);
        // UnityEngine.Random.Range with ints excludes the maximum, hence the +1. A minimum of 2
        // and maximum of 5 give a value from 2 to 5.
        int temporaryMoodBonus = UnityEngine.Random.Range(GameManager.Config.workers.workerPromotionMinTemporaryMoodBonus, GameManager.Config.workers.workerPromotionMaxTemporaryMoodBonus + 1); // max is exclusive
        statModifier.Add(new Stats.NPCStatModifier() { Type = StatType.MoodChange, Value = temporaryMoodBonus, DecayPerHour = GameManager.Config.workers.workerPromotionTemporaryMoodBonusDecayPerHour, SourceName = "Worker/RecentlyPromoted" });

        // changing value as we need the updated number for this to work
        state.Wage = (int)WorkerWagesManager.GetWage(_skills);

        // `state` is a copy of the component, so the level, profession, timing, mood and wage
        // changes take effect only through this SetComponentData.
        manager.SetComponentData(_worker.entity, state);

        Worker.UpdateSkillValues(_worker.entity, workerSkills);
        GameEvent.Create(new Worker.ProfessionChanged() { Worker = _worker.entity }, true);

        GameState gameState = GameManager.Instance.GetGameState();
        // The cost is deducted from the game state and then written back through SetGameState.
        gameState.ChangeTycoonPoints(-GameManager.Config.workers.workerPromotionTPCost);
        GameManager.Instance.SetGameState(gameState);

        Clear();
        gameObject.SetActive(false);

        AudioManager.PlayAudio("ui_worker_level_window_close");

        GameManager.UIManager.ledgerPanel.workersPanel.RefreshCurrentWorkers(true);

        GameManager.Tutorial.Graphics.RemoveGraphicRect("TB_07A.1", "promotion");
        GameManager.Tutorial.Graphics.RemoveGraphicRect("TB_07B.1", "promotion");
    }

    public void TraitSelectionChanged(LedgerWorkerTraitPromotion selected)
    {
        AudioManager.PlayAudio("ui_worker_level_window_choose_perk");
        for (int i = 0; i < traitList.Count; i++)
        {
            // Only one perk stays selected: the clicked one is selected and every other one is
            // deselected.
            traitList[i].SelectTrait(traitList[i] == (selected) ? true : false);
        }

        UpdateApproveButton(CheckApproveButton());
        GameManager.Tutorial.SetBarkGraphicState("CB_05", 4);
    }

    public void ShowHoverTrait(WorkerTrait trait, Vector2 position)
    {
        hoverTrait.Show(trait, position);
    }

    public void HideHoverTrait()
    {
        hoverTrait.Hide();
    }
}
