/*
 * Tests goals, tycoon points and fame in a freshly started game. Each test starts with
 * StartedGame.NewGame, acts through Lua calls, GameManager calls or a raised event, advances
 * frames, and then reads the result back through Lua, the goal manager or the ECS buffers on the
 * game state entity. The static helpers look up goals by database name. Status goes through Lua's
 * GetGoalStatus and returns an int, so assertions cast the Status enum to int. HasReminder asks
 * the goal manager directly. The shared "Game" collection keeps xUnit from running these tests in
 * parallel with the other tests of that collection.
 */
using System.Collections.Generic;
using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class GoalsTests
{
    static Database.Goal Goal(string name) => Database.GetItem<Database.Goal>(name);
    static int Status(string name) => Lua.Run($"return GetGoalStatus(\"{name}\")").asInt;
    /// <summary>
    /// A goal counts as having a reminder exactly when the goal manager returns a non-null reminder
    /// for its Id.
    /// </summary>
    static bool HasReminder(string name) => GameManager.Goals.GetGoalReminder(Goal(name).Id) != null;

    [Fact]
    public void AGoalDoneUnlocksTheNextWithItsReminder()
    {
        StartedGame.NewGame();
        Lua.Run("UnlockGoal(\"GetNoticed\")");
        Assert.Equal((int)Database.Goal.Status.Unlocked, Status("GetNoticed"));
        Assert.True(HasReminder("GetNoticed"));

        var goal = Goal("GetNoticed");
        // Every subgoal is set to its own NumProgressSteps, which is the value that counts as
        // complete, so the whole goal qualifies as done.
        for (int i = 0; i < goal.Subgoals.Count; i++)
            GameManager.Goals.SetSubgoalProgress(goal.Id, i, goal.Subgoals[i].NumProgressSteps);
        // Completion, the chained unlock and the banner are checked only after two frames, so they
        // are expected during frame updates rather than inside SetSubgoalProgress.
        StartedGame.Frames(2);

        Assert.Equal((int)Database.Goal.Status.Done, Status("GetNoticed"));
        Assert.Equal((int)Database.Goal.Status.Unlocked, Status("BranchOut")); // next on the path of fame
        Assert.True(HasReminder("BranchOut"));
        var banner = GameManager.UIManager.popupCanvas.GetComponentInChildren<NoticeBanner>();
        // StartsWith is used so the check passes whatever text follows the goal's name in the
        // banner.
        Assert.StartsWith("Get Noticed", banner.text.text);

        // Locking undoes the unlock: a frame later the goal reads Locked and its reminder is gone.
        Lua.Run("LockGoal(\"BranchOut\")");
        StartedGame.Frames(1);
        Assert.Equal((int)Database.Goal.Status.Locked, Status("BranchOut"));
        Assert.False(HasReminder("BranchOut"));
        // FinishGoal is checked with no frame in between, on a goal the test never unlocked.
        Lua.Run("FinishGoal(\"Inventor\")");
        Assert.Equal((int)Database.Goal.Status.Done, Status("Inventor"));
    }

    [Fact]
    public void UpdateGoalsMarksASubgoalThatTheHousesStateMeets()
    {
        StartedGame.NewGame();
        Lua.Run("UnlockGoal(\"Apothecary\")");
        var goal = Goal("Apothecary").Id;
        // GetSubgoalStatus returns the enum itself, so no int cast is needed here; the out value
        // is not used.
        Assert.Equal(Database.Goal.Status.Unlocked, GameManager.Goals.GetSubgoalStatus(goal, 0, out _));
        StorageTests.Designed("Vigor"); // a Health potion, the first subgoal of the apothecary
        StartedGame.FramesUntil(() => GameManager.Goals.GetSubgoalStatus(goal, 0, out _) == Database.Goal.Status.Done, 60);
        // Only the first subgoal is met, so the goal as a whole is still Unlocked rather than
        // Done.
        Assert.Equal((int)Database.Goal.Status.Unlocked, Status("Apothecary"));
    }

    [Fact]
    public void AnHerbBoxMeetsTheCultivatorHintButNotTheStandardStartsOwnIngredientHint()
    {
        StartedGame.NewGame();
        Lua.Run("UnlockGoal(\"Hint_IngredientCultivation\") AddWorker(\"Gail\", \"Worker Ash\", {0, 0, 0, 1, 1, 1})"); // a gardener builds
        var hint = Goal("Hint_IngredientCultivation").Id;
        GameManager.ConstructionManager.StartModify();
        CultivatorTests.Place(GameManager.ConstructionManager.ShowEquipmentMenu, "Herb Box", 14.2f);
        GameManager.ConstructionManager.statusPanel.OnOkButton();
        StartedGame.FramesUntil(() => GameManager.Goals.GetSubgoalStatus(hint, 2, out _) == Database.Goal.Status.Done, 900); // once built
        // Subgoal 2 becomes Done while subgoal 3 of the same hint stays Unlocked, so one build can
        // meet one hint and not the other.
        Assert.Equal(Database.Goal.Status.Unlocked, GameManager.Goals.GetSubgoalStatus(hint, 3, out _)); // the standard set is mushrooms
    }

    [Fact]
    public void UnlockingAnUnknownGoalLogsNotFound()
    {
        StartedGame.NewGame();
        var errors = new List<string>();
        // The handler keeps only Error messages. It is subscribed just around the Lua call, so
        // logs from NewGame or from later frames are not counted.
        void Log(string text, string trace, LogType type) { if (type == LogType.Error) errors.Add(text); }
        Debug.LogMessageReceived += Log;
        Lua.Run("UnlockGoal(\"NoSuchGoal\")");
        Debug.LogMessageReceived -= Log;
        // Exactly one error must be logged, with exactly this text; a second error or a changed
        // wording fails the test.
        Assert.Equal(new[] { "UnlockGoal: Goal NoSuchGoal not found" }, errors);
    }

    [Fact]
    public void TycoonPointsGrowWithTimeAndFromLua()
    {
        StartedGame.NewGame();
        StartedGame.Frames(60); // the starting layout settles
        // The baseline is taken only after the first 60 frames, so any points granted while the
        // game starts up are left out of the measured growth.
        var state = GameManager.Singletons.Get<GameState>().TycoonPoints;
        var time = GameManager.Singletons.Get<GameTime>().Time;
        StartedGame.Frames(60);
        // The bonuses struct is default and passed by ref, so the expected rate is the one
        // CalculatePointsPerDay returns for these default bonuses.
        var bonuses = default(TycoonPointBonuses);
        var perDay = UpdateTycoonPoints.CalculatePointsPerDay(ref bonuses);
        // One game day lasts gameHoursPerDay × secondsPerGameHour in game seconds. For example, 24
        // hours × 60 s is 1440 s, and a rate of 24 points per day over 1 elapsed second then gives
        // 24 / 1440 ≈ 0.0167 points.
        var day = GameManager.Config.time.gameHoursPerDay * GameManager.Config.time.secondsPerGameHour;
        var grown = GameManager.Singletons.Get<GameState>().TycoonPoints - state;
        Assert.Equal(perDay * (GameManager.Singletons.Get<GameTime>().Time - time) / day, grown, 0.0001);

        var before = GameManager.Singletons.Get<GameState>().GetTycoonPoints();
        Lua.Run("AddTycoonPoints(5)");
        Assert.Equal(before + 5, GameManager.Singletons.Get<GameState>().GetTycoonPoints());
        StartedGame.Frames(1);
        // The panel text is checked one frame after the Lua call, against the ToString of the same
        // value.
        Assert.Equal((before + 5).ToString(), Object.FindObjectOfType<TycoonPointsPanel>().pointsText.text);
    }

    static System.Guid Townsfolk => Database.GetItem<Database.CustomerGroup>("Townsfolk").Id;
    /// <summary>
    /// The buffer is copied into a temporary NativeArray and then a managed array. Single throws if
    /// the Townsfolk group is missing or listed twice.
    /// </summary>
    static float Fame() => World.DefaultGameObjectInjectionWorld.EntityManager
        .GetBuffer<ClientGroup>(GameManager.Instance.GetGameStateEntity()).ToNativeArray(Unity.Collections.Allocator.Temp).ToArray()
        .Single(g => g.CustomerGroupId == Townsfolk).Fame;

    [Fact]
    public void LuaAddFameRaisesTheGroupsFame()
    {
        StartedGame.NewGame();
        var before = Fame();

        Lua.Run("AddFame(\"Townsfolk\", 10, 1, \"Fame/Test\")");
        StartedGame.Frames(3);
        // The fame amount of 10 is expected to show up as 0.1 in the group's Fame, that is, scaled
        // by 1/100.
        Assert.Equal(before + 0.1f, Fame(), 4);
    }

    [Fact]
    public void APurchaseRaisesItsGroupsFameAndItsSegmentsFameTrackerWhichOpensItsSummary()
    {
        StartedGame.NewGame();
        var potion = StorageTests.Designed("Vigor");
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        float HealthFame() => em.GetBuffer<PotionCategoryFame>(GameManager.Instance.GetGameStateEntity()).AsNativeArray().ToArray()
            .Single(f => f.Category == PotionCategory.Health).Fame;
        // Both values are read before the event, so the assertions measure only the change caused
        // by this purchase.
        var (before, healthBefore) = (Fame(), HealthFame());
        var health = Object.FindObjectsOfType<FameTracker>().Single(t => t.potionCategory == PotionCategory.Health); // a Townsfolk segment
        var register = em.CreateEntityQuery(typeof(RoomContent), typeof(EntityPrefab)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray()
            .Single(e => em.GetComponentData<EntityPrefab>(e).PrefabName.ToString() == "CashRegister");
        // a customer of the Townsfolk pays for a Vigor at the register: the shop's sale raises its purchase event
        GameEvent.Create(new Shop.PurchaseEvent { ItemId = potion.Id, CustomerGroupId = Townsfolk, Price = 20, CashRegister = register });
        StartedGame.Frames(3);
        var bonus = GameManager.Config.fame.potionSaleFameBonus;
        // The same bonus lands at two scales. For example, with a bonus of 5 the Townsfolk fame
        // rises by 0.05, the Health category fame by 5, and the tracker's fill shows the category
        // fame divided by 100.
        Assert.Equal(before + bonus / 100f, Fame(), 4);
        Assert.Equal(healthBefore + bonus, HealthFame(), 4);
        Assert.Equal(HealthFame() / 100f, health.filler.fillAmount, 4);

        // A click with null event data opens the summary after two frames; a second click hides it
        // at once, with no frame in between.
        health.OnPointerClick(null);
        StartedGame.Frames(2);
        Assert.True(health.summaryPanel.IsVisible);
        health.OnPointerClick(null);
        Assert.False(health.summaryPanel.IsVisible);
    }
}
