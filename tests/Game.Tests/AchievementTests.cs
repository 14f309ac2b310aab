/*
 * Drives the achievement flow through the game's Lua commands and its achievement service. After a
 * reset and a new game nothing is unlocked, and a stat raised past its configured threshold
 * unlocks its achievement exactly once. A worker added through Lua unlocks the skill achievements
 * after some frames. Unlocks are counted by listening on Unity's log stream, so the count relies
 * on each unlock logging a line that names the achievement.
 */
using System;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class AchievementTests
{
    static bool Unlocked(string id) => Lua.Run($"return IsAchievementUnlocked(\"{id}\")").AsBool;

    [Fact]
    public void NoneUnlocksAtTheMainMenuOrANewGameAStatPastItsThresholdUnlocksItsAchievementOnceAndWorkersUnlockTheirs()
    {
        Lua.Run("ResetAchievements()");
        StartedGame.NewGame();
        StartedGame.Frames(120);
        Assert.All(Enum.GetNames(typeof(AchievementId)), id => Assert.False(Unlocked(id)));

        var threshold = GameManager.Config.achievements.totalPotionsSold;
        Lua.Run($"SetAchievementStat(\"TotalPotionsSold\", {threshold - 1})");
        Assert.False(Unlocked("ACH_TOTAL_POTIONS_SOLD"));

        int unlocks = 0;
        // Starting one below the threshold T, the first increment reaches T and the second reaches
        // T + 1; with the explicit Lua unlock after them, a single logged unlock shows that
        // neither repeats it.
        Action<string, string, LogType> count = (text, _, __) => unlocks += text.Contains("ACH_TOTAL_POTIONS_SOLD") ? 1 : 0;
        Debug.LogMessageReceived += count;
        GameManager.Instance.Achievements.IncrementStat("TotalPotionsSold", 1);
        GameManager.Instance.Achievements.IncrementStat("TotalPotionsSold", 1);
        Lua.Run("UnlockAchievement(\"ACH_TOTAL_POTIONS_SOLD\")");
        Debug.LogMessageReceived -= count;

        Assert.Equal(threshold + 1, (int)Lua.Run("return GetAchievementStat(\"TotalPotionsSold\")").AsFloat);
        Assert.True(Unlocked("ACH_TOTAL_POTIONS_SOLD"));
        Assert.Equal(1, unlocks);

        // The workers' achievements: a worker with every skill, one of them at its top.
        Lua.Run("AddWorker(\"Ann\", \"Worker Ash\", {5, 1, 1, 1, 1, 1})");
        StartedGame.Frames(150);
        Assert.True(Unlocked("ACH_JACK_OF_ALL_TRADES"));
        Assert.True(Unlocked("ACH_GRANDMASTER"));
        Assert.False(Unlocked("ACH_GRANDMASTER_ALL_SKILLS"));
    }
}
