/*
 * Drives the ledger's workers page and the worker panels on a new game, then checks the worker
 * entities they change. The areas covered are hiring, hire offers, customisation, renaming,
 * dismissal, mood and its boost, mood breaks, experience, promotion and resting without quarters.
 * Workers reads the AssignOrders system's worker query as the list of workers, and Element opens
 * the ledger on its workers page and a tab and returns the first matching row. Workers are added
 * and their stats set through Lua, and frames run between a change and its check so the systems
 * can apply it.
 */
using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class WorkerTests
{
    static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;
    static GameState State => GameManager.Instance.GetGameState();

    /// <summary>
    /// The array is empty when no worker exists.
    /// </summary>
    static Entity[] Workers() =>
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery.ToEntityArray(Unity.Collections.Allocator.Temp).ToArray();

    // The ledger's workers page (its button, then the tab's click) on the given tab: 0 current workers, 1 hire.
    internal static LedgerWorkersListElement Element(int tab, System.Func<LedgerWorkerStats, bool> which)
    {
        var ledger = GameManager.UIManager.ledgerPanel;
        // Frames before Show let recent changes, such as a Lua-added worker, reach the ledger.
        StartedGame.Frames(10);
        ledger.Show();
        // Toggles[1] is the workers page, chosen the way a click would choose it.
        ledger.Toggles[1].onValueChanged.Invoke(true);
        StartedGame.Frames(10);
        ledger.workersPanel.Toggles[tab].onValueChanged.Invoke(true);
        StartedGame.Frames(2);
        // A row counts only if it holds a worker and has its panel for the tab active: the hire
        // panel on tab 1, the current panel otherwise. First throws when no row matches.
        return Object.FindObjectsOfType<LedgerWorkersListElement>().First(e => e.CurrentWorker != null && (tab == 1 ? e.hirePanel : e.currentPanel).activeSelf && which(e.CurrentWorker));
    }

    [Fact]
    public void AHiredWorkerIsMadeWithItsOfferAndAllowedEverywhere()
    {
        StartedGame.NewGame();
        // Fifty tycoon points cover the hire's cost.
        Lua.Run("AddTycoonPoints(50)");
        var element = Element(1, w => true);
        var stats = element.CurrentWorker;
        element.OnHireWorker();
        // Credits and points are read after the hire is asked for but before it is confirmed.
        var (credits, points) = (State.Credits, State.TycoonPoints);
        Assert.Equal($"Hire {stats.name}?", GameManager.UIManager.confirmDialog.Title);
        GameManager.UIManager.confirmDialog.OnConfirmButton();

        // The hire costs the offer's wage rounded to an integer, so 12.6 costs 13 credits.
        Assert.Equal(credits - Mathf.RoundToInt(stats.values.wage), State.Credits);
        // Tycoon points are fractional and compared to three decimals.
        Assert.Equal(points - stats.values.tycoonPoints, State.TycoonPoints, 3);
        var worker = Assert.Single(Workers());
        Assert.Equal(stats.name, Manager.GetComponentData<NPC.State>(worker).Name.ToString());
        Assert.Equal(stats.skinName, Manager.GetComponentData<AnimationSkin>(worker).DefaultSkinName.ToString());
        Assert.Equal(Mathf.RoundToInt(stats.values.wage), Manager.GetComponentData<Worker.State>(worker).Wage);
        // Skills and traits must match the offer element by element, in order.
        Assert.Equal(stats.skills.Select(s => s.value), Manager.GetBuffer<Worker.Skill>(worker).AsNativeArray().Select(s => s.Value));
        Assert.Equal(stats.traits, Manager.GetBuffer<WorkerTraitEntry>(worker).AsNativeArray().Select(t => t.Type));

        StartedGame.Frames(300);
        Assert.True(Manager.HasComponent<WorkerAssignments.Initialized>(worker)); // allowed in every room there is

        Lua.Run("AddWorker(\"Bob\")");
        StartedGame.Frames(10);
        Assert.Equal(2, Workers().Length);
        // A worker added by Lua joins the hired one.
        Assert.Contains(Workers(), w => Manager.GetComponentData<NPC.State>(w).Name.ToString() == "Bob");
    }

    // A worker who comes while the ledger lists the workers of one skill (its filter clicked) is listed at its next refresh.
    [Fact]
    public void AWorkerWhoComesWhileTheLedgerListsOneSkillIsListedAtItsNextRefresh()
    {
        StartedGame.NewGame();
        Lua.Run("AddWorker(\"Sue\", \"Worker Ash\", {1, 0, 0, 1, 1, 0})");
        Element(0, w => w.name == "Sue");
        GameManager.UIManager.ledgerPanel.workersPanel.OnFilterWorkers(true, Worker.SkillType.Alchemy); // the Alchemy filter's click
        StartedGame.Frames(10);
        // ErrorsLogged collects the errors logged while the action runs, and the refresh must list
        // the newcomer without any.
        var errors = QuestTests.ErrorsLogged(() =>
        {
            Lua.Run("AddWorker(\"Ann\", \"Worker Ash\", {2, 0, 0, 1, 1, 0})");
            StartedGame.Frames(330); // the ledger's refresh, every five seconds
        });
        Assert.Empty(errors);
        // The new worker has alchemy, so the Alchemy filter lists him on the current tab.
        Assert.Contains(Object.FindObjectsOfType<LedgerWorkersListElement>(), e => e.CurrentWorker?.name == "Ann" && e.currentPanel.activeSelf);
    }

    /// <summary>
    /// Counts the rows that show a worker on the hire panel, which are the open hire offers.
    /// </summary>
    static int Offers()
    {
        Element(1, w => true);
        return Object.FindObjectsOfType<LedgerWorkersListElement>().Count(e => e.CurrentWorker != null && e.hirePanel.activeSelf);
    }

    [Fact]
    public void TheHireOffersLoseSomeAndGainNewOnesAtTheirHours()
    {
        StartedGame.NewGame();
        var generation = GameManager.Config.workers.workerGeneration;
        var offers = Offers();
        BankLoanTests.SkipToHour(generation.RemoveWorkersHour);
        StartedGame.Frames(40);
        var left = Offers();
        // With 8 offers, a minimum of 1, a maximum of 3 and 2 forced professions, between 5 and 9
        // offers remain.
        Assert.InRange(left, offers - generation.RemoveWorkersMax, offers - generation.RemoveWorkersMin + generation.forced.Count); // a forced profession removed is offered again

        BankLoanTests.SkipToHour(generation.NewWorkersHour);
        StartedGame.Frames(40);
        // At least NewWorkersMin offers are added, capped at MaxHireableWorkers. With 5 left, a
        // minimum of 2 and a cap of 10, the count lands between 7 and 10.
        Assert.InRange(Offers(), System.Math.Min(left + generation.NewWorkersMin, generation.MaxHireableWorkers), generation.MaxHireableWorkers);
    }

    [Fact]
    public void HiringWithTooFewTycoonPointsOrCreditsShowsWhyAndHiresNobody()
    {
        StartedGame.NewGame(); // a new game's few tycoon points
        var element = Element(1, w => true);
        var points = State.TycoonPoints;
        element.OnHireWorker();
        // When points are short, the dialog's title is the worker's name alone and its details
        // start with "Not enough".
        Assert.Equal(element.CurrentWorker.name, GameManager.UIManager.confirmDialog.Title);
        Assert.StartsWith("Not enough", GameManager.UIManager.confirmDialog.Details);
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        Assert.Equal(points, State.TycoonPoints, 3);

        Lua.Run("AddTycoonPoints(50)");
        // Adding 1 minus the current credits leaves exactly 1; with 500 credits, the transaction
        // is -499.
        Ledger.CreateTransaction(new Ledger.TransactionEvent { Category = Ledger.TransactionCategory.Credits, Credits = 1 - State.Credits });
        StartedGame.Frames(10);
        element.OnHireWorker();
        // With points enough, credits are now the reason given.
        Assert.Equal("Not enough credits.", GameManager.UIManager.confirmDialog.Details);
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        StartedGame.Frames(10);
        // Neither refused hire made a worker or took credits.
        Assert.Empty(Workers());
        Assert.Equal(1, State.Credits);
    }

    [Fact]
    public void AWorkerIsCustomisedAndRenamed()
    {
        StartedGame.NewGame();
        Lua.Run("AddWorker(\"Bob\")");
        var element = Element(0, w => w.name == "Bob");
        var worker = element.CurrentWorker.entity;

        element.OnCustomizeButton();
        var panel = Object.FindObjectsOfType<WorkerCustomizationPanel>().Last();
        // The name, the uniform's skill and colour, and the head are set on the panel and applied
        // together on Accept.
        panel.OnWorkerNameChanged("Zed");
        panel.OnSkill("Alchemist");
        panel.OnColor("Rose");
        panel.OnHead(1);
        panel.OnAcceptButton();
        StartedGame.Frames(2);
        Assert.Equal("Zed", Manager.GetComponentData<NPC.State>(worker).Name.ToString());
        // The default skin becomes Template, and the uniform name is the skill and colour joined
        // by a space.
        Assert.Equal("Template", Manager.GetComponentData<AnimationSkin>(worker).DefaultSkinName.ToString());
        Assert.Equal("Alchemist Rose", Manager.GetComponentData<AnimationSkin>(worker).UniformSkinName.ToString());

        // The row is found again under the new name.
        element = Element(0, w => w.name == "Zed");
        element.OnRenameButton();
        var dialog = Object.FindObjectOfType<RenameDialog>();
        dialog.nameInput.text = "Ulla";
        // The rename dialog applies the typed name on confirm.
        dialog.OnConfirmButton();
        StartedGame.Frames(2);
        Assert.Equal("Ulla", Manager.GetComponentData<NPC.State>(worker).Name.ToString());

        Lua.Run("AddWorker(\"Wendy\", \"Special Trailer Witch Rose\")"); // a special skin: head and outfit locked
        Element(0, w => w.name == "Wendy").OnCustomizeButton();
        panel = Object.FindObjectsOfType<WorkerCustomizationPanel>().Last();
        // Every option the panel lists as lockable is disabled for the special skin. Colour 7 is
        // off while colour 0 stays available.
        Assert.All(panel.disableOptions, option => Assert.False(option.interactable));
        Assert.False(panel.colors[7].interactable);
        Assert.True(panel.colors[0].interactable);
        panel.OnCloseButton();
    }

    // A name typed over and then put back as it was is no change: the worker keeps it.
    [Fact]
    public void ANameTypedAndPutBackIsKept()
    {
        StartedGame.NewGame();
        Lua.Run("AddWorker(\"Bob\")");
        var element = Element(0, w => w.name == "Bob");
        var worker = element.CurrentWorker.entity;

        element.OnCustomizeButton();
        var panel = Object.FindObjectsOfType<WorkerCustomizationPanel>().Last();
        panel.OnWorkerNameChanged("Bobby");
        // Typed back to the original, the name is left unchanged after Accept.
        panel.OnWorkerNameChanged("Bob");
        panel.OnAcceptButton();
        StartedGame.Frames(2);
        Assert.Equal("Bob", Manager.GetComponentData<NPC.State>(worker).Name.ToString());
    }

    // Every uniform (skill and colour) and head the customisation panel offers has its portrait in the ledger.
    [Fact]
    public void EachUniformAndHeadAWorkerIsCustomisedToHasItsPortrait()
    {
        StartedGame.NewGame();
        Lua.Run("AddWorker(\"Bob\", \"Worker Ash\", {1, 1, 1, 1, 1, 1})");
        var element = Element(0, w => w.name == "Bob");
        var errors = new System.Collections.Generic.List<string>();
        // Anything logged other than a plain log or a warning counts as an error.
        void Log(string text, string trace, LogType type) { if (type != LogType.Log && type != LogType.Warning) errors.Add(text); }
        Debug.LogMessageReceived += Log;
        try
        {
            // Six skills times eight colours give 48 customisations, each accepted and given one
            // frame.
            foreach (var skill in new[] { "Alchemist", "Operator", "Clerk", "Gardener", "Greaser", "Manager" })
                foreach (var colour in new[] { "Lavender", "Rose", "Magnolia", "Charcoal", "Moss", "Flamingo", "Sand", "Xmas" })
                {
                    element.OnCustomizeButton();
                    var panel = Object.FindObjectsOfType<WorkerCustomizationPanel>().Last();
                    panel.OnSkill(skill);
                    panel.OnColor(colour);
                    panel.OnHead(1);
                    panel.OnAcceptButton();
                    StartedGame.Frames(1);
                }
        }
        finally
        {
            // Removing the handler in finally keeps it from staying on Unity's log event for later
            // tests when a step throws.
            Debug.LogMessageReceived -= Log;
        }
        Assert.Empty(errors);
    }

    [Fact]
    public void ADismissedIdleWorkerIsGone()
    {
        StartedGame.NewGame();
        Lua.Run("AddWorker(\"Bob\")");
        var element = Element(0, w => w.name == "Bob");
        var worker = element.CurrentWorker.entity;
        element.OnDismissWorker();
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        // Sixty frames give the idle worker time to leave.
        StartedGame.Frames(60);
        Assert.False(Manager.Exists(worker));
        Assert.Empty(Workers());
        Assert.Equal(0, Manager.CreateEntityQuery(typeof(WorkerAssignments.Cached)).CalculateEntityCount()); // its assignments cleaned up
    }

    /// <summary>
    /// Reads a worker's state by name; First throws when no worker has it.
    /// </summary>
    static Worker.State WorkerState(string name) =>
        Manager.GetComponentData<Worker.State>(Workers().First(w => Manager.GetComponentData<NPC.State>(w).Name.ToString() == name));

    [Fact]
    public void MoodSetFromLuaGivesItsStatusAndTheBoostButtonLiftsIt()
    {
        StartedGame.NewGame();
        Lua.Run("AddWorker(\"Bob\")");
        Lua.Run("SetWorkerMood(\"Bob\", -125)");
        StartedGame.Frames(2);
        // A mood of -125 gives the Angry status.
        Assert.Equal(Worker.MoodState.Angry, WorkerState("Bob").MoodStatus);

        Lua.Run("AddWorker(\"Cleo\")"); // hired after the Lua commands first listed the workers
        Lua.Run("SetWorkerMood(\"Cleo\", -60)");
        StartedGame.Frames(2);
        // A mood of -60 gives Neutral.
        Assert.Equal(Worker.MoodState.Neutral, WorkerState("Cleo").MoodStatus);

        Lua.Run("AddTycoonPoints(5)");
        var element = Element(0, w => w.name == "Bob");
        var (mood, points) = (WorkerState("Bob").Mood, State.TycoonPoints);
        element.OnBoostButton();
        Assert.Equal(points - GameManager.Config.workers.workerBoostTPCost, State.TycoonPoints, 3);
        // The boost costs the configured tycoon points and adds the configured mood recovery, both
        // compared to three decimals.
        Assert.Equal(mood + GameManager.Config.workers.workerBoostMoodRecovery, WorkerState("Bob").Mood, 3);
        Assert.True(WorkerState("Bob").BoostTimeRemaining > 0);
        StartedGame.Frames(2);
        // The boost lifts the first worker from Angry to Unhappy.
        Assert.Equal(Worker.MoodState.Unhappy, WorkerState("Bob").MoodStatus);
    }

    [Fact]
    public void AWorkerAtTheLowestMoodBreaksDown()
    {
        StartedGame.NewGame();
        Lua.Run("AddWorker(\"Bob\") SetWorkerMood(\"Bob\", -300)");
        var worker = Workers().Single();
        // A mood of -300 starts a task carrying WorkerTaskMoodBreak.
        StartedGame.FramesUntil(() => Manager.HasComponent<NPC.CurrentTask>(worker)
            && Manager.HasComponent<WorkerTaskMoodBreak>(Manager.GetComponentData<NPC.CurrentTask>(worker).Task), 120);
        Assert.True(Manager.HasComponent<Worker.MoodBreak>(worker));
        Assert.True(BankLoanTests.Notified("Notification/UnableToWork"));

        var time = Object.FindObjectOfType<TimePanel>();
        for (int i = 0; i < 3; i++) { time.OnFastForwardButton(); StartedGame.Frames(2); } // 8X: the break lasts hours
        StartedGame.FramesUntil(() => !Manager.HasComponent<Worker.MoodBreak>(worker), 1000);
        time.OnNormalSpeedButton();
        Assert.InRange(WorkerState("Bob").Mood, GameManager.Config.workers.workerMoodAfterBreak - 1, GameManager.Config.workers.workerMoodAfterBreak + 1); // reset, then a frame's mood change
        StartedGame.Frames(2);
        // Once the break is over, the worker's current task is no longer the mood break.
        Assert.False(Manager.HasComponent<NPC.CurrentTask>(worker) && Manager.HasComponent<WorkerTaskMoodBreak>(Manager.GetComponentData<NPC.CurrentTask>(worker).Task));
    }

    [Fact]
    public void BuildingDrainsStaminaGivesExperienceAndAWorkerReadyForALevelShowsThePromotionSignal()
    {
        StartedGame.NewGame();
        // The worker starts one experience point short of level 2, so building work puts him over.
        Lua.Run($"AddWorker(\"Bob\") AddWorkerXP(\"Bob\", {Worker.GetMinXPForLevel(2) - 1})");
        var worker = Workers().Single();
        RoomContentTests.Pick(GameManager.ConstructionManager.ShowShopMenu, "Shop Cabinet");
        // Points the mouse at the cabinet's place before the builder's select button places it.
        StartedGame.PointAt(2.2f, 1.2f);
        GameManager.ConstructionManager.roomContentBuilder.OnSelectButton();
        GameManager.ConstructionManager.statusPanel.OnOkButton();
        StartedGame.Frames(2);
        var time = Object.FindObjectOfType<TimePanel>();
        time.OnNormalSpeedButton(); // time runs again after the building
        for (int i = 0; i < 3; i++) { StartedGame.Frames(2); time.OnFastForwardButton(); } // 8X: no promotion signal in a game's first minute
        StartedGame.FramesUntil(() => Manager.GetComponentData<NPCStatusIcon>(worker).MoodBubbleName.ToString() == "signal-worker-promotion", 900);
        time.OnNormalSpeedButton();
        // The experience gain comes from the building work.
        Assert.True(WorkerState("Bob").Experience >= Worker.GetMinXPForLevel(2)); // a work block of building
        Assert.True(Manager.GetComponentData<NPC.Stamina>(worker).CurrentStamina < Manager.GetComponentData<NPC.Stamina>(worker).MaxStamina); // it drained his stamina
        // The level stays 1: being ready for a level only shows the signal, and the promotion
        // itself is done on its panel.
        Assert.Equal(1, WorkerState("Bob").Level);
    }

    // Bob with the experience for his next level, on the ledger's promotion panel.
    static WorkerPromotionPanel PromotionPanel(int tycoonPoints)
    {
        StartedGame.NewGame();
        // Experience is set to exactly level 2's minimum.
        Lua.Run($"AddWorker(\"Bob\") AddTycoonPoints({tycoonPoints}) AddWorkerXP(\"Bob\", {Worker.GetMinXPForLevel(2)})");
        StartedGame.Frames(2);
        Element(0, w => w.name == "Bob").OnPromoteWorker();
        // The promotion panel belongs to the UI manager and is reused each time it opens.
        return GameManager.UIManager.workerPromotion;
    }

    static void Upgrade(WorkerPromotionPanel panel, Worker.SkillType skill)
    {
        StartedGame.Frames(1);
        // Finds the skill row by type and presses its promotion button.
        panel.skillPanel.GetComponentsInChildren<LedgerWorkersListSkills>().First(s => s.Skill.type == skill).OnPromotionButton();
        StartedGame.Frames(1); // the panel's earlier elements go (destroyed at the frame's end)
    }

    [Fact]
    public void AWorkerWithTheExperienceIsPromotedWithASkillAndAPerk()
    {
        var panel = PromotionPanel(10);
        var worker = Workers().Single();
        Assert.Equal(Worker.GetMinXPForLevel(2), WorkerState("Bob").Experience);
        var (points, mood) = (State.TycoonPoints, WorkerState("Bob").Mood);

        Upgrade(panel, Worker.SkillType.Greasing);
        // Picks the first perk offered; the check below expects it to be Strong Back.
        panel.traitsPanel.GetComponentInChildren<LedgerWorkerTraitPromotion>().OnClick();
        Assert.True(panel.approveButton.interactable);
        panel.OnApprove();
        StartedGame.Frames(2);

        Assert.Equal(2, WorkerState("Bob").Level);
        // The skill buffer is indexed by SkillType, and Greasing goes from 1 to 2.
        Assert.Equal(2, Manager.GetBuffer<Worker.Skill>(worker)[(int)Worker.SkillType.Greasing].Value);
        Assert.Contains(WorkerTrait.Strong_Back, Manager.GetBuffer<WorkerTraitEntry>(worker).AsNativeArray().Select(t => t.Type));
        Assert.Equal(Worker.SkillType.Greasing, WorkerState("Bob").Profession);
        Assert.True(WorkerState("Bob").Mood > mood);
        // The wage is recomputed from the new skills and truncated to an integer by the cast.
        Assert.Equal((int)WorkerWagesManager.GetWage(new LedgerWorkerStats(worker).skills), WorkerState("Bob").Wage);
        // The promotion's tycoon point cost is compared to one decimal.
        Assert.Equal(points - GameManager.Config.workers.workerPromotionTPCost, State.TycoonPoints, 1);
    }

    [Fact]
    public void APromotionToAnEquipmentsSkillLevelAssignsTheWorkerToIt()
    {
        var panel = PromotionPanel(10);
        var worker = Workers().Single();
        var assignments = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkerAssignments>();
        var cauldron = Manager.CreateEntityQuery(typeof(Equipment.Cooker)).ToEntityArray(Unity.Collections.Allocator.Temp)[0];
        Assert.False(assignments.IsAllowed(worker, cauldron)); // it needs Alchemy 1, Bob has none

        Upgrade(panel, Worker.SkillType.Alchemy); // not above his best skill: no perk to pick
        panel.OnApprove();
        StartedGame.Frames(2);
        Assert.Equal(1, Manager.GetBuffer<Worker.Skill>(worker)[(int)Worker.SkillType.Alchemy].Value);
        // Alchemy 1 meets the cauldron's requirement, so the promotion allows him there.
        Assert.True(assignments.IsAllowed(worker, cauldron));
    }

    [Fact]
    public void ApproveIsRefusedWithoutAPerkForALevelOrWithTooFewTycoonPoints()
    {
        var panel = PromotionPanel(10);
        Upgrade(panel, Worker.SkillType.Greasing);
        // Raising Greasing needs a perk, so Approve stays disabled until one is picked.
        Assert.False(panel.approveButton.interactable);

        panel.OnCancel();
        // The points are lowered by 100, below the promotion's cost, before the panel is reopened.
        Lua.Run("AddTycoonPoints(-100)");
        Element(0, w => w.name == "Bob").OnPromoteWorker();
        Upgrade(panel, Worker.SkillType.Greasing);
        panel.traitsPanel.GetComponentInChildren<LedgerWorkerTraitPromotion>().OnClick();
        // Even with a perk picked, Approve stays off, and the tycoon points text is shown.
        Assert.False(panel.approveButton.interactable);
        Assert.True(panel.tycoonPointsText.gameObject.activeSelf);
    }

    [Fact]
    public void AnExhaustedWorkerWithNoCrewQuartersRestsWhereHeIs()
    {
        StartedGame.NewGame();
        Lua.Run("AddWorker(\"Bob\") SetStamina(\"Bob\", -10)");
        var worker = Workers().Single();
        StartedGame.Frames(10);
        // With no crew quarters, the worker rests where he stands.
        Assert.True(Manager.HasComponent<Worker.Resting>(worker));
        // The notification lines must include the one saying there are no crew quarters.
        Assert.Contains(NotificationTests.Lines(), l => l.Contains("There are no crew quarters"));
        var stamina = Manager.GetComponentData<NPC.Stamina>(worker).CurrentStamina;
        StartedGame.Frames(300);
        // Stamina rises while he rests in place.
        Assert.True(Manager.GetComponentData<NPC.Stamina>(worker).CurrentStamina > stamina);
    }
}
