/*
 * Drives the ledger panel through UIManager and the MainView input actions. The revenues test adds
 * 250 credits through Lua, checks the Other row and the total row, switches the period toggles and
 * takes a bank loan. Other tests open every page by its key while collecting errors, check that
 * the ledger is refused under the alchemy view or the modal dimmer, and check the goals page's
 * reminder toggle. Each test shuts the ledger at its end, with OnLedgerButton or a repeated key.
 */
using System.Collections.Generic;
using System.Linq;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class LedgerTests
{
    [Fact]
    public void TheRevenuesPageShowsTheCreditsAddedAsOtherAndInTheTotalsAndATakenLoan()
    {
        StartedGame.NewGame();
        Lua.Run("AddCredits(250)");
        // Five frames let the credit be recorded before the ledger reads it.
        StartedGame.Frames(5);
        var ui = GameManager.UIManager;
        ui.OnLedgerButton();
        StartedGame.Frames(2);

        var page = ui.ledgerPanel.revenuesPanel;
        Assert.True(ui.ledgerPanel.IsVisible);
        var rows = page.contentLayout.GetComponentsInChildren<LedgerRevenuesListElement>()
            .Select(r => (r.type.text, r.value.text)).ToList();
        // Eleven rows, the last holding the total; each row is read as a (type, value) pair.
        Assert.Equal(11, rows.Count);
        Assert.Contains(("Other", "+250<color=#646464>¢</color>"), rows);
        Assert.Equal("<color=#282829>Total:</color>\t+250<color=#646464>¢</color>", rows.Last().Item2);

        page.Toggles[1].isOn = true; // 7 days
        StartedGame.Frames(2);
        var other = page.contentLayout.GetComponentsInChildren<LedgerRevenuesListElement>().Single(r => r.type.text == "Other");
        Assert.Equal("+250<color=#646464>¢</color>", other.value.text);

        var credits = GameManager.Instance.GetGameState().Credits;
        var loan = GameManager.Config.economy.bankLoans.loanAmount;
        // The loan adds loanAmount to the credits and enables the pay button; the one-day view
        // shows it in the Loans row with group separators (n0).
        page.OnTakeLoanButton();
        StartedGame.Frames(2);
        Assert.Equal(credits + loan, GameManager.Instance.GetGameState().Credits);
        Assert.True(page.payLoanButton.interactable);
        page.Toggles[0].isOn = true; // 1 day
        StartedGame.Frames(2);
        var loans = page.contentLayout.GetComponentsInChildren<LedgerRevenuesListElement>().Single(r => r.type.text == "Loans");
        Assert.Equal($"+{loan:n0}<color=#646464>¢</color>", loans.value.text);
        ui.OnLedgerButton();
    }

    [Fact]
    public void EachPageOpensFromItsKeyWithNoError()
    {
        StartedGame.NewGame();
        var errors = new List<string>();
        // Anything above Warning counts, such as Error, Assert or Exception.
        void Log(string text, string trace, LogType type) { if (type != LogType.Log && type != LogType.Warning) errors.Add(text); }
        Debug.LogMessageReceived += Log;
        var keys = GameManager.Input.Actions.MainView;
        var ledger = GameManager.UIManager.ledgerPanel;
        // the production page first: the ingredients page fills it, and an inactive page's new rows find no text in them
        var pageKeys = new[] { keys.LedgerRevenue, keys.LedgerWorkers, keys.LedgerIngredients, keys.LedgerSegments, keys.LedgerProducts,
            keys.LedgerGoals, keys.LedgerFactions, keys.LedgerProduction };
        try
        {
            // Index 7 is LedgerProduction, opened first, then pages 0 to 6 in order.
            foreach (var page in new[] { 7, 0, 1, 2, 3, 4, 5, 6 })
            {
                pageKeys[page].Perform();
                StartedGame.Frames(2);
                Assert.True(ledger.LedgerPageOpen(page));
                Assert.True(ledger.ledgerPanels[page].activeSelf);
            }
            // Pressing the key of the page already open, factions (6, opened last), closes the
            // ledger, as asserted below.
            keys.LedgerFactions.Perform();
        }
        finally
        {
            // Unhooks the log handler even when an assert fails.
            Debug.LogMessageReceived -= Log;
        }
        Assert.False(ledger.IsVisible);
        Assert.Empty(errors);
    }

    [Fact]
    public void TheLedgerKeyIsIgnoredUnderTheModalDimmerAndTheButtonWhileTheAlchemyViewIsOpen()
    {
        StartedGame.NewGame();
        var ui = GameManager.UIManager;
        ui.OnAlchemyButton();
        StartedGame.Frames(2);
        Assert.True(ui.alchemyView.IsVisible);
        // The ledger button does nothing while the alchemy view is visible.
        ui.OnLedgerButton();
        Assert.False(ui.ledgerPanel.IsVisible);
        ui.alchemyView.Hide();
        StartedGame.Frames(2);

        // The Ledger key is ignored under the dimmer; once the dimmer is gone and two frames pass,
        // the same key opens the ledger.
        ui.ShowModalDimmer(true);
        GameManager.Input.Actions.MainView.Ledger.Perform();
        Assert.False(ui.ledgerPanel.IsVisible);
        ui.ShowModalDimmer(false);
        StartedGame.Frames(2);
        GameManager.Input.Actions.MainView.Ledger.Perform();
        Assert.True(ui.ledgerPanel.IsVisible);
        ui.OnLedgerButton();
    }

    [Fact]
    public void TheGoalsPagesReminderToggleHidesAndShowsItsPathsReminders()
    {
        StartedGame.NewGame();
        Lua.Run("UnlockGoal(\"GetNoticed\")"); // on the path of fame, the goals page's first
        var goal = Database.GetItem<Database.Goal>("GetNoticed").Id;
        GameManager.Input.Actions.MainView.LedgerGoals.Perform();
        StartedGame.Frames(2);
        var page = GameManager.UIManager.ledgerPanel.goalsPanel;
        Assert.Equal(GoalPath.Fame, page.GetDisplayedGoalPath());
        Assert.NotNull(GameManager.Goals.GetGoalReminder(goal));

        // Switching the toggle off drops the reminder after frames; switching it on restores the
        // reminder at once.
        page.OnShowReminderToggle(false);
        StartedGame.Frames(2);
        Assert.Null(GameManager.Goals.GetGoalReminder(goal));
        page.OnShowReminderToggle(true);
        Assert.NotNull(GameManager.Goals.GetGoalReminder(goal));
        GameManager.UIManager.OnLedgerButton();
    }
}
