/*
 * Builds and shows the goals page of the ledger, which has three pages (fame, service, knowledge)
 * chosen by toggles. Each refresh runs GetGoals: GetGoalValues rebuilds the three data lists from
 * the configured goal assets and the goals manager's statuses, UpdateElements fills rows for the
 * current page, and the reminder toggle is synced to that page's goal path. Initialize must run
 * before the other methods, because it fetches the LedgerElementManager that supplies the current
 * page and the row container. Hover popups come from the ledger panel's popup manager and can be
 * refreshed while pinned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.AddressableAssets;
using static Database;

public class LedgerGoalsPanel : MonoBehaviour, ILedgerPanel
{
    /// <summary>
    /// Rows currently instantiated under the content layout; they are reused in place when the row
    /// count still matches.
    /// </summary>
    private List<LedgerGoalsElement> _listElements = new List<LedgerGoalsElement>();
    private List<LedgerGoalsData> _goalsFame = new List<LedgerGoalsData>();
    private List<LedgerGoalsData> _goalsService = new List<LedgerGoalsData>();
    private List<LedgerGoalsData> _goalsKnowledge = new List<LedgerGoalsData>();

    public List<Toggle> Toggles = new List<Toggle>();

    public AssetReference goalPopupPrefab;
    public Toggle showReminderToggle;
    public ScrollRect scrollRect;
    public LedgerGoalsElement elementPrefab;

    /// <summary>
    /// Number of entries read from each configured goal list, so each of the three config lists
    /// needs at least 13 entries.
    /// </summary>
    private int maximumGoals = 13;
    public bool Initialized { get; private set; }
    public bool IsVisible => gameObject.activeSelf;

    public LedgerElementManager ElementManager { get; private set; }
    public int PageCount { get; private set; }

    public void Initialize()
    {
        Debug.Log("Initialize ledger: goals");

        // Listener wiring and manager setup run only once; later calls only refresh the goals and
        // the tutorial state.
        if (!Initialized)
        {
            for (var i = 0; i < Toggles.Count; i++)
            {
                // Copy of the loop index so each lambda keeps its own page number; capturing i
                // directly would give every listener the final value, Toggles.Count.
                var j = i;
                Toggles[i].onValueChanged.AddListener((value) => { OnPageChange(value, j); });
            }

            InitializeManager();

            Initialized = true;
        }

        GetGoals();
        ChangeManager();
        // Sets two tutorial graphic states to 0, then activates the first of them.
        GameManager.Tutorial.SetBarkGraphicState("TB_15B.2", 0);
        GameManager.Tutorial.SetBarkGraphicState("TB_15B.3", 0);
        GameManager.Tutorial.ActivateTutorial("TB_15B.2");
    }

    public void InitializeManager()
    {
        // Three pages, matching the three goal paths mapped in GetDisplayedGoalPath.
        PageCount = 3;

        // Needs a LedgerElementManager on the same GameObject; its CurrentPage and contentLayout
        // drive every page lookup and row rebuild here.
        ElementManager = GetComponent<LedgerElementManager>();
        ElementManager.Initialize(PageCount);
    }

    public void ChangeManager()
    {
        GameManager.UIManager.ledgerPanel.CurrentManager = ElementManager;
    }

    public void UpdateRoutine()
    {
        GetGoals();
    }

    /// <summary>
    /// Page 0 maps to Fame, 1 to Service and 2 to Knowledge; any other page returns None.
    /// </summary>
    public GoalPath GetDisplayedGoalPath()
    {
        switch (ElementManager.CurrentPage)
        {
            case 0: return GoalPath.Fame;
            case 1: return GoalPath.Service;
            case 2: return GoalPath.Knowledge;
        }

        return GoalPath.None;
    }

    public void UpdateElements(bool recreate = true)
    {
        // Any page other than 0 or 1 shows the knowledge list, even where GetDisplayedGoalPath
        // would return None.
        if (ElementManager.CurrentPage == 0)
        {
            UpdateElements(_goalsFame, recreate);
        }
        else if (ElementManager.CurrentPage == 1)
        {
            UpdateElements(_goalsService, recreate);
        }
        else
        {
            UpdateElements(_goalsKnowledge, recreate);
        }
    }

    private void UpdateElements(List<LedgerGoalsData> goals, bool recreate)
    {
        var odd = true;

        // Rows are rebuilt when forced or when the count differs; otherwise the existing rows are
        // re-initialized in place. GetGoals uses the default recreate = true, so it always
        // rebuilds.
        if (recreate || _listElements.Count != goals.Count)
        {
            // Destroy takes effect at the end of the frame, so the old children still exist while
            // the new ones are added.
            foreach (Transform child in ElementManager.contentLayout)
            {
                Destroy(child.gameObject);
            }

            _listElements.Clear();

            for (var i = 0; i < goals.Count; i++)
            {
                var element = Instantiate(elementPrefab, ElementManager.contentLayout);
                _listElements.Add(element);
            }
        }

        // Striping starts odd, so rows 0, 2 and 4 are odd and rows 1 and 3 are even.
        for (int i = 0; i < goals.Count; i++)
        {
            _listElements[i].Initialize(this, goals[i], odd);
            odd = !odd;
        }
    }

    public void MoveDirection(int direction)
    {
        AudioManager.PlayAudio("ui_page_turn");
        // Normalized position runs from 0 at the bottom to 1 at the top, so a direction of +1
        // moves the view by the full scroll range.
        scrollRect.verticalNormalizedPosition += direction;
    }

    public void GetGoals()
    {
        GetGoalValues();
        UpdateElements();
        var goalPath = GetDisplayedGoalPath();

        // SetIsOnWithoutNotify keeps this sync from firing OnShowReminderToggle and writing the
        // setting back.
        showReminderToggle.SetIsOnWithoutNotify(GameManager.Goals.IsGoalReminderEnabled(goalPath));
    }

    private void GetGoalValues()
    {
        // All three lists are cleared and refilled on every refresh, so each list always holds
        // exactly maximumGoals entries.
        _goalsFame.Clear();
        _goalsService.Clear();
        _goalsKnowledge.Clear();

        for (int i = 0; i < maximumGoals; i++)
        {
            var goal = GetGoalData((GoalAsset)GameManager.Config.goals.fameGoals[i], i, _goalsFame);
            _goalsFame.Add(goal);
        }

        for (int i = 0; i < maximumGoals; i++)
        {
            var goal = GetGoalData((GoalAsset)GameManager.Config.goals.serviceGoals[i], i, _goalsFame);
            _goalsService.Add(goal);
        }

        for (int i = 0; i < maximumGoals; i++)
        {
            var goal = GetGoalData((GoalAsset)GameManager.Config.goals.knowledgeGoals[i], i, _goalsKnowledge);
            _goalsKnowledge.Add(GetGoalData((GoalAsset)GameManager.Config.goals.knowledgeGoals[i], i, _goalsKnowledge));
        }
    }

    private LedgerGoalsData GetGoalData(GoalAsset asset, int index, List<LedgerGoalsData> list)
    {
        var goal = new LedgerGoalsData();
        // The goal is looked up in the static Database by the asset's goalName.
        var databaseGoal = GetItem<Goal>(asset.goalName);

        goal.goal = databaseGoal;
        goal.id = databaseGoal.Id;
        goal.title = databaseGoal.LocalizedName;
        goal.titleKey = "Goals/" + databaseGoal.GoalName + "/Name";
        goal.status = GameManager.Goals.GetGoalStatus(databaseGoal.Id);
        // A status other than these three leaves the description unset.
        if (goal.status == Goal.Status.Locked) goal.description = Localize.GetText("Goals/Locked");
        if (goal.status == Goal.Status.Unlocked) goal.description = Localize.GetText("Goals/Active");
        if (goal.status == Goal.Status.Done) goal.description = Localize.GetText("Goals/Fulfilled");
        // The numeral key comes from the 1-based position, so index 0 gives "UI/List/1".
        goal.numeral = Localize.GetText("UI/List/" + (index + 1).ToString());
        goal.disabled = asset.disabled;

        return goal;
    }

    public void ShowPopup(Goal goal, RectTransform element)
    {
        AudioManager.PlayAudio("ui_hover_text_button_generic", gameObject);
        var popup = GameManager.UIManager.ledgerPanel.popupManager.ShowPopup(goalPopupPrefab, element);

        // The popup manager can return null, and then no tooltip or callback is set.
        if (popup != null)
        {
            string tooltip = GameManager.Goals.GetTooltipText(goal);
            popup.GetComponent<LedgerGoalsHover>().Initialize(tooltip);
            // A pinned popup refreshes through this callback, which looks the goal up again by id.
            popup.GetComponent<PinnablePopup>().UpdateCallback = (p) =>
            {
                UpdatePopup(p, goal.Id);
            };
        }
    }

    public void HidePopup()
    {
        GameManager.UIManager.ledgerPanel.popupManager.HidePopup();
    }

    public void UpdatePopup(PinnablePopup popup, System.Guid goalId)
    {
        // Throttle: the tooltip is rebuilt only once at least 5 seconds have passed since the
        // ledger panel's LastUpdateTime.
        if (Time.time < GameManager.UIManager.ledgerPanel.LastUpdateTime + 5.0f)
        {
            return;
        }

        var goal = GetItem<Goal>(goalId);

        popup.GetComponent<LedgerGoalsHover>().Initialize(GameManager.Goals.GetTooltipText(goal));
    }

    public void OnShowReminderToggle(bool isOn)
    {
        // The reminder setting applies to the goal path of the page shown right now.
        var goalPath = GetDisplayedGoalPath();
        GameManager.Goals.EnableGoalReminders(goalPath, isOn);
    }

    /// <summary>
    /// isOn is the toggle's new state and value is the page index. Turning a toggle off only shows
    /// its target graphic again; turning one on plays a sound, switches the page, refreshes the
    /// goals and hides that graphic.
    /// </summary>
    void OnPageChange(bool isOn, int value)
    {
        if (isOn)
        {
            AudioManager.PlayAudio("ui_ledger_common_button", gameObject);
            ElementManager.ChangePage(value);
            GetGoals();
        }

        Toggles[value].targetGraphic.gameObject.SetActive(!isOn);
    }
}
