/*
 * Tests the mayor's request quest and quest starting through Lua and the dialogue UI. A quest
 * started by Lua opens its conversation and is accepted through its first response. It then gets a
 * deadline and a reminder, and either fails at the deadline choice or is delivered through the
 * reminder's potion picker. A delayed start comes as a letter instead, and a quest with no Init
 * logs and starts nothing. ErrorsLogged and Respond are shared helpers; ErrorsLogged is used by
 * other test classes too.
 */
using System.Linq;
using PixelCrushers.DialogueSystem;
using PixelCrushers.DialogueSystem.UnityGUI;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class QuestTests
{
    static float Now => GameManager.Singletons.Get<GameTime>().Time;

    // The errors and exceptions that the action logs.
    internal static System.Collections.Generic.List<string> ErrorsLogged(System.Action action)
    {
        var errors = new System.Collections.Generic.List<string>();
        // Only Error and Exception entries are kept; warnings and plain logs are ignored.
        void Log(string text, string trace, LogType type) { if (type == LogType.Error || type == LogType.Exception) errors.Add(text); }
        Debug.LogMessageReceived += Log;
        try { action(); }
        finally { Debug.LogMessageReceived -= Log; }
        return errors;
    }

    /// <summary>
    /// Clicks the response button at index in the default menu panel; the cast needs the active
    /// dialogue UI to be an EventDialogueUI.
    /// </summary>
    static void Respond(int index) =>
        ((EventDialogueUI)DialogueManager.DialogueUI).conversationUIElements.defaultMenuPanel.instantiatedButtons[index].GetComponent<StandardUIResponseButton>().OnClick();

    [Fact]
    public void AQuestStartedByLuaIsAcceptedTimedAndFailsPastItsDeadline()
    {
        StartedGame.NewGame();
        Lua.Run("StartQuest(\"Mayor/Request\")");
        StartedGame.Frames(2);
        Assert.True(DialogueManager.IsConversationActive);
        Assert.Equal("Mayor/Request/Start", DialogueManager.LastConversationStarted);
        Assert.Equal(2, DialogueLua.GetQuestField("Mayor/Request", "Amount").AsInt);
        Respond(0);
        StartedGame.Frames(2);
        Assert.Equal(QuestState.Active, QuestLog.GetQuestState("Mayor/Request"));
        var start = DialogueLua.GetQuestField("Mayor/Request", "StartTime").AsFloat;
        var end = DialogueLua.GetQuestField("Mayor/Request", "EndTime").AsFloat;
        // The deadline is two game days: 2 × 24 × secondsPerGameHour, compared to one decimal
        // place; with 10 seconds per hour, end − start is 480.
        Assert.Equal(2 * 24 * GameManager.Config.time.secondsPerGameHour, end - start, 1);
        var reminder = GameManager.QuestManager.GetQuestReminder("Mayor/Request");
        Assert.NotNull(reminder);

        StartedGame.Frames(40);
        // No potion has been made, so after 40 frames the quest reports none in stock and cannot
        // be delivered.
        Assert.Equal(0, DialogueLua.GetQuestField("Mayor/Request", "ProductInStock").AsInt);
        Assert.False(DialogueLua.GetQuestField("Mayor/Request", "CanDeliver").AsBool);

        // Its reminder opens the delivery picker, which has no potions to offer; closed, the quest goes on.
        reminder.OnClick();
        var picker = GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<VIPPotionSelectionPanel>();
        Assert.True(picker.IsVisible);
        picker.OnOutsideClick();
        StartedGame.Frames(2);
        Assert.Null(GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<VIPPotionSelectionPanel>());
        Assert.Equal(QuestState.Active, QuestLog.GetQuestState("Mayor/Request"));

        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var entity = GameManager.Singletons.GetEntity<GameTime>();
        var time = manager.GetComponentData<GameTime>(entity);
        // Game time is set one past EndTime on the GameTime singleton, reaching the deadline
        // without waiting it out.
        time.Time = end + 1;
        manager.SetComponentData(entity, time);
        StartedGame.FramesUntil(() => GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<QuestDeadlineChoice>() != null, 120);
        var choice = GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<QuestDeadlineChoice>();
        // With nothing in stock, delivering is not offered in the deadline choice.
        Assert.False(choice.deliverButton.interactable);
        choice.OnClick((int)QuestDeadlineChoice.ResponseType.Fail);
        StartedGame.Frames(2);
        Assert.Equal(QuestState.Failure, QuestLog.GetQuestState("Mayor/Request"));
        // A failed quest loses its reminder.
        Assert.Null(GameManager.QuestManager.GetQuestReminder("Mayor/Request"));
    }

    // The mayor's request for two Potions of Vitality: a designed potion made by Lua, delivered through the reminder's picker,
    // advances the town's VIP tier.
    [Fact]
    public void AQuestIsDeliveredWithAPlayersPotionAndFinishes()
    {
        StartedGame.NewGame();
        // Three Vigor are made; the request takes two, leaving one.
        StorageTests.Designed("Vigor");
        Lua.Run("MakePotions(\"Vigor\", 3)");

        Lua.Run("StartQuest(\"Mayor/Request\")");
        StartedGame.Frames(2);
        AcceptAndDeliverTwo();
        // One completed request moves the reported tier to 2 and brings the Mayor/NewTier letter.
        Assert.Equal(1, DialogueLua.GetVariable("Townsfolk_NumRequestsCompleted").AsInt); // the town's first request: its next tier's letter
        Assert.Equal(2, DialogueLua.GetVariable("Townsfolk_ReportedTier").AsInt);
        Assert.Equal("Mayor/NewTier", GameManager.QuestManager.letterIconContainer.GetComponentInChildren<GenericLetterIcon>().Letter.Conversation);
    }

    // Accepted in its conversation, the mayor's request is delivered through its reminder's picker (two of the three Vigor).
    static void AcceptAndDeliverTwo()
    {
        Respond(0);
        StartedGame.Frames(40);
        Assert.True(DialogueLua.GetQuestField("Mayor/Request", "CanDeliver").AsBool);
        GameManager.QuestManager.GetQuestReminder("Mayor/Request").OnClick();
        var picker = GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<VIPPotionSelectionPanel>();
        // Single fails unless the picker lists exactly one potion, the Vigor.
        var element = picker.layoutContent.GetComponentsInChildren<VIPPotionSelectionElement>().Single();
        element.IncreaseCount();
        element.IncreaseCount();
        // OnAmountChanged runs after the two increases and before the finish button is checked.
        picker.OnAmountChanged();
        Assert.True(picker.finishButton.interactable);
        picker.OnFinishButton();
        // Finishing asks for confirmation before the delivery goes through.
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        StartedGame.Frames(5);
        Assert.Equal(QuestState.Success, QuestLog.GetQuestState("Mayor/Request"));
    }

    // A quest started with a delay comes as a letter at its time; the letter opens its conversation (its Init run first),
    // and the request accepted there is delivered.
    [Fact]
    public void ATimedQuestComesAsALetterWhoseRequestIsAcceptedAndDelivered()
    {
        StartedGame.NewGame();
        StorageTests.Designed("Vigor");
        Lua.Run("MakePotions(\"Vigor\", 3)");
        Lua.Run("StartQuest(\"Mayor/Request\", 1)");
        // Skips two hours ahead; the modulo wraps past midnight, so from hour 23 the target is
        // hour 1.
        BankLoanTests.SkipToHour(((int)GameManager.Singletons.Get<GameTime>().GetWorldTime().Hour + 2) % 24);
        StartedGame.Frames(40);
        // Grantable: the quest has come as a letter but its conversation is not yet open.
        Assert.Equal(QuestState.Grantable, QuestLog.GetQuestState("Mayor/Request"));
        var letter = GameManager.QuestManager.letterIconContainer.GetComponentInChildren<QuestLetterIcon>();
        var errors = ErrorsLogged(() =>
        {
            letter.OnClick();
            Assert.True(DialogueManager.IsConversationActive);
            Assert.Equal("Mayor/Request/Start", DialogueManager.LastConversationStarted);
            AcceptAndDeliverTwo();
        });
        Assert.Empty(errors);
    }

    [Fact]
    public void AQuestWithoutAnInitFunctionLogsAndStartsNothing()
    {
        StartedGame.NewGame();
        var logged = RandomEventTests.Logged(() => Lua.Run("StartQuest(\"Banker/Advice\")"));
        // StartQuest builds the name of the Init function from the quest name, with the slash
        // turned into an underscore, and logs its absence.
        Assert.Contains("Quest init script Banker_Advice_Init not found", logged);
        Assert.Null(GameManager.QuestManager.CurrentQuest);
        Assert.False(DialogueManager.IsConversationActive);
    }
}
