/*
 * Drives a two-page ledger list of workers. Page 0 shows workers that exist as entities in the
 * default ECS world, and page 1 shows generated candidates who can be hired. Current workers are
 * re-read from the AssignOrders system's worker query on each refresh. The hireable list lives
 * only in this component, which generates, trims, saves and loads it, and generation tries to
 * cover each configured forced template's main skill. UpdateElements turns whichever list the page
 * manager shows into pooled list elements, optionally filtered by one skill with primary and
 * secondary headers. Hiring spends credits and tycoon points after a confirm dialog and spawns a
 * worker entity from the chosen stats.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

/// <summary>
/// Ledger panel that shows current and hireable workers.
/// </summary>
public class LedgerWorkersPanel : MonoBehaviour, ILedgerPanel, ISaveDataOwner
{
    /// <summary>
    /// Localization keys for every worker name number, filled by GatherNames; _availableNames holds
    /// the same keys in shuffled order.
    /// </summary>
    List<string> _workerNames = new List<string>();
    List<string> _workerTraits = new List<string>();
    List<string> _availableNames = new List<string>();
    List<string> _usedNames = new List<string>();
    List<LedgerWorkersListElement> _listElements = new List<LedgerWorkersListElement>();
    List<LedgerWorkerStats> _currentWorkers = new List<LedgerWorkerStats>();
    List<LedgerWorkerStats> _hireWorkers = new List<LedgerWorkerStats>();
    public List<Toggle> Toggles = new List<Toggle>();
    public List<Toggle> FilterToggles = new List<Toggle>();
    /// <summary>
    /// -1 means no skill filter; otherwise it is the integer value of a Worker.SkillType, which the
    /// sorts and UpdateElements also use directly as an index into each worker's skills list.
    /// </summary>
    int workerFilter = -1;
    List<LedgerWorkerListSeparator> _elementSeparatorList = new List<LedgerWorkerListSeparator>();

    int _currentPage = 0;
    public bool Initialized
    {
        get;
        private set;
    }

    /// <summary>
    /// Time of the last UpdateElements(bool) pass that was not dropped by its 0.1 second throttle.
    /// </summary>
    float _lastRefreshTime;

    public bool IsVisible
    {
        get
        {
            return gameObject.activeSelf;
        }
    }

    public LedgerElementManager ElementManager
    {
        get;
        private set;
    }

    public int PageCount
    {
        get;
        set;
    }

    public AssetReference hoverPopupPrefab;
    public LedgerWorkersListPopup hoverPopup;
    public LedgerWorkerHoverTrait hoverTraits;

    /// <summary>
    /// Separator positions depend on laid-out elements, so the deferred rebuild runs again each
    /// time the panel becomes active.
    /// </summary>
    void OnEnable()
    {
        RebuildSeparators();
    }

    /// <summary>
    /// Can be called repeatedly. One-time setup (listeners, page manager, names, first hire list)
    /// runs only while Initialized is false; choosing the page, resetting filters and refreshing
    /// happen on every call.
    /// </summary>
    public void Initialize()
    {
        Debug.Log("Initialize ledger: workers");

        if (!Initialized)
        {
            // Set first so that InitializeManager and GetName, which call back into Initialize
            // when not initialized, do not recurse.
            Initialized = true;

            for (int j = 0; j < Toggles.Count; j++)
            {
                // Copies the loop counter so each listener captures its own page index rather than
                // the final value of j.
                int index = j;
                Toggles[j].onValueChanged.AddListener(
                    (bool value) =>
                    {
                        OnPageChange(value, index);
                    }
                );
            }

            AddFiltering();

            // Make sure this is already so prior to GenerateHireWorkers.
            InitializeManager();

            GatherNames();

            // Fills the hireable list up to the scenario cap. After a save load, the isLoaded flag
            // turns this call into a no-op so the loaded list is kept.
            GenerateHireWorkers(GameManager.Config.scenario.maxHireableWorkers, true);
            GenerateForcedWorkers();
        }

        ChangeManager();

        // Always show current workers, but base this on existing.
        if (TutorialManager.TutorialActive)
        {
            Toggles[0].isOn = true;
            ElementManager.ChangePage(0);
        }

        else
        {
            // Outside the tutorial, a company with nobody employed opens on the hire page instead.
            if (_currentWorkers.Count == 0)
            {
                Toggles[1].isOn = true;
            }

            else
            {
                Toggles[0].isOn = true;
            }

            // Clearing the filter toggles fires their onValueChanged; this flag makes
            // OnFilterWorkers ignore those calls while workerFilter is reset directly.
            _ignoreFilterChanges = true;

            workerFilter = -1;

            for (int i = 0, iMax = FilterToggles.Count; i < iMax; i++)
            {
                FilterToggles[i].isOn = false;
            }

            _ignoreFilterChanges = false;
        }

        RefreshCurrentWorkers();
        UpdateTooltips();

        // must sort hire workers after all initializations
        if (GameManager.Tutorial.IsTutorialEnabled())
        {
            // TutorialSort orders candidates by the value at skills index 1, highest first.
            _hireWorkers.Sort(TutorialSort);
        }

        // Bark graphic state 1 goes with the current-workers page and state 2 with the hire page,
        // the same mapping OnPageChange uses.
        GameManager.Tutorial.SetBarkGraphicState("TB_01.5", ElementManager.CurrentPage == 0 ? 1 : 2);
        if (ElementManager.CurrentPage == 0)
        { GameManager.Tutorial.SetBarkGraphicState("TB_06A.1", 1); }
        else if (ElementManager.CurrentPage == 1)
        { GameManager.Tutorial.SetBarkGraphicState("TB_06A.1", 2); }

        // Does its work only once until Reset clears the startup flag.
        StartupWorkers();
    }//Initialize

    /// <summary>
    /// The page count is fixed at two: 0 for current workers and 1 for hireable ones.
    /// UpdateElements later reads CurrentPage from the manager set here.
    /// </summary>
    public void InitializeManager()
    {
        if (!Initialized)
        {
            Initialize();
        }

        PageCount = 2;
        ElementManager = GetComponent<LedgerElementManager>();
        ElementManager.Initialize(PageCount, 0);
    }//InitializeManager

    public void ChangeManager()
    {
        if (!Initialized)
        {
            Initialize();
        }

        // Routes the shared ledger panel's paging to this panel's manager.
        GameManager.UIManager.ledgerPanel.CurrentManager = ElementManager;
    }//ChangeManager

    /// <summary>
    /// Builds keys with the number padded to three digits. For example, 7 gives "Worker/Name/007",
    /// 42 gives "Worker/Name/042" and 100 gives "Worker/Name/100". Numbers run from 1 to the
    /// configured count inclusive.
    /// </summary>
    void GatherNames()
    {
        int count = GameManager.Config.workers.workerGeneration.LocalizedWorkerNameCount;
        for (int i = 1, iMax = count + 1; i < iMax; i++)
        {
            if (i < 10)
            {
                _workerNames.Add("Worker/Name/00" + i);
            }

            else if (i > 99)
            {
                _workerNames.Add("Worker/Name/" + i);
            }

            else
            {
                _workerNames.Add("Worker/Name/0" + i);
            }
        }

        _availableNames.AddRange(_workerNames);
        RandomizeList(_availableNames);
    }//GatherNames

    void FixList(List<string> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            list[i] = list[i].Replace("\r", "");
            list[i] = list[i].Replace("\n", "");
        }
    }//FixList

    /// <summary>
    /// In-place Fisher–Yates shuffle. Element i is swapped with a random index in [i, Count-1],
    /// because the integer Random.Range excludes its upper bound.
    /// </summary>
    void RandomizeList(List<string> list)
    {
        for (int i = 0, iMax = list.Count; i < iMax; i++)
        {
            string value = list[i];
            int randomIndex = Random.Range(i, list.Count);

            list[i] = list[randomIndex];
            list[randomIndex] = value;
        }
    }//RandomizeList

    /// <summary>
    /// Picks a random key from the shuffled pool, excluding names already held by current or
    /// hireable workers. When every name is taken it falls back to any available name, so
    /// duplicates become possible. An uninitialized panel initializes and refreshes first.
    /// </summary>
    public string GetName()
    {
        if (!Initialized)
        {
            Initialize();
            RefreshCurrentWorkers(true);
        }

        if (_workerNames.Count == 0)
        {
            GatherNames();
        }

        //Return a random name, but try to not duplicate them on the clerk list.
        List<string> results = new List<string>();
        results.AddRange(_availableNames);
        for (int i = 0, iMax = _currentWorkers.Count; i < iMax; i++)
        {
            if (results.Contains(_currentWorkers[i].name))
            {
                results.Remove(_currentWorkers[i].name);
            }
        }
        for (int i = 0, iMax = _hireWorkers.Count; i < iMax; i++)
        {
            if (results.Contains(_hireWorkers[i].name))
            {
                results.Remove(_hireWorkers[i].name);
            }
        }

        if (results.Count == 0)
        {
            return _availableNames[Random.Range(0, _availableNames.Count)];
        }

        return results[Random.Range(0, results.Count)];
    }//GetName

    /// <summary>
    /// Refreshes the "current" worker list based on the current worker entities that exist in the world.
    /// </summary>
    public void RefreshCurrentWorkers(bool recreate = true)
    {
        GetCurrentWorkers();
        UpdateElements(recreate);
    }//RefreshCurrentWorkers

    /// <summary>
    /// Rebuilds _currentWorkers from the entities matched by the AssignOrders worker query. It then
    /// sorts them by name, or by FilterSort while a filter is active, and disposes the persistent
    /// native array at the end.
    /// </summary>
    void GetCurrentWorkers()
    {
        _currentWorkers.Clear();

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery workerQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
        var workerArray = workerQuery.ToEntityArray(Unity.Collections.Allocator.Persistent);

        for (int i = 0, iMax = workerArray.Length; i < iMax; i++)
        {            
            _currentWorkers.Add(new LedgerWorkerStats(workerArray[i]));
        }

        if (workerFilter == -1)
        {
            _currentWorkers.Sort(NormalSort);
        }
        else
        {
            _currentWorkers.Sort(FilterSort);
        }

        workerArray.Dispose();
    }//GetCurrentWorkers

    /// <summary>
    /// Grows the hire list only while it is below the scenario cap. WorkerHireAvailability acts as
    /// a percentage bonus: amount 4 with a modifier of 50 gives round(4 × 0.5) = 2 extra, so 6 are
    /// requested. Mathf.RoundToInt rounds halves to even, so 1 × 0.5 adds nothing. The forced check
    /// runs either way.
    /// </summary>
    public void AddWorkers(int amount)
    { 
        if (_hireWorkers.Count < GameManager.Config.scenario.maxHireableWorkers)
        {
            float hireAvailability = Stats.GetGlobalModifier(GlobalModifierType.WorkerHireAvailability) / 100f;
            int hiringBonus = Mathf.RoundToInt(amount * hireAvailability);
            GenerateHireWorkers(amount + hiringBonus, false);
        }

        GenerateForcedWorkers();
    }//AddWorkers

    /// <summary>
    /// Drops up to amount candidates from the end of the hire list; an empty list removes nothing
    /// and logs a warning. Afterwards any missing forced skill is re-added, which can refill part
    /// of what was removed.
    /// </summary>
    public void RemoveWorkers(int amount)
    {
        int removeCount = 0;
        string removeNames = "";

        for (int i = 0; i < amount; i++)
        {
            if (_hireWorkers.Count > 0)
            {
                removeCount++;

                if (removeNames.Length > 0)
                {
                    removeNames += ", ";
                }
                removeNames += _hireWorkers[_hireWorkers.Count - 1].name;

                _hireWorkers.RemoveAt(_hireWorkers.Count - 1);
            }
        }

        if (removeCount > 0)
        {
            Debug.Log("Removed " + removeCount + " hireable workers (" + removeNames + ")");
        }
        else
        {
            Debug.LogWarning("Didn't remove any hireable workers, that shouldn't happen.");
        }

        // Force hires probably isn't necessary right now due to a lack of hire exclusive professions, but it can be useful later on if this changes.
        GenerateForcedWorkers();
    }//RemoveWorkers

    /// <summary>
    /// The first call after a save load only clears isLoaded and returns, leaving the loaded list
    /// untouched. Otherwise, forced templates whose main skill no current worker holds are inserted
    /// first, each using up one of amount. The rest become randomly named workers while the list
    /// stays under the cap.
    /// </summary>
    void GenerateHireWorkers(int amount, bool forceAlchemist = false)
    {
        if (isLoaded)
        {
            isLoaded = false;
            return;
        }

        int addedCount = 0;
        string addedNames = "";

        List<LedgerWorkerStats> countList = new List<LedgerWorkerStats>();

        // We want a deep copy, but we already have our shiny constructor that does exactly that.
        for (int i = 0, iMax = GameManager.Config.workers.workerGeneration.forced.Count; i < iMax; i++)
        {
            countList.Add(new LedgerWorkerStats(GameManager.Config.workers.workerGeneration.forced[i]));
        }

        // Make sure it isn't one we already have.
        GetCurrentWorkers();
        // Each current worker cancels at most one template with the same main skill type. For
        // example, templates with main skills A, B and C against current workers A and A leave B
        // and C, because the second A finds nothing left to remove.
        for (int g = 0, gMax = _currentWorkers.Count; g < gMax; g++)
        {
            int removeIndex = -1;
            Worker.SkillType type1 = GetMainSkill(_currentWorkers[g].skills).type;
            for (int h = 0, hMax = countList.Count; h < hMax; h++)
            {
                Worker.SkillType type2 = GetMainSkill(countList[h].skills).type;

                if (type1 == type2)
                {
                    removeIndex = h;
                    break;
                }
            }

            if (removeIndex > -1)
            {
                countList.RemoveAt(removeIndex);
            }
        }

        // Add all forced that we don't already have.
        for (int i = 0, iMax = countList.Count; i < iMax; i++)
        {
            // Forced templates are added even when the list is already at the cap. amount can drop
            // below zero, which simply skips the random loop; with 2 templates left and amount 5,
            // 3 random slots remain.
            addedCount++;
            amount--;
            _hireWorkers.Insert(0, countList[i]);
        }

        // Add any remaining randoms.
        for (int i = 0; i < amount; i++)
        {
            // The cap is checked against the whole list, including the forced inserts.
            if (_hireWorkers.Count < GameManager.Config.scenario.maxHireableWorkers)
            {
                string name = GetName();

                if (addedNames.Length > 0)
                {
                    addedNames += ", ";
                }
                addedNames += name;

                _hireWorkers.Insert(0, new LedgerWorkerStats(name));
                addedCount++;
            }
        }

        // Restores name order, since all inserts went to the front.
        _hireWorkers.Sort(NormalSort);

        // Before Initialize has run (for example from ReadSaveData), ElementManager may not be
        // set, so the UI refresh is skipped.
        if (Initialized)
        {
            UpdateElements(true);
        }
    }//GenerateHireWorkers

    /// <summary>
    /// Unlike GenerateHireWorkers, this checks both current and hireable workers, appends templates
    /// at the end without sorting, and ignores the cap. The list UI is rebuilt only if something
    /// was added.
    /// </summary>
    void GenerateForcedWorkers()
    { 
        GetCurrentWorkers();
        bool add = false;

        // Add any remaining forced hirables.
        for (int i = 0, iMax = GameManager.Config.workers.workerGeneration.forced.Count; i < iMax; i++)
        {
            LedgerWorkerStats forced = new LedgerWorkerStats(GameManager.Config.workers.workerGeneration.forced[i]);

            if (!WorkerSkillFound(_currentWorkers, forced) && !WorkerSkillFound(_hireWorkers, forced))
            {
                _hireWorkers.Add(forced);

                add = true;
            }
        }

        if (Initialized && add)
        {
            UpdateElements(true);
        }
    }//GenerateForcedWorkers

    /// <summary>
    /// Matches on main skill type only, as chosen by GetMainSkill; an empty list gives false.
    /// </summary>
    bool WorkerSkillFound(List<LedgerWorkerStats> list, LedgerWorkerStats template)
    {
        for (int i = 0, iMax = list.Count; i < iMax; i++)
        {
            Worker.SkillType type1 = GetMainSkill(list[i].skills).type;
            Worker.SkillType type2 = GetMainSkill(template.skills).type;

            if (type1 == type2)
            {
                return true;
            }
        }

        return false;
    }//WorkerSkillFound

    /// <summary>
    /// A one-shot top-up guarded by startup. For each forced template whose main skill type no
    /// hireable worker has, it adds one worker built from a fresh random name rather than from the
    /// template itself. It then sorts by name and refreshes the list.
    /// </summary>
    void StartupWorkers()
    {
        if (!startup)
        {
            string addedNames = "";
            int addedCount = 0;

            List<LedgerWorkerStats> countList = new List<LedgerWorkerStats>();

            // We want a deep copy, but we already have our shiny constructor that does exactly that.
            for (int i = 0, iMax = GameManager.Config.workers.workerGeneration.forced.Count; i < iMax; i++)
            {
                countList.Add(new LedgerWorkerStats(GameManager.Config.workers.workerGeneration.forced[i]));
            }

            // Make sure it isn't one we already have.
            for (int h = 0, hMax = _hireWorkers.Count; h < hMax; h++)
            {
                int removeIndex = -1;
                Worker.SkillType type1 = GetMainSkill(_hireWorkers[h].skills).type;
                for (int i = 0, iMax = countList.Count; i < iMax; i++)
                {
                    Worker.SkillType type2 = GetMainSkill(countList[i].skills).type;

                    if (type1 == type2)
                    {
                        removeIndex = i;
                        break;
                    }
                }

                if (removeIndex > -1)
                {
                    countList.RemoveAt(removeIndex);
                }
            }

            // Add all forced that we don't already have.
            for (int i = 0, iMax = countList.Count; i < iMax; i++)
            {
                string name = GetName();

                if (addedNames.Length > 0)
                {
                    addedNames += ", ";
                }
                addedNames += name;

                addedCount++;
                _hireWorkers.Insert(0, new LedgerWorkerStats(name));
            }

            _hireWorkers.Sort(NormalSort);

            if (addedCount > 0)
            {
                Debug.Log("Startup generation added " + addedCount + " new hireable workers (" + addedNames + ")");
            }

            // Passing false still recreates the elements if their count no longer matches the
            // list.
            UpdateElements(false);
            startup = true;
        }
    }//StartupWorkers

    bool startup;

    /// <summary>
    /// Periodic refresh; recreate is false, so existing pooled elements are reused while the
    /// visible count is unchanged.
    /// </summary>
    public void UpdateRoutine()
    {
        RefreshCurrentWorkers(false);  
    }//UpdateRoutine

    /// <summary>
    /// A call within 0.1 seconds of the last accepted one returns at once, including recreate
    /// requests. Page 0 draws current workers and any other page draws the hire list. The tutorial
    /// clerk highlight is removed before redrawing, and tutorial graphics are updated afterwards.
    /// </summary>
    public void UpdateElements(bool recreate = false)
    {
        if (Time.time < (_lastRefreshTime + 0.1f))
        {
            return;
        }

        _lastRefreshTime = Time.time;

        GameManager.Tutorial.Graphics.RemoveGraphicRect("TB_01.5", "clerk");

        if (Initialized)
        {
            if (ElementManager.CurrentPage == 0)
            {
                UpdateElements(_currentWorkers, true, recreate);
            }
            else
            {
                UpdateElements(_hireWorkers, false, recreate);
            }
        }        

        GameManager.Tutorial.Graphics.UpdateGraphics();
    }//UpdateElements

    /// <summary>
    /// With a filter active, only the first count entries are drawn, where count is how many
    /// workers have a positive value in the filtered skill; this relies on FilterSort having
    /// ordered the list. A full rebuild happens when asked or when the element count changed:
    /// elements go back to the pool and separator headers are destroyed.
    /// </summary>
    void UpdateElements(List<LedgerWorkerStats> workers, bool current, bool recreate)
    {
        bool heightUpdate = true;
        int count = workerFilter == -1 ? workers.Count : workers.Count(w => w.skills[workerFilter].value > 0);

        if (recreate || _listElements.Count != count)
        {
            recreate = true;

            for (int i = 0, iMax = _listElements.Count; i < iMax; i++)
            {
                ObjectPool.FreeObject(_listElements[i].gameObject);
            }

            _listElements.Clear();
            for (int i = 0, iMax = _elementSeparatorList.Count; i < iMax; i++)
            {
                Destroy(_elementSeparatorList[i].gameObject);
            }

            _elementSeparatorList.Clear();

            for (int i = 0, iMax = workers.Count; i < iMax; i++)
            {
                if (i < count)
                {
                    LedgerWorkersListElement newElement = ObjectPool.GetObject(elementPrefab).GetComponent<LedgerWorkersListElement>();
                    newElement.transform.SetParent(ElementManager.contentLayout, false);
                    _listElements.Add(newElement);
                }
            }
        }

        for (int i = 0, iMax = workers.Count; i < iMax; i++)
        {
            if (i < count)
            {
                _listElements[i]?.Initialize(this, workers[i], current ? WorkerListElementType.current : WorkerListElementType.hire, GameManager.UIManager.ledgerPanel.gameObject, heightUpdate);
                // Alternates the final argument true, false, true… down the list.
                heightUpdate = !heightUpdate;
            }
        }

        // Without a filter, separators after the first are destroyed and the method returns
        // without rebuilding them.
        if (workerFilter == -1)
        {
            for (int i = _elementSeparatorList.Count - 1; i > 0; i--)
            {
                Destroy(_elementSeparatorList[i].gameObject);
                _elementSeparatorList.RemoveAt(i);
            }

            return;
        }
        else
        {
            if (recreate)
            {
                // Counts filtered-skill entries flagged main versus not, among the drawn workers,
                // to decide which headers are needed.
                int primaryCount = 0;
                int secondaryCount = 0;

                for (int i = 0, iMax = workers.Count; i < iMax; i++)
                {
                    if (i < count)
                    {
                        for (int j = 0, jMax = workers[i].skills.Count; j < jMax; j++)
                        {
                            if ((int)workers[i].skills[j].type == workerFilter)
                            {
                                if (workers[i].skills[j].main)
                                {
                                    primaryCount++;
                                }
                                else
                                {
                                    secondaryCount++;
                                }
                            }
                        }
                    }
                }

                if (primaryCount > 0)
                {
                    LedgerWorkerListSeparator primary = Instantiate(elementSeparator, ElementManager.contentLayout);
                    primary.Initialize(Worker.GetWorkerSkillText((Worker.SkillType)workerFilter) + ": " + Localize.GetText("Ledger/Workers/PrimarySkill"), 0);
                    _elementSeparatorList.Add(primary);
                }

                if (secondaryCount > 0)
                {
                    LedgerWorkerListSeparator secondary = Instantiate(elementSeparator, ElementManager.contentLayout);
                    // The secondary header's index skips the primary header and its rows. With 3
                    // primary workers it goes at 4; with none it goes at 0.
                    secondary.Initialize(Worker.GetWorkerSkillText((Worker.SkillType)workerFilter) + ": " + Localize.GetText("Ledger/Workers/SecondarySkill"), primaryCount == 0 ? 0 : primaryCount + 1);
                    _elementSeparatorList.Add(secondary);
                }
            }
        }

        // Must run after the separators exist, because the deferred rebuild only positions those
        // already in _elementSeparatorList.
        RebuildSeparators(); //Needs to happen after the right amount exists.
    }//UpdateElements

    /// <summary>
    /// StartCoroutine needs an active object, so nothing happens while the panel is hidden;
    /// OnEnable calls this again later.
    /// </summary>
    void RebuildSeparators()
    {
        if (gameObject.activeSelf && gameObject.activeInHierarchy)
        {
            StartCoroutine(Rebuild());
        }
    }//RebuildSeparators

    IEnumerator Rebuild()
    {
        // Waits until the end of the frame so newly parented list elements are in place before
        // separators take their indices and the content layout is rebuilt.
        yield return new WaitForEndOfFrame();

        for (int i = 0, iMax = _elementSeparatorList.Count; i < iMax; i++)
        {
            _elementSeparatorList[i].SetIndex();
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(ElementManager.contentLayout.GetComponent<RectTransform>());
    }//Rebuild

    /// <summary>
    /// Adds direction to the normalized vertical scroll, where 1 is the top and 0 the bottom, so ±1
    /// moves a full scroll range.
    /// </summary>
    public void MoveDirection(int direction)
    {
        AudioManager.PlayAudio("ui_page_turn");
        scrollRect.verticalNormalizedPosition += direction;
    }//MoveDirection

    /// <summary>
    /// Checks credits against the wage truncated to an int, then tycoon points, and each failure
    /// shows a one-button notice. The game is paused while any of these dialogs is open. It is
    /// resumed by the notice's callback, or by OnConfirmDialogHire on the confirm path.
    /// </summary>
    public void HireWorker(LedgerWorkerStats stats, LedgerWorkersListElement element)
    {
        GameState state = GameManager.Instance.GetGameState();
        if (!state.HasEnoughCredits((int)stats.values.wage))
        {
            GameTimeSystem timeSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
            timeSystem.PauseGame(true);

            GameManager.UIManager.ShowConfirmDialog(stats.name, Localize.FormatText("UI/OutOfMoney"), Localize.GetText("UI/Ok"), null,
            (ConfirmDialogResult result) =>
            {
                timeSystem.Resume();
            },
            false);
        }

        else if (state.GetTycoonPoints() < stats.values.tycoonPoints)
        {
            GameTimeSystem timeSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
            timeSystem.PauseGame(true);
            GameManager.UIManager.ShowConfirmDialog(stats.name, Localize.FormatText("Ledger/NotEnough") + " <sprite name=\"TycoonPoint\">",
                Localize.GetText("UI/Ok"), null,
                (ConfirmDialogResult result) =>
                {
                    timeSystem.Resume();
                }, false);
        }

        else
        {
            World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);

            GameManager.UIManager.ShowConfirmDialog(Localize.FormatText("Ledger/HireWorker", stats.name),
                Localize.FormatText("Ledger/HireWorkerDetails", Mathf.RoundToInt(stats.values.wage), stats.values.tycoonPoints),
                Localize.GetText("UI/Ok"), Localize.GetText("UI/Cancel"),
                (ConfirmDialogResult result) =>
                {
                    OnConfirmDialogHire(result, stats, element);
                },
                false);
        }
    }//HireWorker

    /// <summary>
    /// Resumes time before looking at the result, so both Cancel and Ok unpause. On Ok it pays the
    /// rounded wage and the tycoon points, and writes the state back with SetGameState. It then
    /// spawns the worker entity and copies skills, traits, wage, profession and stamina onto it.
    /// </summary>
    void OnConfirmDialogHire(ConfirmDialogResult result, LedgerWorkerStats stats, LedgerWorkersListElement element)
    {
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();

        if (result == ConfirmDialogResult.Cancel)
        {
            AudioManager.PlayAudio("ui_ledger_close", gameObject);
        }

        else if (result == ConfirmDialogResult.Ok)
        {
            GameState state = GameManager.Instance.GetGameState();
            state.ChangeCredits(Mathf.RoundToInt(-stats.values.wage));
            state.ChangeTycoonPoints(-stats.values.tycoonPoints);
            GameManager.Instance.SetGameState(state);

            AudioManager.PlayAudio("ui_wholesalers_order_signed", gameObject);

            EntityQuery roomQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().roomQuery;
            Unity.Collections.NativeArray<Room> rooms = roomQuery.ToComponentDataArray<Room>(Unity.Collections.Allocator.TempJob);
            Vector3Int floorPos;

            if (rooms.Length > 0)
            {
                // Picks a random room, with x between one in from its xMin and two in from its
                // xMax, and y one above its yMin. Without rooms, x falls in -5..4 on row 0.
                int index = Random.Range(0, rooms.Length);
                floorPos = new Vector3Int((int)Random.Range(rooms[index].Bounds.xMin + 1, rooms[index].Bounds.xMax - 2), rooms[index].Bounds.yMin + 1, 0);
            }

            else
            {
                floorPos = new Vector3Int(Random.Range(-5, 5), 0, 0);
            }

            // The TempJob room array is released here, before the spawn.
            rooms.Dispose();

            Entity worker = Worker.InstantiateWorker("Worker_Greaser", House.TileFloorToWorld(floorPos) + new Vector3(0.0f, 0.0f, -0.5f), stats.name, stats.skinName, stats.profession);

            for (int i = 0, iMax = stats.skills.Count; i < iMax; i++)
            {
                Worker.SetSkill(worker, stats.skills[i].type, stats.skills[i].value);
            }

            for (int i = 0, iMax = stats.traits.Count; i < iMax; i++)
            {
                Worker.AddTrait(worker, stats.traits[i]);
            }

            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            Worker.State workerState = entityManager.GetComponentData<Worker.State>(worker);
            workerState.Wage = Mathf.RoundToInt(stats.values.wage);
            // The profession stored on the entity is the main skill from GetMainSkill, not the
            // stats' profession passed to InstantiateWorker.
            workerState.Profession = GetMainSkill(stats.skills).type;

            entityManager.SetComponentData(worker, workerState);

            NPC.Stamina workerStamina = entityManager.GetComponentData<NPC.Stamina>(worker);
            workerStamina.CurrentStamina = stats.values.staminaCurrent;
            workerStamina.MaxStamina = stats.values.staminaFull;
            // UnmodifiedMaxStamina also starts at the full value.
            workerStamina.UnmodifiedMaxStamina = stats.values.staminaFull;
            entityManager.SetComponentData(worker, workerStamina);

            element.Clear();
            // Removed by reference; the list element was cleared just before, and the list is
            // rebuilt next.
            _hireWorkers.Remove(stats);
            UpdateElements(true);

            GameEvent.Create<WorkerHired>(new WorkerHired() { Worker = worker }, false);
            GameEvent.Create<Worker.ProfessionChanged>(new Worker.ProfessionChanged() { Worker = worker }, true);

            // Tutorial staff
            if (GameManager.Tutorial.IsTutorialEnabled())
            {
                GetCurrentWorkers();
                // Advances the tutorial to TB_01.6 only when some current worker has a positive
                // Sales value while bark TB_01.5 is active.
                if (CheckProfessionExists(Worker.SkillType.Sales) && GameManager.Tutorial.CurrentBark.bark.id == "TB_01.5")
                {
                    GameManager.Tutorial.FocusOnRegister();
                    GameManager.Tutorial.ActivateTutorial("TB_01.6");
                }

                if (GameManager.Tutorial.CurrentBark.bark.id == "TB_06A.1")
                {
                    GameManager.UIManager.ledgerPanel.Hide();
                    GameManager.Tutorial.ForceActivateModule("TM_06B");
                }
            }
        }
    }//OnConfirmDialogHire

    void OnConfirmDialogRooms(ConfirmDialogResult result)
    {
    }//OnConfirmDialogRooms

    /// <summary>
    /// Shows a two-button confirm; the worker entity is dismissed only on Ok.
    /// </summary>
    public void DismissWorker(LedgerWorkerStats worker)
    {
        GameManager.UIManager.ShowConfirmDialog(Localize.FormatText("Ledger/DismissWorker", worker.name),
            Localize.FormatText("Ledger/DismissWorkerDetails", worker.name) + "\n <color=#7a2b24>" + Localize.GetText("UI/NoUndo") + "</color>",
            Localize.GetText("UI/Ok"), Localize.GetText("UI/Cancel"),
            (ConfirmDialogResult result) =>
            {
                OnConfirmDialogDismiss(result, worker);
            },
            false);
    }//DismissWorker

    void OnConfirmDialogDismiss(ConfirmDialogResult result, LedgerWorkerStats worker)
    {
        if (result == ConfirmDialogResult.Cancel)
        {
        }

        else if (result == ConfirmDialogResult.Ok)
        {
            // Stats with a Null entity are skipped.
            if (worker.entity != Entity.Null)
            {
                Worker.DismissWorker(worker.entity);
            }
        }

        // Runs on Cancel as well, so the list refreshes either way.
        RefreshCurrentWorkers();
    }//OnConfirmDialogDismiss

    /// <summary>
    /// value is the toggle's page index captured in Initialize. Only a toggle turning on changes
    /// the page, but both on and off update that toggle's targetGraphic, shown while off and hidden
    /// while on.
    /// </summary>
    void OnPageChange(bool isOn, int value)
    {
        if (isOn)
        {
            AudioManager.PlayAudio("ui_ledger_common_button", gameObject);
            ElementManager.ChangePage(value);
        }

        Toggles[value].targetGraphic.gameObject.SetActive(!isOn);

        if (ElementManager.CurrentPage == 0)
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_01.5", 1);
            GameManager.Tutorial.SetBarkGraphicState("TB_06A.1", 1);
        }
        else if (ElementManager.CurrentPage == 1)
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_01.5", 2);
            GameManager.Tutorial.SetBarkGraphicState("TB_06A.1", 2);
        }
    }//OnPageChange

    public void ShowHoverPopup(LedgerWorkerStats stats, LedgerWorkersListElement element)
    {
        GameObject newPopup = GameManager.UIManager.ledgerPanel.popupManager.ShowPopup(hoverPopupPrefab, element.transform as RectTransform);

        if (newPopup != null)
        {
            // The popup type comes from which page toggle is on, not from the element.
            WorkerListElementType type = Toggles[0].isOn ? WorkerListElementType.current : WorkerListElementType.hire;
            newPopup.GetComponentInChildren<WorkerListPinnablePopup>().Initialize(stats, type);
            // The callback keeps the hovered worker's entity so a pinned popup can follow that
            // worker.
            newPopup.GetComponent<PinnablePopup>().UpdateCallback = (PinnablePopup p) => { UpdatePopup(p, stats.entity); };
        }
    }//ShowHoverPopup

    public void HideHoverPopup()
    {
        GameManager.UIManager.ledgerPanel.popupManager.HidePopup(false);
    }//HideHoverPopup

    /// <summary>
    /// Unpins when the entity no longer exists or carries Worker.Dismissed. Otherwise it refreshes
    /// only once 5 seconds have passed since the ledger panel's LastUpdateTime, redrawing the
    /// popup's own list element as a current worker.
    /// </summary>
    public void UpdatePopup(PinnablePopup popup, Entity worker)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (!entityManager.Exists(worker) || entityManager.HasComponent<Worker.Dismissed>(worker))
        {
            popup.SetPinned(false);
        }
        else
        {
            if (Time.time < GameManager.UIManager.ledgerPanel.LastUpdateTime + 5)
            { return; }

            WorkerListPinnablePopup wPopup = popup.GetComponent<WorkerListPinnablePopup>();
            wPopup.popup.UpdateContents();
            wPopup.listElement.Initialize(null, wPopup.popup.Stats, WorkerListElementType.current, null, false);
        }
    }//UpdatePopup

    public void ShowHoverTrait(WorkerTrait trait, Vector3 position)
    {
        hoverTraits.Show(trait, position);
    }//ShowHoverTrait

    public void HideHoverTrait()
    {
        hoverTraits.Hide();
    }//HideHoverTrait

    /// <summary>
    /// Filter toggle i stands for GameConfiguration.WorkerSkillDisplayOrder[i]. The skill is copied
    /// to a local so each listener keeps its own value.
    /// </summary>
    void AddFiltering()
    {
        for (int i = 0; i < FilterToggles.Count; i++)
        {
            Worker.SkillType skill = GameConfiguration.WorkerSkillDisplayOrder[i];
            FilterToggles[i].onValueChanged.AddListener(
                (bool value) =>
                {
                    OnFilterWorkers(value, skill);
                }
            );
        }
    }//AddFiltering

    /// <summary>
    /// Uses the same index-to-skill mapping as AddFiltering and skips toggles without a Tooltip or
    /// skills with an empty key. The body text is looked up under the key plus "/Tootip".
    /// </summary>
    void UpdateTooltips()
    {
        for (int i = 0; i < FilterToggles.Count; i++)
        {
            Worker.SkillType skill = GameConfiguration.WorkerSkillDisplayOrder[i];
            Tooltip t = FilterToggles[i].GetComponent<Tooltip>();

            if (t != null)
            {
                string key = Worker.GetWorkerSkillKey(skill);
                if (key != "")
                {
                    t.SetText("<size=125%>" + Localize.GetText(key) + "</size>\n" + Localize.GetText(key + "/Tootip"), "");
                }
            }
        }
    }//UpdateTooltips

    /// <summary>
    /// True while Initialize resets the filter toggles, so their change events are ignored.
    /// </summary>
    bool _ignoreFilterChanges;

    /// <summary>
    /// Turning on the toggle for the active filter clears it, and any other skill becomes the new
    /// filter. Turning a toggle off clears the filter only when every filter toggle is off, so one
    /// switched off while another is on keeps the filter. Both lists are re-sorted to match.
    /// </summary>
    public void OnFilterWorkers(bool isOn, Worker.SkillType skill)
    {
        if (_ignoreFilterChanges)
        { return; }

        if (isOn)
        {
            if (workerFilter == (int)skill)
            {
                workerFilter = -1;

                _currentWorkers.Sort(NormalSort);
                _hireWorkers.Sort(NormalSort);
            }

            else
            {
                workerFilter = (int)skill;

                _currentWorkers.Sort(FilterSort);
                _hireWorkers.Sort(FilterSort);
            }
        }

        // Prevent all filters from being turned off without another being turned on.
        else
        {
            int count = 0;
            for (int i = 0, iMax = FilterToggles.Count; i < iMax; i++)
            {
                if (FilterToggles[i].isOn == false)
                {
                    count++;
                }
            }

            if (count >= FilterToggles.Count)
            {
                workerFilter = -1;

                _currentWorkers.Sort(NormalSort);
                _hireWorkers.Sort(NormalSort);
            }
        }

        RefreshCurrentWorkers();
        UpdateElements(true);
    }//OnFilterWorkers

    /// <summary>
    /// Orders by name with string.CompareTo. List.Sort is unstable, so equal names keep no
    /// guaranteed order.
    /// </summary>
    int NormalSort(LedgerWorkerStats a, LedgerWorkerStats b)
    {
        return a.name.CompareTo(b.name);
    }//NormalSort

    /// <summary>
    /// The parameters arrive in reversed order, which makes the result descending. Workers whose
    /// filtered skill is main come first, then higher values in that skill, then names in reverse
    /// order. Skills are indexed by the filter's skill-type number.
    /// </summary>
    int FilterSort(LedgerWorkerStats b, LedgerWorkerStats a)
    {
        int compare = a.skills[workerFilter].main.CompareTo(b.skills[workerFilter].main);

        if (compare != 0)
        {
            return compare;
        }
        else
        {
            if (a.skills[workerFilter].value == b.skills[workerFilter].value)
            {
                return NormalSort(a, b);
            }
            else
            {
                return a.skills[workerFilter].value.CompareTo(b.skills[workerFilter].value);
            }
        }
    }//FilterSort

    /// <summary>
    /// Uses the same reversed-parameter pattern on the value at skills index 1: highest first, ties
    /// by reverse name.
    /// </summary>
    int TutorialSort(LedgerWorkerStats b, LedgerWorkerStats a)
    {
        if (a.skills[1].value == b.skills[1].value)
        {
            return NormalSort(a, b);
        }
        else
        {
            return a.skills[1].value.CompareTo(b.skills[1].value);
        }
    }//TutorialSort

    /// <summary>
    /// The highest skill value wins, and ties go to the type with the lowest number in
    /// MainWorkerSkillPriorities. For example, values 3 and 3 with priorities 2 and 0 pick the
    /// second. An empty list gives the default, null.
    /// </summary>
    public LedgerWorkerStatsSkills GetMainSkill(List<LedgerWorkerStatsSkills> skills)
    {
        int[] priority = GameConfiguration.MainWorkerSkillPriorities;

        return skills
        .OrderByDescending(s => s.value)
        .ThenBy(s => priority[(int)s.type])
        .FirstOrDefault(); ;
    }//GetMainSkill

    /// <summary>
    /// Returns the first entry of the given type, or null when there is none.
    /// </summary>
    LedgerWorkerStatsSkills SkillContains(List<LedgerWorkerStatsSkills> skills, Worker.SkillType type)
    {
        for (int i = 0, iMax = skills.Count; i < iMax; i++)
        {
            if (skills[i].type == type)
            {
                return skills[i];
            }
        }

        return null;
    }//SkillContains

    public int CurrentWorkerCount()
    {
        return _currentWorkers.Count;
    }//CurrentWorkerCount

    /// <summary>
    /// Clears isLoaded so the regeneration below is not swallowed by an earlier load, then replaces
    /// the whole hire list.
    /// </summary>
    public void ResetWorkers()
    {
        isLoaded = false;
        RefreshCurrentWorkers(true);

        _hireWorkers.Clear();
        GenerateHireWorkers(GameManager.Config.scenario.maxHireableWorkers, true);
    }//ResetWorkers
    /// <summary>
    /// Re-reads the entities, then returns true when any current worker has a positive value in
    /// that skill, main or not.
    /// </summary>
    public bool CheckProfessionExists(Worker.SkillType type)
    {
        GetCurrentWorkers();
        for (int i = 0, iMax = _currentWorkers.Count; i < iMax; i++)
        {
            for (int j = 0, jMax = _currentWorkers[i].skills.Count; j < jMax; j++)
            {
                if (_currentWorkers[i].skills[j].type == type && _currentWorkers[i].skills[j].value > 0)
                {
                    return true;
                }
            }
        }

        return false;
    }//CheckProfessionExists

    /// <summary>
    /// Registers this panel so the save manager calls WriteSaveData and ReadSaveData.
    /// </summary>
    public void StartupInitializer()
    {
        GameManager.SaveManager.AddSaveDataOwner(this);
    }//StartupInitializer

    /// <summary>
    /// Only the hire list is saved, since current workers live as entities. Stamina is saved as the
    /// full value only, and portrait stores the skin name.
    /// </summary>
    public void WriteSaveData(SaveData data)
    {
        for (int i = 0, iMax = _hireWorkers.Count; i < iMax; i++)
        {
            SaveData.HireableWorkers worker = new SaveData.HireableWorkers();
            worker.portrait = _hireWorkers[i].skinName;
            worker.name = _hireWorkers[i].name;
            worker.traits = _hireWorkers[i].traits;
            worker.skills = _hireWorkers[i].skills;
            worker.stamina = _hireWorkers[i].values.staminaFull;

            data.hireableWorkers.Add(worker);
        }
    }//WriteSaveData

    bool isLoaded;

    /// <summary>
    /// Partial loads leave the hire list alone. A saved list replaces the current one and sets
    /// isLoaded, so the next GenerateHireWorkers call, such as the one in Initialize, keeps it.
    /// Without saved data a fresh list is generated.
    /// </summary>
    public void ReadSaveData(SaveData data)
    {
        if (GameManager.SaveManager.PartialLoad)
        { return; }

        _hireWorkers.Clear();

        if (data.hireableWorkers != null)
        {
            for (int i = 0, iMax = data.hireableWorkers.Count; i < iMax; i++)
            {
                _hireWorkers.Add(new LedgerWorkerStats(data.hireableWorkers[i]));
            }

            isLoaded = true;
        }

        else
        {
            GenerateHireWorkers(GameManager.Config.scenario.maxHireableWorkers, true);
        }
    }//ReadSaveData

    /// <summary>
    /// Hireable workers are always checked; current workers only when checkCurrent is true, using
    /// whatever _currentWorkers last held.
    /// </summary>
    public bool WorkerSkinFound(string skin, bool checkCurrent)
    {
        for (int i = 0, iMax = _hireWorkers.Count; i < iMax; i++)
        {
            if (_hireWorkers[i].skinName == skin)
            {
                return true;
            }
        }

        if (checkCurrent)
        {
            for (int i = 0, iMax = _currentWorkers.Count; i < iMax; i++)
            {
                if (_currentWorkers[i].skinName == skin)
                {
                    return true;
                }
            }
        }

        return false;
    }//WorkerSkinFound

    /// <summary>
    /// Lets StartupWorkers run again on the next Initialize.
    /// </summary>
    public void Reset()
    {
        startup = false;
    }//Reset

    /// <summary>
    /// Returns the neighbour of current in the current-worker list, wrapping around. With 3
    /// workers, index 2 and direction 1 give index 0, and index 0 and direction -1 give index 2.
    /// Matching uses LedgerWorkerStats.Compare, and a worker not in the list gives null.
    /// </summary>
    public LedgerWorkerStats BrowseWorkers(LedgerWorkerStats current, int direction)
    {
        if (!Initialized)
        {
            Initialize();
        }

        for (int i = 0, iMax = _currentWorkers.Count; i < iMax; i++)
        {
            if (_currentWorkers[i].Compare(current))
            {
                int j = i + direction;

                if (j < 0)
                {
                    j = _currentWorkers.Count - 1;
                }

                if (j >= _currentWorkers.Count)
                {
                    j = 0;
                }

                return _currentWorkers[j];
            }
        }

        return null;
    }//BrowseWorkers

    /// <summary>
    /// Re-reads all worker entities on every call, then matches by entity; null if none matches.
    /// </summary>
    public LedgerWorkerStats GetWorker(Entity worker)
    {
        if (!Initialized)
        {
            Initialize();
        }

        RefreshCurrentWorkers();

        for (int i = 0, iMax = _currentWorkers.Count; i < iMax; i++)
        {
            if (_currentWorkers[i].entity == worker)
            {
                return _currentWorkers[i];
            }
        }

        return null;
    }//GetWorker

    /// <summary>
    /// type is compared with the string form of each worker's profession. A null or empty type
    /// returns every current worker in a new list.
    /// </summary>
    public List<LedgerWorkerStats> GetWorkers(string type = "")
    {
        if (!Initialized)
        {
            Initialize();
        }

        RefreshCurrentWorkers();
        List<LedgerWorkerStats> results = new List<LedgerWorkerStats>();

        if (!string.IsNullOrEmpty(type))
        {
            for (int i = 0, iMax = _currentWorkers.Count; i < iMax; i++)
            {
                if (_currentWorkers[i].profession.ToString() == type)
                {
                    results.Add(_currentWorkers[i]);
                }
            }
        }

        else
        {
            results.AddRange(_currentWorkers);
        }

        return results;
    }//GetWorkers

    /// <summary>
    /// Camera controls stay blocked until RemoveCustomizeWorkerPanel. The panel is created under
    /// the popup canvas, and callback is handed to its OnCustomizationFinished.
    /// </summary>
    public void CustomizeWorker(LedgerWorkerStats worker, System.Action<LedgerWorkerStats> callback = null)
    {
        GameManager.UIManager.BlockCameraControls = true;
        _workerCustomizationPanel = Instantiate(workerCustomizationPanelPrefab);
        _workerCustomizationPanel.transform.SetParent(GameManager.UIManager.popupCanvas, false);
        _workerCustomizationPanel.OnCustomizationFinished = callback;
        _workerCustomizationPanel.Show(worker);
    }

    /// <summary>
    /// Closes the customization panel and restores camera controls.
    /// </summary>
    public void FinalizeWorkerCustomization(LedgerWorkerStats worker)
    {
        RemoveCustomizeWorkerPanel();
    }

    public WorkerCustomizationPanel workerCustomizationPanelPrefab;
    WorkerCustomizationPanel _workerCustomizationPanel;

    public void RemoveCustomizeWorkerPanel()
    {
        GameManager.UIManager.BlockCameraControls = false;
        Destroy(_workerCustomizationPanel.gameObject);
    }

    public LedgerWorkerListSeparator elementSeparator;

    public ScrollRect scrollRect;
    public RectTransform scrollViewContentRect;

    public GameObject elementPrefab;

    LedgerWorkersListElement hoverPopupElement;

    /// <summary>
    /// Tutorial graphics are redrawn on scroll only while bark TB_01.5 is active.
    /// </summary>
    public void OnScroll()
    {
        if (GameManager.Tutorial.IsTutorialEnabled() && GameManager.Tutorial.CurrentBark.bark.id == "TB_01.5")
        {
            GameManager.Tutorial.Graphics.UpdateGraphics();
        }
    }//OnScroll

    /// <summary>
    /// Refreshes only when the entity is not already in the cached list, then returns its name, or
    /// an empty string if it is still missing.
    /// </summary>
    public string GetWorkerName(Entity entity)
    {
        if (!Initialized)
        {
            Initialize();
        }

        if (!_currentWorkers.Exists(w => w.entity == entity))
        {
            RefreshCurrentWorkers();
        }

        for (int i = 0; i < _currentWorkers.Count; i++)
        {
            if (_currentWorkers[i].entity == entity)
            {
                return _currentWorkers[i].name;
            }
        }

        return string.Empty;
    }//GetWorkerName
}//LedgerWorkersPanel
