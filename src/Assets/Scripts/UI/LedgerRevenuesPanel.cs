/*
 * Builds the ledger's revenues page. GetValues reads the ledger over a window of 1, 7 or 365 days
 * into expense rows, profit rows and two totals, and GenerateList rebuilds the on-screen list from
 * those rows. Hovering a row opens a popup whose text is built on demand from the ledger, the ECS
 * world and the item databases; a pinned popup rebuilds it through its update callback. The same
 * panel drives the loan buttons and loan summary through the bank module. The potion query that
 * Initialize creates is read by ShopSalesData and disposed in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.AddressableAssets;
using Unity.Entities;
using Unity.Collections;
using static Ledger;

public class LedgerRevenuesPanel : MonoBehaviour, ILedgerPanel
{
    /// <summary>
    /// Expense rows in display order. Each key is also appended to "Ledger/Revenues/" to find the
    /// row's localized name, and each type picks which ledger transactions feed the row. The
    /// Ingredients row reads Wholesales transactions, not IngredientPurchases, in GetValues.
    /// </summary>
    private List<LedgerRevenuesInfo> _expenses = new List<LedgerRevenuesInfo>
    {
        new LedgerRevenuesInfo("Wages", TransactionType.Wages),
        new LedgerRevenuesInfo("Materials", TransactionType.Production),
        new LedgerRevenuesInfo("Ingredients", TransactionType.IngredientPurchases),
        new LedgerRevenuesInfo("Construction", TransactionType.Construction),
        new LedgerRevenuesInfo("Taxes", TransactionType.Taxes),
        new LedgerRevenuesInfo("Loans", TransactionType.Loans),
        new LedgerRevenuesInfo("Other", TransactionType.Other),
    };

    /// <summary>
    /// Profit rows. Only the Sales row is given the Profit data type in GetValues, so it is the
    /// only profit row that ShowHover gives a popup.
    /// </summary>
    private List<LedgerRevenuesInfo> _profits = new List<LedgerRevenuesInfo>
    {
        new LedgerRevenuesInfo("ShopSales", TransactionType.Sales),
        new LedgerRevenuesInfo("Prizes", TransactionType.Prizes),
    };

    /// <summary>
    /// The two total rows use TransactionType.None because they sum other rows rather than reading
    /// one transaction type from the ledger.
    /// </summary>
    private LedgerRevenuesInfo _totalConstruction = new LedgerRevenuesInfo("TotalNoConstruction", TransactionType.None);
    private LedgerRevenuesInfo _totalFull = new LedgerRevenuesInfo("Total", TransactionType.None);

    /// <summary>
    /// Window in days passed to LedgerReader.ReadDays. GetValues sets it, and every hover builder
    /// reuses it, so popups cover the same period as the selected page.
    /// </summary>
    private int _currentScale = 1;

    public GameObject revenueListElementPrefab;
    public GameObject revenueListSeparator;
    public Transform contentLayout;

    public AssetReference hoverExpensesPrefab;
    public AssetReference hoverProfitPrefab;

    /// <summary>
    /// Page toggles. Index 0, 1 and 2 select windows of 1, 7 and 365 days in OnPageChange.
    /// </summary>
    public List<Toggle> Toggles = new List<Toggle>();

    public HoverLoanPanel hoverLoan;
    public Button payLoanButton, takeLoanButton;
    public TextMeshProUGUI payLoanValue, takeLoanValue;
    public TextMeshProUGUI allLoansText;

    /// <summary>
    /// Line limit for the first column of the expenses popup. Once it is exceeded, Spacing adds the
    /// '_' column-break marker.
    /// </summary>
    private int _expensesMaxLineCount = 15;

    /// <summary>
    /// Matches player-owned potions in inventory and skips those tagged Potion.Removed.
    /// </summary>
    private EntityQuery _potionQuery;

    public ScrollRect scrollRect;

    public bool Initialized { get; private set; }
    public bool IsVisible { get { return gameObject.activeSelf; } }
    public LedgerElementManager ElementManager { get; private set; }
    public int PageCount { get; private set; }

    /// <summary>
    /// Safe to call more than once. Listeners are added only on the first call, but values, list,
    /// query and loan widgets are refreshed on every call.
    /// </summary>
    public void Initialize()
    {
        Debug.Log("Initialize ledger: workers");

        if (Initialized == false)
        {
            for (int i = 0; i < Toggles.Count; i++)
            {
                // Copies the loop index so each lambda keeps its own page number instead of
                // sharing the loop variable.
                int index = i;
                Toggles[i].onValueChanged.AddListener(value => OnPageChange(value, index));
            }

            Initialized = true;
        }

        GetValues(_currentScale);
        GenerateList();
        // Makes this panel's ElementManager the ledger panel's current manager.
        ChangeManager();

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        _potionQuery = entityManager.CreateEntityQuery(new EntityQueryDesc
        {
            All = new[]
            {
                ComponentType.ReadOnly<Potion>(),
                ComponentType.ReadOnly<InventorySKU>(),
                ComponentType.ReadOnly<PlayerProduct>(),
            },

            None = new[]
            {
                ComponentType.ReadOnly<Potion.Removed>(),
            },
        });

        InitializeLoans();
        UpdateAllLoans();
    }

    /// <summary>
    /// Disposes the query only if Initialize created it and the default world still exists. A query
    /// that belongs to a world that has been torn down must not be disposed again.
    /// </summary>
    private void OnDestroy()
    {
        var world = World.DefaultGameObjectInjectionWorld;
        if (Initialized && world != null && world.IsCreated)
        {
            _potionQuery.Dispose();
        }
    }

    public void InitializeManager()
    {
        
    }

    public void ChangeManager()
    {
        GameManager.UIManager.ledgerPanel.CurrentManager = ElementManager;
    }

    /// <summary>
    /// Periodic refresh that keeps the selected window: it re-reads the ledger and rebuilds the
    /// list.
    /// </summary>
    public void UpdateRoutine()
    {
        GetValues(_currentScale);
        GenerateList();
    }

    public void UpdateElements(bool recreate = true)
    {
        
    }

    public void MoveDirection(int direction)
    {

    }

    /// <summary>
    /// Reads the ledger once for the given number of days and fills every row. Wages, Materials,
    /// Ingredients and Loans sum TotalCredits over the per-transaction details. Other expense rows
    /// and all profit rows take reader.GetTotal. Every expense and profit value adds into one
    /// running sum, which becomes the Total row. The same sum minus the Construction row becomes
    /// TotalNoConstruction. Example: if the rows add up to 300 and Construction is 120, Total shows
    /// 300 and TotalNoConstruction shows 180.
    /// </summary>
    private void GetValues(int scale)
    {
        // Stored before reading so the hover builders and later refreshes use the same window.
        _currentScale = scale;

        LedgerReader reader = new LedgerReader();
        reader.ReadDays(scale);

        int totalForConstruction = 0;
        for (int i = 0; i < _expenses.Count; i++)
        {
            _expenses[i].ClearData();
            // Names are localized again on every read, so a language change appears on the next
            // refresh.
            _expenses[i].name = Localize.GetText("Ledger/Revenues/" + _expenses[i].key);

            if (_expenses[i].type == TransactionType.Wages)
            {
                var wages = reader.GetDetails(TransactionType.Wages);
                foreach (var details in wages)
                {
                    _expenses[i].data.value += details.TotalCredits;
                }
            }
            else if (_expenses[i].type == TransactionType.Production)
            {
                var productions = reader.GetDetails(TransactionType.Production);
                foreach (var details in productions)
                {
                    _expenses[i].data.value += details.TotalCredits;
                }
            }
            else if (_expenses[i].type == TransactionType.IngredientPurchases)
            {
                // The Ingredients row is filled from Wholesales details, the same source
                // IngredientData lists in its popup.
                var wholesales = reader.GetDetails(TransactionType.Wholesales);
                foreach (var details in wholesales)
                {
                    _expenses[i].data.value += details.TotalCredits;
                }
            }
            else if (_expenses[i].type == TransactionType.Loans)
            {
                var loans = reader.GetDetails(TransactionType.Loans);
                foreach (var details in loans)
                {
                    _expenses[i].data.value += details.TotalCredits;
                }
            }

            else
            {
                _expenses[i].data.value = reader.GetTotal(_expenses[i].type);
            }

            // Every expense row is tagged Expense, so ShowHover opens the expenses popup for it,
            // even for types with no builder in GetExpensesHoverText.
            _expenses[i].data.type = LedgerRevenuesData.Types.Expense;

            totalForConstruction += _expenses[i].data.value;
        }

        for (int i = 0; i < _profits.Count; i++)
        {
            _profits[i].ClearData();
            _profits[i].name = Localize.GetText("Ledger/Revenues/" + _profits[i].key);
            _profits[i].data.value = reader.GetTotal(_profits[i].type);

            if (_profits[i].type == TransactionType.Sales)
            {
                _profits[i].data.type = LedgerRevenuesData.Types.Profit;
            }

            totalForConstruction += _profits[i].data.value;
        }

        _totalConstruction.ClearData();
        _totalConstruction.name = Localize.GetText("Ledger/Revenues/" + _totalConstruction.key);
        // GetValue returns the Construction row's value stored in the loop above, so this line
        // must stay after that loop.
        _totalConstruction.data.value = totalForConstruction - GetValue(TransactionType.Construction);
        _totalConstruction.data.type = LedgerRevenuesData.Types.Total;

        _totalFull.ClearData();
        _totalFull.name = Localize.GetText("Ledger/Revenues/" + _totalFull.key);
        _totalFull.data.value = totalForConstruction;
        _totalFull.data.type = LedgerRevenuesData.Types.Total;
    }

    /// <summary>
    /// Returns the first row whose type matches, searching expenses, then profits, then the two
    /// totals. Returns 0 when no row matches.
    /// </summary>
    private int GetValue(TransactionType type)
    {
        for (int i = 0; i < _expenses.Count; i++)
        {
            if (_expenses[i].type == type)
            {
                return _expenses[i].data.value;
            }
        }

        for (int i = 0; i < _profits.Count; i++)
        {
            if (_profits[i].type == type)
            {
                return _profits[i].data.value;
            }
        }

        if (_totalConstruction.type == type)
        {
            return _totalConstruction.data.value;
        }

        if (_totalFull.type == type)
        {
            return _totalFull.data.value;
        }

        return 0;
    }

    /// <summary>
    /// Rebuilds the list from scratch. Unity's Destroy is deferred to the end of the frame, so the
    /// old children are still in the hierarchy while the new ones are added. Row order is expenses,
    /// a separator, profits, a separator, then the two totals.
    /// </summary>
    private void GenerateList()
    {
        // destroy all list elements
        foreach (Transform child in contentLayout.transform)
        {
            Destroy(child.gameObject);
        }

        // Alternates on every row and keeps alternating across the separators, so striping runs on
        // through all sections.
        bool oddNumbered = false;

        // add all expenses
        for (int i = 0; i < _expenses.Count; i++)
        {
            GenerateListElement(_expenses[i], oddNumbered);
            oddNumbered = !oddNumbered;
        }

        Instantiate(revenueListSeparator, Vector3.zero, Quaternion.identity, contentLayout);

        // add all profits
        for (int i = 0; i < _profits.Count; i++)
        {
            GenerateListElement(_profits[i], oddNumbered);
            oddNumbered = !oddNumbered;
        }

        Instantiate(revenueListSeparator, Vector3.zero, Quaternion.identity, contentLayout);

        // add both total funds
        GenerateListElement(_totalConstruction, oddNumbered, true);
        oddNumbered = !oddNumbered;
        GenerateListElement(_totalFull, oddNumbered, true);
    }

    private void GenerateListElement(LedgerRevenuesInfo info, bool oddNumbered, bool total = false)
    {
        GameObject listElement = Instantiate(revenueListElementPrefab, Vector3.zero, Quaternion.identity, contentLayout);
        listElement.GetComponent<LedgerRevenuesListElement>().Initialize(this, info, oddNumbered, total);
    }

    /// <summary>
    /// Expense rows open the expenses popup with up to two text columns, and the Sales profit row
    /// opens a list of sales per potion. If ShowPopup returns null, no popup is filled. The
    /// UpdateCallback lets a pinned popup rebuild its content through UpdateExpensesPopup or
    /// UpdateProfitPopup.
    /// </summary>
    public void ShowHover(LedgerRevenuesListElement element, LedgerRevenuesInfo info) // hover over expenses / profit text
    {
        if (info.data.type == LedgerRevenuesData.Types.Expense)
        {
            var hover = GameManager.UIManager.ledgerPanel.popupManager.ShowPopup(hoverExpensesPrefab, element.transform as RectTransform);

            if (hover != null)
            {
                string expensesData1;
                string expensesData2;
                GetExpensesHoverText(info.type, out expensesData1, out expensesData2);

                hover.GetComponent<HoverExpensesPanel>().Show(element.type.text, expensesData1, expensesData2, element.transform as RectTransform);
                hover.GetComponent<PinnablePopup>().UpdateCallback = (p) => UpdateExpensesPopup(p, info.type, element.type.text);
            }
        }
        else if (info.data.type == LedgerRevenuesData.Types.Profit)
        {
            var hover = GameManager.UIManager.ledgerPanel.popupManager.ShowPopup(hoverProfitPrefab, element.transform as RectTransform);

            if (hover != null)
            {
                // The profit popup is anchored to this panel's transform, while the expenses popup
                // is anchored to the hovered row.
                hover.GetComponent<HoverProfitPanel>().Show(element.type.text, ShopSalesData(), transform as RectTransform);
                hover.GetComponent<PinnablePopup>().UpdateCallback = (p) => UpdateProfitPopup(p, element.type.text);
            }
        }
    }

    /// <summary>
    /// Picks the text builder by transaction type. Taxes, Other and any unlisted type leave both
    /// columns empty. Text before the '_' marker added by Spacing goes to the first column and text
    /// after it to the second. Example: "A_B" gives "A" and "B". If there are three or more parts,
    /// such as "A_B_C", only "A" is kept and the second column stays empty.
    /// </summary>
    public void GetExpensesHoverText(TransactionType type, out string content, out string content2)
    {
        content = "";
        content2 = "";

        if (type == TransactionType.IngredientPurchases)
        {
            content = IngredientData();
        }
        else if (type == TransactionType.Production)
        {
            content = MaterialData();
        }
        else if (type == TransactionType.Construction)
        {
            content = RoomData();
        }
        else if (type == TransactionType.Wages)
        {
            content = WorkerData();
        }
        else if (type == TransactionType.Loans)
        {
            content = LoansData();
        }

        if (content.Contains("_"))
        {
            string[] hoverTextSplit = content.Split('_');

            if (hoverTextSplit.Length > 1)
            {
                content = hoverTextSplit[0];
            }

            if (hoverTextSplit.Length == 2)
            {
                content = hoverTextSplit[0];
                content2 = hoverTextSplit[1];
            }
        }
    }

    /// <summary>
    /// Skips rebuilding until 5 seconds after the ledger panel's LastUpdateTime, so pinned popups
    /// are not rebuilt on every callback. The anchor is null because the pinned popup is already
    /// placed.
    /// </summary>
    public void UpdateExpensesPopup(PinnablePopup popup, TransactionType type, string typeText)
    {
        if (Time.time < GameManager.UIManager.ledgerPanel.LastUpdateTime + 5.0f)
            return;

        string content;
        string content2;

        GetExpensesHoverText(type, out content, out content2);

        popup.GetComponent<HoverExpensesPanel>().Show(typeText, content, content2, null);
    }

    /// <summary>
    /// Same 5-second throttle as UpdateExpensesPopup, applied to the sales list.
    /// </summary>
    public void UpdateProfitPopup(PinnablePopup popup, string typeText)
    {
        if (Time.time < GameManager.UIManager.ledgerPanel.LastUpdateTime + 5.0f)
            return;

        popup.GetComponent<HoverProfitPanel>().Show(typeText, ShopSalesData(), null);
    }

    public void HideHover(LedgerRevenuesListElement element, LedgerRevenuesInfo info) // stop hovering
    {
        GameManager.UIManager.ledgerPanel.popupManager.HidePopup(false);
    }

    #region Loans
    /// <summary>
    /// The pay button is enabled only when a loan is taken and the player has credits for
    /// PayAmount. The take button follows IsLoanAvailable. Both amounts are shown with a grey cent
    /// sign, and the pay amount is prefixed with a minus sign.
    /// </summary>
    private void InitializeLoans()
    {
        GameState gameState = GameManager.Instance.GetGameState();

        payLoanButton.interactable = (GameManager.UIManager.bankModule.LoansTaken()) && gameState.HasEnoughCredits(GameManager.UIManager.bankModule.PayAmount());
        takeLoanButton.interactable = GameManager.UIManager.bankModule.IsLoanAvailable();

        payLoanValue.SetText("-" + GameManager.UIManager.bankModule.PayAmount().ToString() + "<color=#646464>¢</color>");
        takeLoanValue.SetText(GameManager.UIManager.bankModule.LoanAmount().ToString() + "<color=#646464>¢</color>");
    }

    /// <summary>
    /// After paying, the buttons are refreshed first so the pay hover and the loan summary reflect
    /// the new bank state.
    /// </summary>
    public void OnPayLoanButton()
    {
        GameManager.UIManager.bankModule.LoanPaid();
        InitializeLoans();
        ShowHoverLoan(true);
        UpdateAllLoans();
    }

    /// <summary>
    /// A loan is taken only when one is available and AvailableLoan is positive. The button state
    /// is refreshed only then, while the hover and loan summary are refreshed on every click.
    /// </summary>
    public void OnTakeLoanButton()
    {
        int amount = GameManager.UIManager.bankModule.AvailableLoan();
        if (GameManager.UIManager.bankModule.IsLoanAvailable() && amount > 0)
        {
            GameManager.Tutorial.SetBarkGraphicState("CB_21", 2);

            GameManager.UIManager.bankModule.LoanTaken(GameManager.UIManager.bankModule.AvailableLoan());

            Debug.Log($"TAKE LOAN {GameManager.Config.economy.bankLoans.loanAmount}");

            // and update the pay off button
            InitializeLoans();
        }
        ShowHoverLoan(false);
        UpdateAllLoans();
    }

    /// <summary>
    /// Shows the total owed from AllAmount in red with a minus sign, followed by the text from
    /// CurrentLoans.
    /// </summary>
    private void UpdateAllLoans()
    {
        allLoansText.SetText(Localize.GetText("Ledger/Loans/CurrentLoans") + ": <color=#7A2B24><b>-" + GameManager.UIManager.bankModule.AllAmount().ToString() + "</b></color><color=#646464>¢</color> " + GameManager.UIManager.bankModule.CurrentLoans());
    }

    public void ShowHoverLoan(bool pay)
    {
        hoverLoan.Show(pay);
    }

    public void HideHoverLoan()
    {
        hoverLoan.Hide();
    }
    #endregion

    /// <summary>
    /// Splits previousContent plus the new block on '\n' to count lines. When the count exceeds
    /// _expensesMaxLineCount and previousContent has no '_' yet, it appends '_' after the block.
    /// That puts at most one column break in the text, placed after the block that crossed the
    /// limit. Example: a 10-line previous text plus an 8-line block counts more than 15 lines, so
    /// the marker is added at the end of that block.
    /// </summary>
    private string Spacing(string text, string previousContent)
    {
        if ((previousContent + text).Split('\n').Length > _expensesMaxLineCount)
        {
            if (!previousContent.Contains("_"))
            {
                text += "_";
            }
        }
        return text;
    }

    /// <summary>
    /// Lists workers and their wages, grouped by main skill. Each worker goes into the bucket at
    /// the index of its first skill flagged main. A worker with no flagged skill falls into the
    /// alchemist bucket, and indices above 5 are left out. Each bucket is sorted by name and
    /// appended in a fixed order, and WorkerList receives the accumulated text so Spacing can place
    /// the column break.
    /// </summary>
    private string WorkerData()
    {
        string content = "";

        var query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;

        // The entity array is copied into stats and disposed right away. Each stats object is
        // built from its entity.
        var workerArray = query.ToEntityArray(Allocator.Persistent);
        List<LedgerWorkerStats> workersStats = new List<LedgerWorkerStats>();

        for (int i = 0; i < workerArray.Length; i++)
        {
            var stats = new LedgerWorkerStats(workerArray[i]);
            workersStats.Add(stats);
        }

        workerArray.Dispose();

        // add to the right sorting lists
        List<LedgerWorkerStats> alchemy = new List<LedgerWorkerStats>();
        List<LedgerWorkerStats> operating = new List<LedgerWorkerStats>();
        List<LedgerWorkerStats> manager = new List<LedgerWorkerStats>();
        List<LedgerWorkerStats> greaser = new List<LedgerWorkerStats>();
        List<LedgerWorkerStats> fitness = new List<LedgerWorkerStats>();
        List<LedgerWorkerStats> gardener = new List<LedgerWorkerStats>();

        for (int i = 0; i < workersStats.Count; i++)
        {
            // get main skill to know where to place the worker
            int main = 0;
            // Stops at the first skill flagged main. Later flagged skills do not change the
            // bucket.
            for (int j = 0; j < workersStats[i].skills.Count; j++)
            {
                if (workersStats[i].skills[j].main)
                {
                    main = j;
                    break;
                }
            }

            if (main == 0)
            {
                alchemy.Add(workersStats[i]);
            }
            else if (main == 1)
            {
                operating.Add(workersStats[i]);
            }
            else if (main == 2)
            {
                manager.Add(workersStats[i]);
            }
            else if (main == 3)
            {
                greaser.Add(workersStats[i]);
            }
            else if (main == 4)
            {
                fitness.Add(workersStats[i]);
            }
            else if (main == 5)
            {
                gardener.Add(workersStats[i]);
            }
        }

        // sort the lists
        alchemy.Sort(NormalSort);
        operating.Sort(NormalSort);
        manager.Sort(NormalSort);
        greaser.Sort(NormalSort);
        fitness.Sort(NormalSort);
        gardener.Sort(NormalSort);

        // order is very specific;
        // alchemist, operator, clerk, greaser, fitness and gardener

        // alchemist
        content += WorkerList(alchemy, "Alchemist", content);

        // operator
        content += WorkerList(operating, "Operator", content);

        // manager
        content += WorkerList(manager, "Clerk", content);

        // greaser
        content += WorkerList(greaser, "Greaser", content);

        // fitness
        content += WorkerList(fitness, "Manager", content);

        // gardener
        content += WorkerList(gardener, "Gardener", content);

        // Each non-empty block ends with a blank line, so the last character is dropped. When no
        // worker was listed, the localized "nothing" text is shown instead.
        if (content.Length > 0)
        {
            content = content.Substring(0, content.Length - 1); // trim end
        }
        else
        {
            content = Localize.GetText("Ledger/Nothing"); ;
        }

        return content;
    }

    /// <summary>
    /// Orders workers by name using string.CompareTo.
    /// </summary>
    private int NormalSort(LedgerWorkerStats a, LedgerWorkerStats b)
    {
        return a.name.CompareTo(b.name);
    }

    /// <summary>
    /// Builds one bold localized header, then one line per worker with name and wage, then a blank
    /// line. An empty list gives an empty block. The result always passes through Spacing so the
    /// column break can fall after this block.
    /// </summary>
    private string WorkerList(List<LedgerWorkerStats> list, string localization, string previousContent)
    {
        string content = "";

        if (list.Count > 0)
        {
            content += "<b>" + Localize.GetText("Worker/" + localization) + "</b>\n";
            for (int i = 0; i < list.Count; i++)
            {
                content += list[i].name + " - " + list[i].values.wage.ToString() + "<color=#646464>¢</color>\n";
            }
            content += "\n";
        }

        content = Spacing(content, previousContent);

        return content;
    }

    /// <summary>
    /// Groups production expenses by the localized potion category, in the order categories are
    /// first met. For each detail, the inventory unit is looked up by DatabaseId, and its entity
    /// must carry Potion and Bottle components.
    /// </summary>
    private string MaterialData()
    {
        var groups = new List<RevenuePopupGroup>();

        LedgerReader reader = new LedgerReader();
        reader.ReadDays(_currentScale);
        var productions = reader.GetDetails(TransactionType.Production);
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        foreach (var details in productions)
        {
            var obj = Inventory.Database.GetUnit(details.DatabaseId);

            var potion = entityManager.GetComponentData<Potion>(obj.entity);
            var bottle = entityManager.GetComponentData<Bottle>(obj.entity);

            var data = new RevenuePopupData(potion.Name.ToString(), details.Amount, details.TotalCredits);
            string category = Localize.GetText("PotionCategory/" + potion.Category.ToString());

            int index = CheckPopupGroup(groups, category);
            if (index > -1)
            {
                groups[index].dataList.Add(data);
            }
            else
            {
                groups.Add(new RevenuePopupGroup(category, data));
            }
        }

        string content = FormatExpensesData(groups);

        return content;
    }

    /// <summary>
    /// Groups wholesale purchases by ingredient group. Passing "barrel" makes FormatExpensesData
    /// pluralize each count with that key.
    /// </summary>
    private string IngredientData()
    {
        var groups = new List<RevenuePopupGroup>();

        LedgerReader reader = new LedgerReader();
        reader.ReadDays(_currentScale);
        var wholesales = reader.GetDetails(TransactionType.Wholesales);

        foreach (var details in wholesales)
        {
            var ingredient = Database.GetItem<Database.Ingredient>(details.DatabaseId);
            var group = Database.GetItem<Database.IngredientGroup>(ingredient.GroupId);

            var data = new RevenuePopupData(ingredient.LocalizedName, details.Amount, details.TotalCredits);

            int index = CheckPopupGroup(groups, group.LocalizedName);
            if (index > -1)
            {
                groups[index].dataList.Add(data);
            }
            else
            {
                groups.Add(new RevenuePopupGroup(group.LocalizedName, data));
            }
        }

        string content = FormatExpensesData(groups, "barrel");
        return content;
    }

    /// <summary>
    /// Room purchases go under a localized "Premises" group and room contents under "Equipment".
    /// Contents are listed only if their prefab entity exists. Other subtypes are skipped. The
    /// amount is -1 so FormatExpensesData prints no count for these rows.
    /// </summary>
    private string RoomData()
    {
        var groups = new List<RevenuePopupGroup>();

        LedgerReader reader = new LedgerReader();
        reader.ReadDays(_currentScale);
        var constructions = reader.GetDetails(TransactionType.Construction);

        foreach (var details in constructions)
        {
            if (details.SubType == TransactionSubType.Room)
            {
                var data = new RevenuePopupData(GameManager.RoomManager.GetRoomStyle(details.DatabaseId).LocalizedName, -1, details.TotalCredits);

                int index = CheckPopupGroup(groups, Localize.GetText("Ledger/Revenues/" + "Premises"));
                if (index > -1)
                {
                    groups[index].dataList.Add(data);
                }
                else
                {
                    groups.Add(new RevenuePopupGroup(Localize.GetText("Ledger/Revenues/" + "Premises"), data));
                }
            }
            else if (details.SubType == TransactionSubType.RoomContent)
            {
                var entity = EntityPrefabManager.GetPrefab(details.DatabaseId);

                var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

                if (entityManager.Exists(entity))
                {
                    var prefab = entityManager.GetComponentData<EntityPrefab>(entity);

                    var data = new RevenuePopupData(Localize.GetText(prefab.PrefabName.ToString() + "/Name"), -1, details.TotalCredits);

                    int index = CheckPopupGroup(groups, Localize.GetText("Ledger/Revenues/" + "Equipment"));
                    if (index > -1)
                    {
                        groups[index].dataList.Add(data);
                    }
                    else
                    {
                        groups.Add(new RevenuePopupGroup(Localize.GetText("Ledger/Revenues/" + "Equipment"), data));
                    }
                }
            }
        }

        string content = FormatExpensesData(groups);
        return content;
    }

    /// <summary>
    /// Builds the sales popup from potions currently in the player's inventory. A potion is skipped
    /// when SalesDataContains finds its id among entries already added. Credits are the sum of
    /// Sales details whose DatabaseId equals the potion's id, and entries are grouped by the
    /// potion's localized category text.
    /// </summary>
    private List<RevenuesProfitListContent> ShopSalesData()
    {
        var groups = new List<RevenuePopupGroup>();
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        LedgerReader reader = new LedgerReader();
        reader.ReadDays(_currentScale);
        
        // The TempJob array is disposed after the loop, before the result is formatted.
        var potionEntities = _potionQuery.ToEntityArray(Allocator.TempJob);

        foreach (var potionEntity in potionEntities)
        {
            var potion = entityManager.GetComponentData<Potion>(potionEntity);

            if (!SalesDataContains(potion.id, groups))
            {
                int credits = 0;
                var sales = reader.GetDetails(TransactionType.Sales);

                foreach (var details in sales)
                {
                    if (details.DatabaseId == potion.id)
                    {
                        credits += details.TotalCredits;
                    }
                }

                var recipe = Database.GetItem<Database.PotionRecipe>(potion.BaseRecipeId);
                string text = potion.GetLocalizedCategoryWithPotion();

                // The sold count comes from the products panel for the same window, while credits
                // come from this panel's ledger read.
                int amount = GameManager.UIManager.ledgerPanel.productsPanel.ProductSales(potion, _currentScale, false);
                // sold, earnings == amount, credits 

                var data = new RevenuePopupData(potion.Id, "<b>" + potion.Name.ToString() + "</b>\n" + potion.GetLocalizedPriceRange() + " " + recipe.LocalizedName + "\n" + Localize.GetText("Ledger/Products/TotalSold", amount) + ", " + credits.ToString() + "<color=#646464>¢</color>");

                int index = CheckPopupGroup(groups, text);
                if (index > -1)
                {
                    groups[index].dataList.Add(data);
                }
                else
                {
                    groups.Add(new RevenuePopupGroup(text, data));
                }
            }
        }
        potionEntities.Dispose();

        return FormatProfitData(groups);
    }

    /// <summary>
    /// Searches every group's entries for one whose id equals the given id.
    /// </summary>
    public bool SalesDataContains(System.Guid id, List<RevenuePopupGroup> data)
    {
        for (int i = 0; i < data.Count; i++)
        {
            for (int j = 0; j < data[i].dataList.Count; j++)
            {
                if (data[i].dataList[j].HasId(id))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Sums the loan transactions in the window into a single line. The text contains no '_', so it
    /// fills only the first column.
    /// </summary>
    private string LoansData()
    {
        int totalCredits = 0;

        LedgerReader reader = new LedgerReader();
        reader.ReadDays(_currentScale);
        var loans = reader.GetDetails(TransactionType.Loans);

        foreach (var details in loans)
        {
            totalCredits += details.TotalCredits;
        }

        string text = Localize.GetText("Ledger/LoanPaid") + ": " + totalCredits.ToString() + "<color=#646464>¢</color>\n";
        return text;
    }

    /// <summary>
    /// Linear search by exact group name. Returns the index, or -1 when no group has that name.
    /// </summary>
    private int CheckPopupGroup(List<RevenuePopupGroup> list, string group)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].groupName == group)
            {
                return i;
            }
        }
        
        return -1;
    }

    /// <summary>
    /// Writes each group as a bold name followed by its rows, with a half-size blank line between
    /// groups. A row with a negative amount shows only item and credits. Otherwise the count comes
    /// first, pluralized through the pcs key when one is given.
    /// </summary>
    private string FormatExpensesData(List<RevenuePopupGroup> list, string pcs = "")
    {
        string text = "";

        for (int i = 0; i < list.Count; i++)
        {
            if (i > 0)
            {
                text += "<size=50%>\n</size>";
            }

            text += "<b>" + list[i].groupName + "</b>\n";

            for (int j = 0; j < list[i].dataList.Count; j++)
            {
                if (list[i].dataList[j].amount < 0)
                {
                    text += list[i].dataList[j].item + " " + list[i].dataList[j].credits.ToString() + "<color=#646464>¢</color>\n";
                }
                else
                {
                    var amount = list[i].dataList[j].amount.ToString();
                    if (pcs != "")
                    {
                        amount = Localize.Pluralize(list[i].dataList[j].amount, pcs, false);
                    }

                    text += amount + " " + list[i].dataList[j].item + " " + list[i].dataList[j].credits.ToString() + "<color=#646464>¢</color>\n";
                }
            }
        }

        return text;
    }

    /// <summary>
    /// Flattens groups into a title entry for each group, followed by one entry per row text, in
    /// the groups' order.
    /// </summary>
    private List<RevenuesProfitListContent> FormatProfitData(List<RevenuePopupGroup> list)
    {
        List<RevenuesProfitListContent> data = new List<RevenuesProfitListContent>();

        for (int i = 0; i < list.Count; i++)
        {
            data.Add(new RevenuesProfitListContent(list[i].groupName, true));

            for (int j = 0; j < list[i].dataList.Count; j++)
            {
                data.Add(new RevenuesProfitListContent(list[i].dataList[j].item));
            }
        }
        return data;
    }

    /// <summary>
    /// Only turning a toggle on plays the sound and reloads the data. An index other than 0, 1 or 2
    /// keeps the current window but still rebuilds the list. The toggle's target graphic is hidden
    /// while it is on and shown again when it turns off.
    /// </summary>
    private void OnPageChange(bool isOn, int value)
    {

        if (isOn)
        {
            AudioManager.PlayAudio("ui_ledger_common_button", gameObject);

            if (value == 0)
            {
                GetValues(1);
            }
            else if (value == 1)
            {
                GetValues(7);
            }
            else if (value == 2)
            {
                GetValues(365);
            }

            GenerateList();
        }

        Toggles[value].targetGraphic.gameObject.SetActive(!isOn);
    }
}

/// <summary>
/// A group is always created with its first row, so dataList is never empty.
/// </summary>
public class RevenuePopupGroup
{
    public string groupName;
    public List<RevenuePopupData> dataList;

    public RevenuePopupGroup(string groupName_, RevenuePopupData data_)
    {
        groupName = groupName_;
        dataList = new List<RevenuePopupData>();
        dataList.Add(data_);
    }
}

/// <summary>
/// A popup row. RoomData sets amount to -1 to mean "no count", and only the constructor that takes
/// an id sets id.
/// </summary>
public class RevenuePopupData
{
    public System.Guid id;
    public string item;
    public int amount;
    public int credits;

    public RevenuePopupData(string item_, int amount_ = 0, int credits_ = 0)
    {
        item = item_;
        amount = amount_;
        credits = credits_;
    }

    public RevenuePopupData(System.Guid id_, string item_, int amount_ = 0, int credits_ = 0)
    {
        id = id_;
        item = item_;
        amount = amount_;
        credits = credits_;
    }

    /// <summary>
    /// Used by SalesDataContains to find rows already added.
    /// </summary>
    public bool HasId(System.Guid id_)
    {
        return id == id_;
    }
}
