/*
 * Tests bank loans through the ledger panel, the bank module and the game's Lua commands. It
 * covers taking and limiting loans, daily installments at their configured hour, and missed
 * payments leading to the banker's warning, its reminder and bankruptcy. SkipToHour moves the game
 * clock so that the game's own time system raises the hourly tick, and Notified reads the
 * notification buffer. The asserted numbers show a loan crediting 1000 and being repaid in ten
 * daily installments, 110 for the first loan and 115 for the second.
 */
using PixelCrushers.DialogueSystem;
using PixelCrushers.DialogueSystem.UnityGUI;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class BankLoanTests
{
    static int Credits => GameManager.Instance.GetGameState().Credits;

    // Moves the clock to half a second before the given hour comes next; the game's own time system raises the tick.
    internal static void SkipToHour(int hour)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var entity = GameManager.Singletons.GetEntity<GameTime>();
        var time = manager.GetComponentData<GameTime>(entity);
        var perHour = GameManager.Config.time.secondsPerGameHour;
        // The next whole hour after the current time; a time exactly on an hour still moves to the
        // following one.
        var next = (int)(time.Time / perHour) + 1;
        // Adds the hours needed to reach the wanted hour of day, and the double modulo keeps the
        // step in 0 to 23 when hour - next is negative. With 60 seconds per hour and Time 125,
        // next is 3: hour 8 gives 8, while hour 1 gives (-2 % 24 + 24) % 24 = 22, so next becomes
        // 25, which is hour 1 of the next day.
        next += ((hour - next) % 24 + 24) % 24;
        // The clock is set half a second before that hour, so the tick fires in the frames that
        // follow.
        time.Time = next * perHour - 0.5f;
        manager.SetComponentData(entity, time);
    }

    // Whether the notification list holds one with that text key.
    internal static bool Notified(string key)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        foreach (var n in manager.GetBuffer<Notification>(GameManager.Singletons.GetEntity<NotificationList>()))
            if (n.TextKey.ToString() == key)
                return true;
        return false;
    }

    [Fact]
    public void ALoanIsCreditedOnceAndItsInstallmentIsPaidAtItsHour()
    {
        StartedGame.NewGame();
        var panel = Object.FindObjectOfType<LedgerRevenuesPanel>(true);
        var bank = GameManager.UIManager.bankModule;
        var credits = Credits;

        panel.OnTakeLoanButton();
        StartedGame.Frames(10);
        Assert.Equal(credits + 1000, Credits);
        Assert.Equal(110, bank.DailyAmount());

        SkipToHour(GameManager.Config.economy.bankLoans.hourForDailyInstallment);
        StartedGame.Frames(60);
        Assert.Equal(credits + 1000 - 110, Credits);
        // One installment of 110 paid leaves nine of the ten due on the 1000 loan.
        Assert.Equal(9 * 110, bank.AllAmount());
        Assert.True(Notified("Ledger/LoanPaidDaily"));

        // With no credits, the Lua command takes the next loan to pay the day's installment (the new loan's is paid too).
        Ledger.CreateTransaction(new Ledger.TransactionEvent { Category = Ledger.TransactionCategory.Credits, Credits = -Credits });
        StartedGame.Frames(2);
        Lua.Run("TakeLoanAndPayInstallments()");
        StartedGame.Frames(2);
        // With zero credits, the new loan brings 1000, then the first loan's 110 and the new
        // loan's 115 are paid, leaving 775; the first loan has 8 installments left and the new one
        // 9.
        Assert.Equal(1000 - 110 - 115, Credits);
        Assert.Equal(8 * 110 + 9 * 115, bank.AllAmount());
    }

    [Fact]
    public void NoLoanIsTakenPastTheLimitAndNoneIsPaidWithTooFewCredits()
    {
        StartedGame.NewGame();
        var panel = Object.FindObjectOfType<LedgerRevenuesPanel>(true);
        var bank = GameManager.UIManager.bankModule;
        panel.OnTakeLoanButton();
        panel.OnTakeLoanButton();
        StartedGame.Frames(2);
        var credits = Credits;
        // Two loans reach the limit, so the button is disabled and a third press changes nothing.
        Assert.False(panel.takeLoanButton.interactable);

        panel.OnTakeLoanButton();
        StartedGame.Frames(2);
        Assert.Equal(credits, Credits);
        Assert.Equal(110 + 115, bank.DailyAmount());

        // Adds 100 minus the current credits, leaving exactly 100.
        Ledger.CreateTransaction(new Ledger.TransactionEvent { Category = Ledger.TransactionCategory.Credits, Credits = 100 - credits });
        StartedGame.Frames(2);
        panel.OnPayLoanButton();
        StartedGame.Frames(2);
        // 100 is less than the 225 due, so paying fails: credits stay at 100 and all ten
        // installments of both loans remain.
        Assert.Equal(100, Credits);
        Assert.Equal(10 * (110 + 115), bank.AllAmount());
    }

    // A loan taken, all credits spent, and the installments missed for the days that bring the banker's warning at its
    // hour; its conversation's response accepts it: the loan payment quest's reminder.
    static QuestReminder WarnedOfMissedPayments()
    {
        StartedGame.NewGame();
        Object.FindObjectOfType<LedgerRevenuesPanel>(true).OnTakeLoanButton();
        // The loan's 1000 is credited in later frames; subtracting the credits plus 1000 now
        // offsets it, so credits reach 0 and each installment is missed.
        Ledger.CreateTransaction(new Ledger.TransactionEvent { Category = Ledger.TransactionCategory.Credits, Credits = -Credits - 1000 });
        var loans = GameManager.Config.economy.bankLoans;
        for (int day = 0; day < loans.loanWarningAfterMissedDays; day++)
        {
            SkipToHour(loans.hourForDailyInstallment);
            StartedGame.Frames(60);
        }
        Assert.Equal(0, Credits);
        Assert.Equal(loans.loanWarningAfterMissedDays, DialogueLua.GetVariable("LoanPaymentsMissed").AsInt);
        Assert.True(Notified("Notification/FailedToPayLoan"));

        SkipToHour(loans.hourForLoanWarning);
        // The warning conversation starts at its hour, and up to 120 frames are allowed for it.
        StartedGame.FramesUntil(() => DialogueManager.IsConversationActive, 120);
        var ui = (EventDialogueUI)DialogueManager.DialogueUI;
        // The first response button of the conversation accepts the warning.
        ui.conversationUIElements.defaultMenuPanel.instantiatedButtons[0].GetComponent<StandardUIResponseButton>().OnClick();
        StartedGame.Frames(10);
        Assert.Equal(QuestState.Active, QuestLog.GetQuestState("Banker/LoanWarning"));
        return GameManager.QuestManager.GetQuestReminder("Banker/LoanWarning");
    }

    [Fact]
    public void TheBankersWarningIsPaidThroughItsReminder()
    {
        var reminder = WarnedOfMissedPayments();

        Ledger.CreateTransaction(new Ledger.TransactionEvent { Category = Ledger.TransactionCategory.Credits, Credits = 500 });
        StartedGame.Frames(2);
        reminder.OnClick();
        StartedGame.Frames(10);
        // Of the 500 added, one installment of 110 is paid; the warning quest is reset, the missed
        // count is cleared and the reminder is removed.
        Assert.Equal(500 - 110, Credits);
        Assert.Equal(QuestState.Unassigned, QuestLog.GetQuestState("Banker/LoanWarning"));
        Assert.Equal(0, DialogueLua.GetVariable("LoanPaymentsMissed").AsInt);
        Assert.Null(GameManager.QuestManager.GetQuestReminder("Banker/LoanWarning"));
    }

    [Fact]
    public void BankruptcyAtTheWarningsDeadlineEndsTheGameOnTheNewspaper()
    {
        WarnedOfMissedPayments();
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var entity = GameManager.Singletons.GetEntity<GameTime>();
        var time = manager.GetComponentData<GameTime>(entity);
        // The clock is set one unit past the warning quest's EndTime, so its deadline passes.
        time.Time = DialogueLua.GetQuestField("Banker/LoanWarning", "EndTime").AsFloat + 1;
        manager.SetComponentData(entity, time);
        StartedGame.FramesUntil(() => GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<LoanPaymentDeadlineChoice>() != null, 120);

        GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<LoanPaymentDeadlineChoice>().OnBankruptClick();
        StartedGame.Frames(10);
        var newspaper = GameManager.UIManager.newspaper;
        Assert.True(newspaper.IsVisible);
        Assert.Equal("Test House Goes Bankrupt", newspaper.headline.text);
        newspaper.Hide();
        StartedGame.Frames(10);
        // Closing the newspaper returns to the main menu.
        Assert.True(GameManager.UIManager.menuPanel.mainMenuPanel.IsVisible);
    }
}
