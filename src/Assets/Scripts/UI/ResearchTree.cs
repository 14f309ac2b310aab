/*
 * Builds and runs the research ledger panel. Show pauses game time, blocks entity panels, time
 * control and save/load, and records the lab level passed in and the highest first skill value
 * among workers. It then rebuilds the grid and switches input to the research action map. Hide
 * reverses these steps, but resumes time and save/load only when the event dialogue was not
 * minimized. CreateBoxes lays out three category bands with two columns per level, and
 * InstantiateBox places each ResearchItemBox with its connector lines. A click selects an item
 * already in progress, or asks for confirmation, spends tycoon points and reports the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using Unity.Entities;
using TMPro;
using Unity.Collections;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class ResearchTree : MonoBehaviour, IHideable
{
    public GameObject itemBoxPrefab;
    public GameObject connectorPrefab;
    public ScrollRect scrollRect;
    public Sprite openConnectorSprite;
    public Sprite closedConnectorSprite;
    public Transform layout;
    public float columnSpacing;
    public float columnWidth;
    public float boxHeight;
    public float boxMargin;
    public float boxSpacing;
    public float categoryHeight;
    public float connectorOffset;

    /// <summary>
    /// Invoked with the item id when an ongoing item is clicked or a purchase is confirmed, and
    /// with Guid.Empty from the close button.
    /// </summary>
    public Action<Guid> OnItemSelected;
    
    public bool IsVisible { get; set; }

    /// <summary>
    /// Highest level the layout loop visits. Items whose level lies outside 1 to 5 keep the default
    /// Column 0.
    /// </summary>
    private const int MaxLevel = 5;
    
    private int _maxResearchLevel;
    private int _maxWorkerLevel;

    /// <summary>
    /// Values combine by OR; a lab level and a worker level that are both too low give 3.
    /// </summary>
    [Flags]
    public enum ItemMissing
    {
        None = 0,
        LabLevelTooLow = 1,
        WorkerLevelTooLow = 2,
        MissingDependencies = 4,
    }
    
    /// <summary>
    /// Per-item layout record. CreateBoxes fills Column, Row and Order in separate passes, and
    /// InstantiateBox may downgrade State and add Missing flags.
    /// </summary>
    private class ItemBox
    {
        public Guid ResearchId;
        public ResearchState State;
        public ItemMissing Missing;
        public ResearchItemBox Box;
        public int Level;
        public int Column;
        public int Row;
        public int Order;
        public int PhasesRemaining;
    }
    private List<ItemBox>[] _boxes;

    public void Show(int maxResearchLevel)
    {
        // Guard so repeated calls don't subscribe OnExitKey twice or pause twice.
        if (IsVisible) return;
        
        AudioManager.PlayAudio("ui_ledger_open", this.gameObject);
        
        IsVisible = true;
        GetComponent<PanelFader>().Show(true);
        GameManager.UIManager.BlockEntityPanels = true;
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);
        GameManager.UIManager.BlockTimeControl = true;
        GameManager.SaveManager.EnableSaveLoad = false;
        _maxResearchLevel = maxResearchLevel;

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        // Get the max skill level for workers.
        var workerQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
        // Reads the first entry of each worker's Skill buffer, so every worker needs at least one
        // entry. With no workers the maximum stays 0, and every item of level 1 or higher becomes
        // Unavailable with WorkerLevelTooLow.
        var workerEntities = workerQuery.ToEntityArray(Allocator.Temp);
        _maxWorkerLevel = 0;
        foreach (var entity in workerEntities)
        {
            var skills = entityManager.GetBuffer<Worker.Skill>(entity);
            _maxWorkerLevel = Mathf.Max(_maxWorkerLevel, skills[0].Value);
        }

        // Must run after both maximum levels are set, because InstantiateBox compares item levels
        // against them.
        CreateBoxes();
        
        GameManager.Tutorial.ActivateTutorial("TB_10B.2");

        var researchEntity = GameManager.Research.GetEntity();
        var unlocked = entityManager.GetBuffer<UnlockedResearchItem>(researchEntity);
        // Checked on every open; the achievement fires once the unlocked count reaches the
        // configured threshold.
        if (unlocked.Length >= GameManager.Config.achievements.numResearchGoalsUnlocked)
        {
            GameManager.Instance.Achievements.UnlockAchievement("ACH_RESEARCH_GOALS");
        }

        // Hide removes this same handler, which keeps subscriptions balanced across open and
        // close.
        GameManager.Input.Actions.Research.Exit.performed += OnExitKey;
        GameManager.Input.ChangeControls(GameManager.Input.Actions.Research);
    }

    public void OnExitKey(InputAction.CallbackContext ctx)
    {
        Hide();
    }

    public void Hide()
    {
        if (!IsVisible) return;
        
        AudioManager.PlayAudio("ui_ledger_close", this.gameObject);

        IsVisible = false;
        GetComponent<PanelFader>().Show(false);
        
        GameManager.UIManager.BlockEntityPanels = false;
        GameManager.UIManager.BlockTimeControl = false;

        // Requires DialogueManager.DialogueUI to be an EventDialogueUI. While the dialogue is
        // minimized, time stays paused and save/load stays disabled.
        if (!((EventDialogueUI)DialogueManager.DialogueUI).WasMinimized)
        {
            World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();

            GameManager.SaveManager.EnableSaveLoad = true;
        }
        
        GameManager.InfoMode.OnResearch(false);
        
        GameManager.Input.Actions.Research.Exit.performed -= OnExitKey;
        GameManager.Input.ChangeControls(GameManager.Input.Actions.MainView);
    }

    private void Update()
    {
        // Horizontal scroll only. Holding the middle mouse button replaces the move action with
        // the mouse delta, which config can invert per axis. Example: position 0.5, delta.x 2,
        // speed 0.1 and deltaTime 0.02 give 0.504, clamped to the range 0 to 1.
        Vector2 delta = GameManager.Input.Actions.Research.Move.ReadValue<Vector2>();

        if (UnityEngine.InputSystem.Mouse.current.middleButton.isPressed)
        {
            delta = UnityEngine.InputSystem.Mouse.current.delta.ReadValue();
            if (GameManager.Config.ui.middleMouseInvertX) delta.x = -delta.x;
            if (GameManager.Config.ui.middleMouseInvertY) delta.y = -delta.y;
        }

        float destination = scrollRect.normalizedPosition.x;
        destination += delta.x * GameManager.Config.ui.researchViewScrollSpeed * Time.deltaTime;
        destination = Mathf.Clamp01(destination);
        scrollRect.normalizedPosition = new Vector2(destination, scrollRect.normalizedPosition.y);
    }

    public void OnCloseButton()
    {
        // Reports Guid.Empty before hiding, so listeners can clear their selection.
        OnItemSelected?.Invoke(Guid.Empty);
        Hide();
    }

    private void OnItemClicked(Database.ResearchItem item)
    {
        // Clicks on items that are already unlocked do nothing.
        if (GameManager.Research.IsItemUnlocked(item.Id))
        {
            return;
        }
        
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var containerEntity = GameManager.Singletons.GetEntity<WorkPhaseContainer>();
        var statusBuffer = entityManager.GetBuffer<WorkPhaseStatus>(containerEntity);

        // An index of -1 means there is no work phase status for this item with a null entity, so
        // research hasn't started.
        WorkPhaseManager.GetStatus(statusBuffer, item.Id, Entity.Null, out var index);
        
        // If the item is already researching, dismiss the ledger and select it.
        if (index != -1)
        {
            OnItemSelected?.Invoke(item.Id);
            Hide();
            return;
        }

        // Otherwise, parse the item, ask for researching confirmation.
        GameManager.UIManager.ShowModalDimmer(true);
        
        var gameState = GameManager.Instance.GetGameState();
        if (gameState.GetTycoonPoints() < item.TPCost)
        {
            // Example: a cost of 50 with 30 points shows 20 needed.
            int pointsNeeded = item.TPCost - gameState.GetTycoonPoints();
            GameManager.UIManager.ShowConfirmDialog(
                Localize.GetText("UI/NotEnoughTP"),
                Localize.FormatText("UI/Research/TPNeeded", pointsNeeded),
                Localize.GetText("UI/Cancel"),
                null,
                result => {
                    GameManager.UIManager.ShowModalDimmer(false);
                }
                );
            return;
        }
        
        string text = Localize.FormatText("UI/Research/Confirm", item.TPCost);
        GameManager.UIManager.ShowConfirmDialog(item.LocalizedName, text, Localize.GetText("UI/Yes"),
            Localize.GetText("UI/No"), result => OnConfirmDialogReady(result, item));
    }

    private void OnConfirmDialogReady(ConfirmDialogResult result, Database.ResearchItem item)
    {
        // Any result other than Ok only removes the dimmer and leaves the ledger open.
        GameManager.UIManager.ShowModalDimmer(false);

        if (result == ConfirmDialogResult.Ok)
        {
            var gameState = GameManager.Instance.GetGameState();
            // The game state is read, reduced by the cost and stored back through SetGameState
            // before the selection is reported.
            gameState.ChangeTycoonPoints(-item.TPCost);
            GameManager.Instance.SetGameState(gameState);

            OnItemSelected?.Invoke(item.Id);
            Hide();
        }
    }
    
    public void CreateBoxes()
    {
        // Clear out existing objects.
        foreach (Transform child in layout)
        {
            // Destroy is deferred to the end of the frame, so the old children still exist while
            // the new ones are added.
            Destroy(child.gameObject);
        }

        // Categories are the enum values 1 to 3 cast to int; each occupies its own vertical band.
        for (int category = 1; category <= 3; category++)
        {
            // Only add items in this category.
            var categoryItems = from i in Database.GetItems<Database.ResearchItem>()
                where (int)i.Category == category
                select i;
        
            // A level with no items gives an empty sequence from the lookup.
            var itemsByLevel = categoryItems.ToLookup(i => i.Level);
        
            // Create item boxes for all items and map them by ID.
            var boxes = new Dictionary<Guid, ItemBox>();
            // Ids of items that are prerequisites of another item on the same level.
            var preqLevels = new HashSet<Guid>();
            foreach (var item in categoryItems)
            {
                var state = GameManager.Research.GetItemState(item.Id, out var phasesRemaining, out var missing);
                
                // Track the missing reasons for the item boxes.
                boxes.Add(item.Id, new ItemBox()
                {
                    ResearchId = item.Id,
                    State = state,
                    Missing = missing,
                    Level = item.Level,
                    PhasesRemaining = phasesRemaining
                });
                
                foreach (var preqId in item.Prerequisites)
                {
                    var prerequisite = Database.GetItem<Database.ResearchItem>(preqId);
                    if (prerequisite.Level == item.Level) preqLevels.Add(prerequisite.Id);
                }
            }
        
            // Sort item boxes into grid locations. Start at level 5 so they can be positioned above the prerequisites.
            for (int lvl = MaxLevel; lvl >= 1; lvl--)
            {
                foreach (var item in itemsByLevel[lvl])
                {
                    // Special condition to determine whether there needs to be a spacer at the beginning of the level.
                    // This is true if the item has no prerequisites and is not a prerequisite of an item on its own level,
                    // OR if any of its prerequisites are on the same level as it.
                    bool hasSpacer = false;
                    // Column is twice the level index, plus 1 for a spacer. Example at level 2: an
                    // item whose prerequisite is also level 2 goes to column 3, that prerequisite
                    // goes to column 2, and a lone item with no prerequisites also goes to column
                    // 3.
                    if (item.Prerequisites.Length == 0)
                    {
                        hasSpacer = !preqLevels.Contains(item.Id);
                    }
                    else
                    {
                        for (int j = 0; j < item.Prerequisites.Length; j++)
                        {
                            if (item.Prerequisites[j] != Guid.Empty)
                            {
                                var prereq = Database.GetItem<Database.ResearchItem>(item.Prerequisites[j]);
                                if (prereq.Level == item.Level)
                                {
                                    hasSpacer = true;
                                }
                            }
                        }
                    }

                    if (hasSpacer)
                    {
                        boxes[item.Id].Column = (item.Level - 1) * 2 + 1;
                    }
                    else
                    {
                        boxes[item.Id].Column = (item.Level - 1) * 2;
                    }

                    // Rows 1 and 2 come from data; the default 0 means normal stacking.
                    if (item.Row > 0)
                    {
                        boxes[item.Id].Row = item.Row;
                    }
                }
            }
        
            // Group boxes by column, descending.
            var sortedColumns = from b in boxes.Values group b by b.Column into g orderby g.Key descending select g;
            // Columns run right to left, so a box's Order is already set when it is copied to its
            // single prerequisite. A box with several prerequisites gives each one its index j.
            // Later writes overwrite earlier ones, and every prerequisite id must be a box in the
            // same category.
            foreach (var g in sortedColumns)
            {
                foreach (var b in g)
                {
                    var item = Database.GetItem<Database.ResearchItem>(b.ResearchId);
                
                    // If this box has a single prerequisite, match its order.
                    // This makes the connector lines straighter.
                    if (item.Prerequisites.Length == 1)
                    {
                        boxes[item.Prerequisites[0]].Order = boxes[item.Id].Order;
                        var other = Database.GetItem<Database.ResearchItem>(item.Prerequisites[0]);
                    }
                    else
                    {
                        for (int j = 0; j < item.Prerequisites.Length; j++)
                        {
                            if (item.Prerequisites[j] != Guid.Empty)
                            {
                                boxes[item.Prerequisites[j]].Order = j;
                                var other = Database.GetItem<Database.ResearchItem>(item.Prerequisites[j]);
                            }
                        }
                    }
                }
            }
        
            // Create item boxes under one another, iterating through columns by category.
            // Sort by order to enforce consistent placement.
            float categoryCenter = -((category - 1) * categoryHeight + (categoryHeight / 2));
            foreach (var g in sortedColumns)
            {
                int bgIndex = 0;
                var sortedBoxes = from b in g orderby b.Order select b;

                float y;
                // Example with center -450, boxHeight 100 and boxSpacing 20: a lone box sits at
                // -400, while stacked boxes start at -340 and step down to -460.
                if (sortedBoxes.Count() == 1)
                {
                    // If there's only one item, center it.
                    y = (categoryCenter + (boxHeight / 2));
                }
                else
                {
                    // If there's multiple items in this column, the first one needs a spacer above it.
                    y = (categoryCenter + boxHeight + (boxSpacing / 2));
                }
                
                // Instantiate the box prefabs.
                foreach (var b in sortedBoxes)
                {
                    // Row 1 shows above the other boxes, which need to be in the categories.
                    if (b.Row == 1)
                    {
                        y = (categoryCenter + boxHeight + (boxSpacing / 2));
                        InstantiateBox(b, y, categoryCenter, 0);
                    }
                    
                    // Row 2 shows below the other boxes.
                    else if (b.Row == 2)
                    {
                        y = (categoryCenter - (boxSpacing / 2));
                        InstantiateBox(b, y, categoryCenter, 1);
                    }
                    else
                    {
                        InstantiateBox(b, y, categoryCenter, bgIndex);
                        bgIndex += 1;
                        y -= (boxHeight + boxSpacing);
                    }
                }
            }
        }
    }

    /// <summary>
    /// May change box.State and box.Missing in place before SetItem. Both level checks can apply
    /// together.
    /// </summary>
    void InstantiateBox(ItemBox box, float y, float categoryCenter, int index)
    {
        var item = Database.GetItem<Database.ResearchItem>(box.ResearchId);
        var itemGo = Instantiate(itemBoxPrefab);
        var itemBox = itemGo.GetComponent<ResearchItemBox>();
        
        // In case this item's level is higher than the connected Advanced Research Lab,
        // override state and missing flags.
        if (item.Level > _maxResearchLevel)
        {
            box.State = ResearchState.Unavailable;
            box.Missing |= ItemMissing.LabLevelTooLow;
        }

        itemBox.MaxLabLevel = _maxResearchLevel;
        
        // In case a research item requires a higher worker level than what's available, override state and missing flags.
        if (item.Level > _maxWorkerLevel)
        {
            box.State = ResearchState.Unavailable;
            box.Missing |= ItemMissing.WorkerLevelTooLow;
        }
        
        itemBox.SetItem(item, box.State, item.NumPhases, box.Missing);
        itemBox.ShowLevel = false;
        
        itemBox.OnClick = OnItemClicked;
        
        var rectTransform = (RectTransform)itemGo.transform;
        rectTransform.SetParent(layout, false);
        // Example: columnSpacing 20, columnWidth 200 and Column 3 give x = 20 + 220 × 3 = 680.
        rectTransform.anchoredPosition = new Vector2(
            columnSpacing + ((columnWidth + columnSpacing) * box.Column), y);
        
        // Create connector lines to previous boxes.
        float connectorY = categoryCenter + connectorOffset;
        if (item.Prerequisites.Length == 1)
        {
            connectorY -= (index * connectorOffset * 2);
        }
        for (int j = 0; j < item.Prerequisites.Length; j++)
        {
            var unlocked = GameManager.Research.IsItemUnlocked(item.Prerequisites[j]);
            
            var connectorGo = Instantiate(connectorPrefab);
            var connector = (RectTransform)connectorGo.transform;
            connector.SetParent(layout, false);
            var x = rectTransform.anchoredPosition.x;
            connector.anchoredPosition = new Vector2(x, connectorY);
            // The open sprite marks a prerequisite that is already unlocked.
            connectorGo.GetComponent<Image>().sprite = unlocked ? openConnectorSprite : closedConnectorSprite;
            connectorY -= (connectorOffset * 2);
        }
        
        var tutorialElement = itemGo.GetComponent<InfoModeElement>();
        if (tutorialElement != null)
        {
            tutorialElement.Initialize();
        }
    }

    /// <summary>
    /// Asks the tutorial graphics to update, since the rects registered by ResearchItemBox.SetItem
    /// move when the content scrolls.
    /// </summary>
    public void ScrollviewChanged()
    {
        GameManager.Tutorial.Graphics.UpdateGraphics();
    }
}
