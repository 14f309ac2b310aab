/*
 * Keeps achievements and stats in memory for testing, with no platform service involved. Each
 * unlock is recorded once in the inherited set, logged, and optionally shown as an on-screen
 * banner. Every stat write calls Achievements.CheckStats, so threshold unlocks happen through that
 * call rather than here. Nothing persists: SaveStats and Shutdown do nothing, and ResetStats
 * clears both collections.
 */
using System.Collections.Generic;
using UnityEngine;

public class TestAchievementManager : AchievementManager
{
    public override void Initialize()
    {
        // The base initialization runs before the stat dictionary is emptied.
        base.Initialize();
        _stats.Clear();
    }

    public override void Shutdown()
    {
        // Nothing to shutdown. This can be left empty.
    }

    public override void UnlockAchievement(string id)
    {
        // The check makes repeated unlocks of the same id log and show a banner only once.
        if (!_unlockedAchievements.Contains(id))
        {
            _unlockedAchievements.Add(id);
        
            // Display a text on screen to help with testing
            Debug.Log("Achievement unlocked: " + id);
            if (GameManager.Config.debug.showAchievementBannerInEditor)
            {
                NoticeBannerSystem.ShowBanner(new PendingNoticeBanner
                {
                    TitleKey = "Achievement unlocked:",
                    SubtitleKey = id,
                });
            }
        }
    }
    
    public override bool IsAchievementUnlocked(string id)
    {
        return _unlockedAchievements.Contains(id);
    }

    public override void IncrementStat(string id, int value)
    {
        var val = GetStat(id);
        SetStat(id, val + value);
        // SetStat has already run CheckStats, so each increment runs it twice.
        Achievements.CheckStats();
    }
    
    public override void SetStat(string id, int value)
    {
        _stats[id] = value;
        Achievements.CheckStats();
    }

    private Dictionary<string, int> _stats = new Dictionary<string, int>();
    
    public override int GetStat(string id)
    {
        // An unknown id leaves value at its default of 0, so missing stats read as 0.
        _stats.TryGetValue(id, out var value);
        return value;
    }

    public override void ResetStats()
    {
        _stats.Clear();
        _unlockedAchievements.Clear();
    }

    public override void SaveStats()
    {
    }
}
