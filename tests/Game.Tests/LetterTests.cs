/*
 * Covers VIP letters, the notification dialogue and midnight gifts. AddVIPPoints returns the count
 * before the addition (0, then 2). The letter icon appears only once game time passes
 * firstGiftDelayMaxHours, which the test forces by writing the GameTime component. Clicking the
 * letter starts its conversation, and its first response grants one tycoon point. The midnight
 * test sets the gift chance to certain and restores it.
 */
using PixelCrushers.DialogueSystem;
using PixelCrushers.DialogueSystem.UnityGUI;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class LetterTests
{
    [Fact]
    public void EnoughVIPPointsBringTheVIPsLetterWhichOpensItsConversation()
    {
        StartedGame.NewGame();
        var container = GameManager.QuestManager.letterIconContainer;
        Assert.Equal(0, Lua.Run("return AddVIPPoints(\"Mayor\", 2)").AsInt);
        Assert.Equal(2, Lua.Run("return AddVIPPoints(\"Mayor\", 1)").AsInt);
        Assert.Equal(3, Lua.Run("return GetVIPPoints(\"Mayor\")").AsInt);
        StartedGame.Frames(2);
        // Three points alone bring no letter.
        Assert.Null(container.GetComponentInChildren<GenericLetterIcon>());

        var manager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        var time = manager.GetComponentData<GameTime>(GameManager.Singletons.GetEntity<GameTime>());
        // Adds the delay in game seconds (hours times secondsPerGameHour), so the gift is due
        // within the next frames.
        time.Time += GameManager.Config.vips.firstGiftDelayMaxHours * GameManager.Config.time.secondsPerGameHour;
        manager.SetComponentData(GameManager.Singletons.GetEntity<GameTime>(), time);
        StartedGame.Frames(2);
        var letter = container.GetComponentInChildren<GenericLetterIcon>();
        Assert.Equal("Mayor/Gift", letter.Letter.Conversation);

        var points = GameManager.Instance.GetGameState().GetTycoonPoints();
        letter.OnClick();
        Assert.Equal("Mayor/Gift", DialogueManager.LastConversationStarted);
        StartedGame.Frames(2);
        ((EventDialogueUI)DialogueManager.DialogueUI).conversationUIElements.defaultMenuPanel.instantiatedButtons[0].GetComponent<StandardUIResponseButton>().OnClick();
        Assert.Equal(points + 1, GameManager.Instance.GetGameState().GetTycoonPoints());
    }

    [Fact]
    public void ShowNotificationDialogueShowsTheTextWithItsButton()
    {
        StartedGame.NewGame();
        var dialogue = GameManager.UIManager.notificationDialogue;
        Lua.Run("ShowNotificationDialogue(\"Mayor\", \"Mayor of the town\", \"The fair opens tomorrow.\", true, \"\")");
        Assert.True(dialogue.IsVisible);
        Assert.Equal("Mayor", dialogue.portraitName.text);
        Assert.Equal("The fair opens tomorrow.", dialogue.textArea.text);
        StartedGame.Frames(2);
        // The last child under the template's parent is taken as the dialogue's button; invoking
        // it closes the dialogue.
        dialogue.buttonTemplate.transform.parent.GetChild(dialogue.buttonTemplate.transform.parent.childCount - 1).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.False(dialogue.IsVisible);
    }

    // At midnight an endorsing VIP may send a gift (here the chance is made certain).
    [Fact]
    public void AtMidnightAnEndorsingVIPSchedulesAGift()
    {
        StartedGame.NewGame();
        var chance = GameManager.Config.vips.dailyGiftPercentage;
        Lua.Run("AddVIPPoints(\"Mayor\", 3)");
        var manager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        var events = manager.GetBuffer<VIPEvent>(GameManager.Singletons.GetEntity<VIPEventList>());
        // Cleared so only gifts scheduled at this midnight are counted.
        events.Clear();
        GameManager.Config.vips.dailyGiftPercentage = 1;
        BankLoanTests.SkipToHour(0);
        StartedGame.Frames(40);
        // Restored before the asserts, so a failing assert leaves the config unchanged.
        GameManager.Config.vips.dailyGiftPercentage = chance;
        events = manager.GetBuffer<VIPEvent>(GameManager.Singletons.GetEntity<VIPEventList>());
        Assert.Equal(1, events.Length);
        Assert.Equal("Mayor/Gift", events[0].Conversation.ToString());
        // The gift's time falls between one second before now and 24 game hours after.
        Assert.InRange(events[0].Time, GameManager.Singletons.Get<GameTime>().Time - 1, GameManager.Singletons.Get<GameTime>().Time + 24 * GameManager.Config.time.secondsPerGameHour);
    }
}
