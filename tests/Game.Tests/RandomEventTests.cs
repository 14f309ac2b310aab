/*
 * Tests the Festival random event through the Lua StartEvent function. It checks the start
 * conversation, reminder, newspaper icon and the quest tied to it, the hourly visitor update, and
 * the finish, cooldown and removal of the event's entity. It also checks the log lines for an
 * unknown or already active event. Logged collects every log line while an action runs and is used
 * by other test classes; FestivalEntity and SetTime read and write the entity world directly.
 */
using System;
using System.Collections.Generic;
using PixelCrushers.DialogueSystem;
using PixelCrushers.DialogueSystem.UnityGUI;
using Unity.Entities;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[Collection("Game")]
public class RandomEventTests
{
    static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;
    static Guid Festival => Database.GetItem<Database.RandomEvent>("Festival").Id;

    // The lines logged while the action runs.
    internal static List<string> Logged(Action action)
    {
        var lines = new List<string>();
        // Every log type is kept, not only errors.
        Action<string, string, LogType> add = (text, _, _) => lines.Add(text);
        Debug.LogMessageReceived += add;
        try
        {
            action();
        }
        finally
        {
            Debug.LogMessageReceived -= add;
        }
        return lines;
    }

    static Entity FestivalEntity()
    {
        // The using disposes the query when the method returns, from the loop or at the end.
        using var query = Manager.CreateEntityQuery(typeof(ActiveRandomEvent));
        foreach (var entity in query.ToEntityArray(Unity.Collections.Allocator.Temp))
            if (Manager.GetComponentData<ActiveRandomEvent>(entity).Id == Festival)
                return entity;
        // Entity.Null when no Festival is active; the last assertion of the first test relies on
        // it.
        return Entity.Null;
    }

    static void SetTime(float time)
    {
        var entity = GameManager.Singletons.GetEntity<GameTime>();
        var gameTime = Manager.GetComponentData<GameTime>(entity);
        gameTime.Time = time;
        // The changed copy is written back with SetComponentData, or the entity keeps its old
        // time.
        Manager.SetComponentData(entity, gameTime);
    }

    [Fact]
    public void AStartedEventTriggersItsElementUpdatesHourlyAndFinishes()
    {
        StartedGame.NewGame();
        Lua.Run("StartEvent(\"Festival\", true)");
        StartedGame.FramesUntil(() => DialogueManager.IsConversationActive, 120);

        var quests = GameManager.QuestManager;
        Assert.NotNull(quests.GetEventReminder(Festival));
        Assert.NotNull(quests.letterIconContainer.GetComponentInChildren<NewspaperIcon>());
        Assert.Equal("Festival/Start", DialogueManager.LastConversationStarted);
        Assert.Equal("Festival", quests.CurrentEvent);
        Assert.Equal(0, DialogueLua.GetVariable("FestivalVisitors").AsInt);
        // Starting the Festival makes the mayor's request grantable and sends its letter.
        Assert.Equal(QuestState.Grantable, QuestLog.GetQuestState("Mayor/Request"));
        Assert.NotNull(quests.letterIconContainer.GetComponentInChildren<QuestLetterIcon>());
        StartedGame.Frames(2);
        Assert.True(BankLoanTests.Notified("Festival/Notification"));

        var ui = (EventDialogueUI)DialogueManager.DialogueUI;
        ui.conversationUIElements.defaultMenuPanel.instantiatedButtons[0].GetComponent<StandardUIResponseButton>().OnClick();
        StartedGame.Frames(2);
        Assert.False(DialogueManager.IsConversationActive);

        BankLoanTests.SkipToHour(((int)GameManager.Singletons.Get<GameTime>().GetWorldTime().Hour + 1) % 24);
        StartedGame.Frames(40);
        // One hour on, the hourly update raises FestivalVisitors from 0 to 10.
        Assert.Equal(10, DialogueLua.GetVariable("FestivalVisitors").AsInt);

        var festival = Manager.GetComponentData<ActiveRandomEvent>(FestivalEntity());
        // One past FinishTime plus EndHiddenTime ends the event, and its tied request fails.
        SetTime(festival.FinishTime + festival.EndHiddenTime + 1);
        StartedGame.Frames(2);
        Assert.True(Manager.GetComponentData<ActiveRandomEvent>(FestivalEntity()).IsFinished);
        Assert.True(Manager.HasComponent<ActiveRandomEvent.InCooldown>(FestivalEntity()));
        Assert.Null(quests.GetEventReminder(Festival));
        Assert.Equal(QuestState.Failure, QuestLog.GetQuestState("Mayor/Request"));

        // Past the cooldown as well, the event's entity is removed and FestivalEntity returns
        // Entity.Null.
        SetTime(festival.FinishTime + festival.EndHiddenTime + festival.Cooldown + 2);
        StartedGame.Frames(2);
        Assert.Equal(Entity.Null, FestivalEntity());
    }

    [Fact]
    public void StartingAnUnknownOrActiveEventLogsAndStartsNothing()
    {
        StartedGame.NewGame();
        Assert.Contains("StartEvent: Invalid event name Parade", Logged(() => Lua.Run("StartEvent(\"Parade\", true)")));
        Lua.Run("StartEvent(\"Festival\", false)");
        var festival = FestivalEntity();
        Assert.Contains("StartEvent: Event Festival already active", Logged(() => Lua.Run("StartEvent(\"Festival\", true)")));
        using var query = Manager.CreateEntityQuery(typeof(ActiveRandomEvent));
        // The rejected second start leaves one active event, the same entity as before.
        Assert.Equal(1, query.CalculateEntityCount());
        Assert.Equal(festival, FestivalEntity());
    }
}
