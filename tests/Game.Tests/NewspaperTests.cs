/*
 * Opens the newspaper and the daily report and checks the text they show, that the paper pauses
 * time while open, that the report holds the modal dimmer and blocks time control, and that a
 * malformed newspaper text logs an error. Now re-reads the GameTime singleton on each use, so Time
 * and IsPaused reflect the frame in which they are checked.
 */
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class NewspaperTests
{
    static Newspaper Paper => GameManager.UIManager.newspaper;
    static GameTime Now => GameManager.Singletons.Get<GameTime>();

    [Fact]
    public void ANewspaperIconOpensThePaperPausedWithItsHeadlineAndCloses()
    {
        StartedGame.NewGame();
        // The icon is added through the quest manager with the current time and three text keys:
        // lead, market column and weather.
        var icon = GameManager.QuestManager.AddNewspaperIcon(new NewspaperContent(Now.Time, "Newspaper/ShopOpening/Lead*", "Newspaper/Market/Prices", "Newspaper/Weather/Week"));
        StartedGame.Frames(2);
        icon.OnClick();
        StartedGame.Frames(2);
        Assert.True(Paper.IsVisible);
        // Opening the paper pauses time; hiding it at the end must resume it.
        Assert.True(Now.IsPaused);
        Assert.Equal("Potion shop opens its doors", Paper.headline.text);
        Assert.Equal("Day 1 of the new year", Paper.subtitle.text);
        Assert.Equal("Market news", Paper.leftColumnTitle.text);

        Paper.Hide();
        StartedGame.Frames(2);
        Assert.False(Paper.IsVisible);
        Assert.False(Now.IsPaused);
    }

    [Fact]
    public void ANewspaperTextOfOneLineLogsInvalidFormat()
    {
        StartedGame.NewGame();
        var errors = new List<string>();
        void Log(string text, string trace, LogType type) { if (type == LogType.Error) errors.Add(text); }
        Debug.LogMessageReceived += Log;
        // Only a headline key is given with the two column keys empty; the log hook is removed
        // right after Show, so the format error has to be logged during Show.
        var content = new NewspaperContent(Now.Time, "Newspaper/Brief/Headline", "", "");
        Paper.Show(ref content);
        Debug.LogMessageReceived -= Log;
        Paper.Hide();
        Assert.Contains("Invalid newspaper text format: Newspaper/Brief/Headline", errors);
    }

    [Fact]
    public void TheDailyReportOpensUnderTheDimmerAndCloses()
    {
        StartedGame.NewGame();
        PixelCrushers.DialogueSystem.Lua.Run("ShowDailyReport()");
        StartedGame.Frames(2);
        var report = Object.FindObjectOfType<DailyReportPanel>();
        Assert.True(report.IsVisible);
        // While the report is open, the dimmer is active and time controls are blocked, and both
        // are released after it closes.
        Assert.True(GameManager.UIManager.IsModalDimmerActive());
        Assert.True(GameManager.UIManager.BlockTimeControl);

        report.Hide();
        // Thirty frames let the close finish; afterwards no report panel object remains at all.
        StartedGame.Frames(30);
        Assert.False(GameManager.UIManager.IsModalDimmerActive());
        Assert.False(GameManager.UIManager.BlockTimeControl);
        Assert.Null(Object.FindObjectOfType<DailyReportPanel>());
    }

    [Fact]
    public void ANewDayPlaysItsAnimationAndShowsTheDaysCustomersAndSalesInTheDailyReport()
    {
        StartedGame.NewGame();
        var potion = StorageTests.Designed("Vigor");
        var product = Inventory.Database.GetUnit(potion.Id).entity;
        var group = Database.GetItem<Database.CustomerGroup>("Townsfolk").Id;
        // Customer records live in a buffer on the Ledger singleton, which the daily report reads.
        var records = World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<CustomerRecord>(GameManager.Singletons.GetEntity<Ledger>());
        // the day's customers as the shop records them: two bought a Vigor each, one wandered off without buying
        foreach (var mood in new[] { Customer.Mood.Happy | Customer.Mood.MadeAPurchase, Customer.Mood.Happy | Customer.Mood.MadeAPurchase, Customer.Mood.VisitedAllRooms })
        {
            // Buyers get a Purchase record before their Exit, so the loop adds two purchases and
            // three exits, giving 2 happy and 1 grumpy Townsfolk.
            if (mood.HasFlag(Customer.Mood.MadeAPurchase))
                records.Add(new CustomerRecord { Timestamp = Now.Time, Type = CustomerRecord.EventType.Purchase, CustomerGroupId = group, Product = product });
            records.Add(new CustomerRecord { Timestamp = Now.Time, Type = CustomerRecord.EventType.Exit, CustomerGroupId = group, Mood = mood });
        }

        // Jumping to hour 0 starts a new day, which plays the animation and opens the report
        // within 60 frames.
        BankLoanTests.SkipToHour(0);
        StartedGame.FramesUntil(() => Object.FindObjectOfType<DailyReportPanel>() != null, 60);
        var report = Object.FindObjectOfType<DailyReportPanel>();
        Assert.True(report.IsVisible);
        Assert.NotNull(Object.FindObjectOfType<TimePanel>().newDayAnimation.PlayingSequence);
        var townsfolk = report.groupContainers[0];
        Assert.Equal(("Townsfolk", "2", "1"), (townsfolk.groupName.text, townsfolk.happyNumber.text, townsfolk.grumpyNumber.text));
        // The sales graphs fill in two frames later than the group counts.
        StartedGame.Frames(2);
        Assert.Equal(product, report.salesGraphs[0].Potion);
        Assert.Equal("2", report.salesGraphs[0].sales.text);
        // Only one potion sold, so the second graph stays hidden.
        Assert.False(report.salesGraphs[1].gameObject.activeSelf);

        report.Hide();
    }
}
