/*
 * Builds the end-of-period report panel from the ledger's customer records. Show takes the records
 * from the last report interval and the interval before it, and drops anything older from the
 * ledger buffer. It then fills one container per customer spawn group, up to four, and the potion
 * sales bars. ShowGroupData must run for every group before ShowPotionGraphs, because it fills the
 * shared _potionSales totals that the graphs rank. Hide restores time control and Esc handling,
 * may mark a weekly goal done, then fades out and releases the loaded sprites and this panel's own
 * instance, so each panel is shown once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using static Database;

public class DailyReportPanel : MonoBehaviour
{
    /// <summary>
    /// Indexed by customer spawn position; Show fills at most the first four.
    /// </summary>
    public DailyReportCustomerGroupContainer[] groupContainers;
    /// <summary>
    /// Filled best-selling first by ShowPotionGraphs; slots beyond the number of potions sold are
    /// hidden.
    /// </summary>
    public DailyReportPotionSalesGraph[] salesGraphs;
    
    public LedgerProductsHover potionHover;
    public LeaderboardList leaderboard;
    
    public bool IsVisible { get; private set; }

    /// <summary>
    /// _records covers the latest interval and _previousDayRecords the one before it; both are
    /// views over the ledger buffer set by GetAndCleanRecords, not copies.
    /// </summary>
    private NativeSlice<CustomerRecord> _records;
    private NativeSlice<CustomerRecord> _previousDayRecords;
    
    /// <summary>
    /// Sprite loads kept until the fade-out in Hide finishes, then released.
    /// </summary>
    private List<AsyncOperationHandle> _spriteHandles = new List<AsyncOperationHandle>();
    /// <summary>
    /// Per-potion sales summed over all groups by ShowGroupData and read by ShowPotionGraphs.
    /// </summary>
    private Dictionary<Entity, int> _potionSales = new Dictionary<Entity, int>();
    
    private bool _numberOneOnLeaderboard;
    
    public void Show()
    {
        // Guard so a second Show does not subscribe OnCancelKey twice or add the same sales into
        // _potionSales again.
        if (IsVisible) return;
        IsVisible = true;
        
        GameManager.UIManager.BlockTimeControl = true;
        // Esc is taken over so the pause menu action closes this panel instead; Hide undoes both
        // steps.
        GameManager.Input.OverrideEsc(true);
        GameManager.Input.Actions.MainView.PauseMenu.performed += OnCancelKey;
        
        GetComponent<PanelFader>().Show(true);
        
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        var currentTime = GameManager.Singletons.Get<GameTime>().Time;
        // Example: with a 24 hour interval and 60 seconds per game hour, span is 1440, so at time
        // 5000 the current window starts at 3560 and the previous one at 2120.
        float span = GameManager.Config.ui.dailyReportIntervalHours * GameManager.Config.time.secondsPerGameHour;
        float dayStart = currentTime - span;
        float previousDayStart = currentTime - 2 * span;
        
        var records = em.GetBuffer<CustomerRecord>(GameManager.Singletons.GetEntity<Ledger>());
        // Besides splitting the windows, this removes records older than the previous window from
        // the ledger buffer for good.
        GetAndCleanRecords(records, dayStart, previousDayStart);
        
        var scene = GameManager.HouseSceneManager.Scene;
        var customerSpawns = scene.customerSpawns;
        // At most four groups are shown, matching the group containers filled by index.
        for (int i = 0; i < Mathf.Min(customerSpawns.Length, 4); ++i)
        {
            ShowGroupData(i, customerSpawns[i]);
        }
        
        // Must follow the group loop, which is what fills _potionSales.
        ShowPotionGraphs();
        
        leaderboard.UpdateText();
    }

    public void OnCancelKey(InputAction.CallbackContext ctx)
    {
        Hide();
    }
    
    public void Hide()
    {
        // When already hidden, only snaps the fader closed so the input and time-control state is
        // not restored twice.
        if (!IsVisible)
        {
            GetComponent<PanelFader>().InstantHide();
            return;
        }
        
        IsVisible = false;
        potionHover.gameObject.SetActive(false);
        
        GameManager.UIManager.BlockTimeControl = false;
        GameManager.UIManager.ShowModalDimmer(false);

        GameManager.Input.OverrideEsc(false);
        GameManager.Input.Actions.MainView.PauseMenu.performed -= OnCancelKey;
        
        // Marks only the first unlocked goal with milestone 2 as done, then stops.
        if (_numberOneOnLeaderboard)
        {
            var goals = Database.GetItems<Goal>();
            var weeklyGoals = goals.Where(g => g.Milestone == 2);
            
            foreach (var goal in weeklyGoals)
            {
                if (GameManager.Goals.GetGoalStatus(goal.Id) == Goal.Status.Unlocked)
                {
                    GameManager.Goals.SetGoalStatus(goal.Id, Goal.Status.Done);
                    break;
                }
            }
        }
        
        AudioManager.PlayAudio("ui_green_big_confirmation_checkbox");
        
        // Sprites and the panel instance are released only after the fade-out completes, so this
        // panel cannot be shown again afterwards.
        GetComponent<PanelFader>().Show(false, () =>
        {
            foreach (var h in _spriteHandles)
            {
                Addressables.Release(h);
            }
            Addressables.ReleaseInstance(gameObject);
        });
    }
    
    /// <summary>
    /// Assumes records are sorted by ascending Timestamp: leading records before previousDayStart
    /// are counted, and the scan stops at the first record at or after dayStart. Example:
    /// timestamps 10, 20, 30, 40, 50 with previousDayStart 25 and dayStart 45 count two old records
    /// and stop at index 4. Removing two leaves 30, 40, 50 with dayStartIndex 2, so the previous
    /// window is 30, 40 and the current one is 50.
    /// </summary>
    public void GetAndCleanRecords(DynamicBuffer<CustomerRecord> records, float dayStart, float previousDayStart)
    {
        int numOutOfBounds = 0;
        // If no record reaches dayStart, the index stays at the end and the current window comes
        // out empty.
        int dayStartIndex = records.Length;
        for (int i = 0; i < records.Length; ++i)
        {
            if (records[i].Timestamp < previousDayStart)
            {
                ++numOutOfBounds;
            }
            else if (records[i].Timestamp >= dayStart)
            {
                dayStartIndex = i;
                break;
            }
        }
        
        if (numOutOfBounds > 0)
        {
            // Removal shifts the remaining records left, so the split index moves back by the same
            // amount.
            records.RemoveRange(0, numOutOfBounds);
            dayStartIndex -= numOutOfBounds;
        }

        dayStartIndex = Mathf.Max(dayStartIndex, 0);
        // Both slices alias the buffer's memory, so they are only meaningful until the buffer is
        // next changed structurally.
        _previousDayRecords = new NativeSlice<CustomerRecord>(records.AsNativeArray(), 0, dayStartIndex);
        _records = new NativeSlice<CustomerRecord>(records.AsNativeArray(), dayStartIndex);
    }

    /// <summary>
    /// Fills one group container from the current window's records and updates that group's stored
    /// best day. groupRecords is a lazy query over the slice, so each Count and foreach below scans
    /// it again.
    /// </summary>
    public void ShowGroupData(int index, HouseSceneSettings.CustomerSpawns groupData)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        var groupId = groupData.customerGroup.Id.Guid;
        var group = GetItem<CustomerGroup>(groupId);
        var container = groupContainers[index];
        
        var groupRecords = _records.Where(r => r.CustomerGroupId == groupId);
        
        container.groupName.text = group.LocalizedName;
        
        // WaitForCompletion blocks until the icon is loaded; the handle is kept so Hide can
        // release it.
        var handle = Addressables.LoadAssetAsync<Sprite>(groupData.customerGroup.dailyReportIcon);
        handle.Completed += (s) =>
        {
            container.customerIcon.sprite = s.Result;
        };
        handle.WaitForCompletion();
        _spriteHandles.Add(handle);
        
        // Only Exit events count as visitors; an exit without the Happy flag counts as grumpy.
        int total = groupRecords.Count(r => r.Type == CustomerRecord.EventType.Exit);
        int happy = groupRecords.Count(r => r.Type == CustomerRecord.EventType.Exit && r.Mood.HasFlag(Customer.Mood.Happy));
        
        container.grumpyNumber.text = (total - happy).ToString();
        container.happyNumber.text = happy.ToString();
        
        int maxHappy = 0;
        // Looks up the group's stored daily best; if no entry matches, maxHappy stays 0, so any
        // happy count shows as a new record without being stored.
        var records = em.GetBuffer<ClientGroup>(GameManager.Instance.GetGameStateEntity());
        for (int i = 0; i < records.Length; ++i)
        {
            var record = records[i];
            if (record.CustomerGroupId == groupId)
            {
                maxHappy = record.DailyCustomerRecord;
                if (happy > maxHappy)
                {
                    record.DailyCustomerRecord = happy;
                    records[i] = record;
                }
                break;
            }
        }

        if (happy > maxHappy)
        {
            container.newRecordText.SetActive(true);
            // Each container's animation starts 0.15 s after the previous one's, so index 2 starts
            // at 1.05 s.
            container.newRecordText.transform.DOScale(new Vector3(1.75f,1.75f,1), 0.75f).From().SetEase(Ease.InQuart).SetDelay(0.75f + index * 0.15f);
            container.newRecordText.GetComponent<TextMeshProUGUI>().DOColor(Color.clear, 0.75f).From().SetEase(Ease.InQuart).SetDelay(0.75f + index * 0.15f);
        }

        var profile = GameManager.Config.scenario.customerProfiles[groupId];
        // The tooltip shows this configured customer count next to the number of visitors who
        // exited in this window.
        int numGroupCustomers = profile.NumCustomersBaseline + profile.NumCustomers;
        
        container.customerIcon.GetComponent<Tooltip>().SetText(
            Localize.FormatText("UI/DailyReport/TotalCustomers", numGroupCustomers) + "\n" + 
            Localize.FormatText("UI/DailyReport/Visitors", total),
            alignment: TextAlignmentOptions.Center
        );
        
        // Counts exits per missing key recipe; disposed at the end of this method.
        var keyPotions = new NativeHashMap<Guid, int>(16, Allocator.TempJob);
        
        int wandering = 0;
        int banished = 0;
        int tooCrowded = 0;
        int noMainInterest = 0;
        int queueTooLong = 0;
        int emptyCabinets = 0;
        
        // Each exit falls into at most one reason: flags are tested in order and the first match
        // wins. Exits that made a purchase, or that match no listed flag, count toward grumpy but
        // toward no reason.
        foreach (var record in groupRecords.Where(r => r.Type == CustomerRecord.EventType.Exit))
        {
            if (record.Mood.HasFlag(Customer.Mood.DidNotEnter))
            {
                if (record.Mood.HasFlag(Customer.Mood.NoMainCategoryProducts))
                    ++noMainInterest;
                else if (record.Mood.HasFlag(Customer.Mood.TooLongQueue))
                    ++queueTooLong;
                else if (record.Mood.HasFlag(Customer.Mood.NoKeyPotionFound))
                {
                    // On a miss num is 0, so the first sighting stores 1.
                    keyPotions.TryGetValue(record.KeyRecipeId, out var num);
                    keyPotions[record.KeyRecipeId] = num + 1;
                }
                else if (record.Mood.HasFlag(Customer.Mood.EmptyCabinets))
                    ++emptyCabinets;
            } 
            else if (!record.Mood.HasFlag(Customer.Mood.MadeAPurchase))
            {
                if (record.Mood.HasFlag(Customer.Mood.CabinetsTooCrowded) && record.Mood.HasFlag(Customer.Mood.VisitedAllRooms))
                    ++tooCrowded;
                else if (record.Mood.HasFlag(Customer.Mood.VisitedAllRooms) && !record.Mood.HasFlag(Customer.Mood.OutOfAP))
                    ++wandering;
                else if (record.Mood.HasFlag(Customer.Mood.OutOfAP))
                    ++banished;
            }
        }
        
        var font = Localize.GetFontName("Default Bold");
        
        // Builds the grumpy tooltip as up to two titled sections, not-buying reasons first,
        // separated by a blank line.
        if (total - happy > 0)
        {
            string text = "";
            
            if (wandering > 0 || banished > 0)
            {
                string title = Localize.GetText("UI/DailyReport/DidNotBuy");
                
                var reasons = new List<string>();

                if (wandering > 0)
                {
                    string reason = Localize.GetText("UI/DailyReport/NoAppeal");
                    reasons.Add($"<color=#626160>{wandering} x </color><indent=48px>{reason}</indent>");
                }

                if (banished > 0)
                {
                    string reason = Localize.GetText("UI/DailyReport/OutOfAP");
                    reasons.Add($"<color=#626160>{banished} x </color><indent=48px>{reason}</indent>");
                }

                if (tooCrowded > 0)
                {
                    string reason = Localize.GetText("UI/DailyReport/TooCrowded");
                    reasons.Add($"<color=#626160>{tooCrowded} x </color><indent=48px>{reason}</indent>");
                }
                
                string reasonsText = String.Join("\n", reasons);
                text = $"<font=\"{font}\">{title}</font>\n{reasonsText}";
            }
            
            if (noMainInterest > 0 || queueTooLong > 0 || emptyCabinets > 0 || keyPotions.IsEmpty == false)
            {
                string title = Localize.GetText("UI/DailyReport/DidNotEnter");

                var reasons = new List<string>();

                if (keyPotions.IsEmpty == false)
                {
                    AddMissingKeyPotions(reasons, keyPotions);
                }
                
                if (noMainInterest > 0)
                {
                    string reason = Localize.GetText("UI/DailyReport/NoMainInterest");
                    reasons.Add($"<color=#626160>{noMainInterest} x </color><indent=48px>{reason}</indent>");
                }

                if (queueTooLong > 0)
                {
                    string reason = Localize.GetText("UI/DailyReport/QueueTooLong");
                    reasons.Add($"<color=#626160>{queueTooLong} x </color><indent=48px>{reason}</indent>");
                }

                if (emptyCabinets > 0)
                {
                    string reason = Localize.GetText("UI/DailyReport/EmptyCabinets");
                    reasons.Add($"<color=#626160>{emptyCabinets} x </color><indent=48px>{reason}</indent>");
                }
                
                string reasonsText = String.Join("\n", reasons);
                if (text != "")
                    text += "\n\n";
                text += $"<font=\"{font}\">{title}</font>\n{reasonsText}";
            }
            
            container.grumpyTooltip.SetText(text, alignment: TextAlignmentOptions.Left);
        }

        // Purchases are tallied only for groups with at least one happy exit, so other groups'
        // sales never reach _potionSales or the graphs.
        if (happy > 0)
        {
            string title = Localize.GetText("UI/DailyReport/PotionsBought");
            
            // Groups purchase events by product entity, most sold first.
            var stats = groupRecords
                .Where(r => r.Type == CustomerRecord.EventType.Purchase)
                .GroupBy(r => r.Product)
                .OrderByDescending(g => g.Count())
                .Select(g => new { Potion = g.Key, Sales = g.Count() }
                );
            
            var reasons = new List<string>();
            foreach (var stat in stats)
            {
                var potion = em.GetComponentData<Potion>(stat.Potion);
                reasons.Add($"<color=#626160>{stat.Sales} x </color><indent=48px>{potion.Name}</indent>");

                // Adds this group's sales to the totals across all groups.
                _potionSales.TryGetValue(stat.Potion, out var num);
                _potionSales[stat.Potion] = num + stat.Sales;
            }
            
            string reasonsText = String.Join("\n", reasons);
            string text = $"<font=\"{font}\">{title}</font>\n\n{reasonsText}";
            container.happyTooltip.SetText(text, alignment: TextAlignmentOptions.Left);
        }

        container.SetGraphValues(numGroupCustomers, happy, total - happy);
        
        keyPotions.Dispose();
    }

    /// <summary>
    /// Lists each missing key recipe by localized name, highest count first; for counts A:3 and
    /// B:5, B's line comes first.
    /// </summary>
    private void AddMissingKeyPotions(List<string> reasons, NativeHashMap<Guid, int> potions)
    {
        var potionsList = potions.GetKeyArray(Allocator.Temp)
            .Select(r => (Database.GetItem<PotionRecipe>(r).LocalizedNameWithIcons, potions[r]))
            .OrderByDescending(i => i.Item2);

        foreach (var (potion, count) in potionsList)
        {
            string reason = Localize.GetText("UI/DailyReport/NoKeyPotion", potion);
            reasons.Add($"<color=#626160>{count} x </color><indent=48px>{reason}</indent>");   
        }
    }

    public void ShowPotionGraphs()
    {
        // Ranks potions by total sales, most first.
        var sorted = _potionSales.Keys.OrderByDescending(p => _potionSales[p]).ToArray();
        
        // Bars are scaled against the top seller, so it gets length 1; with sales of 8 and 4 the
        // bars get 1 and 0.5. maxSold is 0 only when nothing sold, and then the loop never
        // divides.
        float maxSold = _potionSales.Count > 0 ? _potionSales.Values.Max() : 0;
        for (int i = 0; i < salesGraphs.Length; ++i)
        {
            if (i < sorted.Length)
            {
                // Change is this window's sales minus purchases of the same potion entity in the
                // previous window; 6 now and 4 before gives 2.
                int previousSales = _previousDayRecords.Count(r => r.Type == CustomerRecord.EventType.Purchase && r.Product == sorted[i]);
                salesGraphs[i].SetPotion(sorted[i], _potionSales[sorted[i]] / maxSold, _potionSales[sorted[i]], _potionSales[sorted[i]] - previousSales);
            }
            else
            {
                // Entity.Null hides the unused graph.
                salesGraphs[i].SetPotion(Entity.Null, 0, 0, 0);
            }
            
            salesGraphs[i].OnHover = OnPotionHover;
        }
    }
    
    public void OnPotionHover(Entity product, bool hoverOn)
    {
        if (hoverOn)
        {
            var em = World.DefaultGameObjectInjectionWorld.EntityManager;
            // Hovering over an empty slot or a non-potion entity shows nothing.
            if (product != Entity.Null && em.HasComponent<Potion>(product))
            {
                potionHover.gameObject.SetActive(true);
                
                var potion = em.GetComponentData<Potion>(product);
                var ledgerProductData = GameManager.UIManager.ledgerPanel.productsPanel.GetPotion(potion.Id);
                potionHover.Initialize(ledgerProductData);
            }
        }
        else
        {
            potionHover.gameObject.SetActive(false);
        }
    }
}
