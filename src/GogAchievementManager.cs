/*
 * Routes achievement and stat calls to the GOG Galaxy stats service. Initialize creates the
 * listeners once and requests the user's stats whenever the user is signed in and the stats have
 * not arrived. The retrieve listener's success callback then sets StatsAndAchievementsRetrieved,
 * which gates every stat read and write and every unlock. SetStat writes an integer stat, unlocks
 * the matching achievement once the configured threshold is met, and stores the result. Galaxy
 * errors are logged as warnings and swallowed, so callers get default values instead of
 * exceptions. The save and new-game hooks are no-ops here.
 */
using System.Collections.Generic;
using Galaxy.Api;
using UnityEngine;

public class GogAchievementManager : AchievementManager
{
    /// <summary>
    /// Only the retrieve listener sets this flag. Until it is true, writes and unlocks are dropped
    /// rather than queued, and GetStat returns 0.
    /// </summary>
    public bool StatsAndAchievementsRetrieved { get; set; }

    private UserStatsAndAchievementsRetrieveListener _retrieveListener;
    private StatsAndAchievementsStoreListener _storeListener;
    private AchievementChangeListener _changeListener;
    /// <summary>
    /// This flag lets repeated Initialize calls skip listener creation, but the stats request below
    /// still runs on every call.
    /// </summary>
    private bool _initialized;
    
    public override void Initialize()
    {
        if (!_initialized)
        {
            Debug.Log("GogAchievementManager.Initialize()");
            // Clears the local caches; _unlockedAchievements is inherited from AchievementManager.
            _stats.Clear();
            _unlockedAchievements.Clear();
        
            // The retrieve listener holds this manager so that its callbacks can set
            // StatsAndAchievementsRetrieved, and all three listeners are kept in fields so that
            // Shutdown can dispose them.
            _retrieveListener = new UserStatsAndAchievementsRetrieveListener(this);
            _storeListener = new StatsAndAchievementsStoreListener();
            _changeListener = new AchievementChangeListener();

            _initialized = true;
        }

        // try to get stats again if needed
        if (!StatsAndAchievementsRetrieved &&
            GalaxyInstance.User().SignedIn())
        {
            Debug.Log("Galaxy: Request achievements");
            try
            {
                GalaxyInstance.Stats().RequestUserStatsAndAchievements();
            }
            catch (GalaxyInstance.Error error)
            {
                Debug.LogWarning("Galaxy: Could not retrieve achievements for reason: " + error);
            }
        }
    }

    public override void NewGameReset()
    {
        // Do nothing
    }

    private void OnDisable()
    {
        Shutdown();
    }

    public override void Shutdown()
    {
        // The null-conditionals cover a Shutdown or OnDisable that runs before Initialize has
        // created the listeners.
        _retrieveListener?.Dispose();
        _storeListener?.Dispose();
        _changeListener?.Dispose();
    }

    public override void UnlockAchievement(string id)
    {
        if (!StatsAndAchievementsRetrieved)
            return;
        
        // Checking first avoids setting and storing an achievement that is already unlocked.
        if (IsAchievementUnlocked(id))
            return; // already unlocked

        try
        {
            GalaxyInstance.Stats().SetAchievement(id);
            // SetAchievement changes the local state, and StoreStatsAndAchievements sends it to
            // the service; a store failure is reported through the store listener.
            GalaxyInstance.Stats().StoreStatsAndAchievements();
        }
        catch (GalaxyInstance.Error error)
        {
            Debug.LogWarning("Galaxy: Achievement " + id + " could not be unlocked for reason: " + error);
        }
    }

    public override bool IsAchievementUnlocked(string id)
    {
        // There is no retrieval gate here, so before retrieval or on a Galaxy error the method
        // reports false.
        bool unlocked = false;
        uint unlockTime = 0;
        
        try
        {
            // GetAchievement fills both ref values; only the unlocked flag is used, and the unlock
            // time is discarded.
            GalaxyInstance.Stats().GetAchievement(id, ref unlocked, ref unlockTime);
        }
        catch (GalaxyInstance.Error error)
        {
            Debug.LogWarning($"Galaxy: Could not get status of {id} for reason: {error}");
        }
        
        return unlocked;
    }

    public override void IncrementStat(string id, int value)
    {
        if (!StatsAndAchievementsRetrieved)
            return;
        
        // This is a read-modify-write: a stat of 4 incremented by 3 is read as 4 and written as 7.
        // If GetStat hits an error it returns 0, so the stat is written as value alone.
        var val = GetStat(id);
        SetStat(id, val + value);
    }
    
    public override void SetStat(string id, int value)
    {
        if (!StatsAndAchievementsRetrieved)
            return;
        
        try
        {
            GalaxyInstance.Stats().SetStatInt(id, value);

            // Each case compares the new value with its configured threshold; for example, a
            // threshold of 100 and a value of 100 unlocks the achievement. Ids not listed here are
            // set and stored without any unlock check.
            var achievements = GameManager.Config.achievements;
            switch (id)
            {
                case "TotalPotionsSold":
                    // UnlockAchievement stores on its own, and the store after the switch runs
                    // again afterwards.
                    if (value >= achievements.totalPotionsSold)
                        UnlockAchievement("ACH_TOTAL_POTIONS_SOLD");
                    break;
                case "TotalRequestsCompleted":
                    if (value >= achievements.totalRequestsCompleted)
                        UnlockAchievement("ACH_TOTAL_REQUESTS_COMPLETED");
                    break;
                case "TotalIngredientsGrown":
                    if (value >= achievements.totalIngredientsGrown)
                        UnlockAchievement("ACH_TOTAL_INGREDIENTS_GROWN");
                    break;
                case "TotalCreditsGained":
                    if (value >= achievements.totalCreditsGained)
                        UnlockAchievement("ACH_TOTAL_CREDITS_GAINED");
                    break;
                case "TotalMarketingActionsUsed":
                    if (value >= achievements.totalMarketingActionsUsed)
                        UnlockAchievement("ACH_TOTAL_MARKETING_ACTIONS_USED");
                    break;
                case "TotalPremiumPotionsSold":
                    if (value >= achievements.totalPremiumPotionsSold)
                        UnlockAchievement("ACH_TOTAL_PREMIUM_POTIONS_SOLD");
                    break;
                case "TotalSuperiorityGained":
                    // This stat's threshold field is named numSuperiorityGained, unlike the total*
                    // pattern of the others.
                    if (value >= achievements.numSuperiorityGained)
                        UnlockAchievement("ACH_GAIN_SUPERIORITY");
                    break;
                case "TotalSalesRequestsCompleted":
                    if (value >= achievements.totalSalesRequestsCompleted)
                        UnlockAchievement("ACH_TOTAL_SALES_REQUESTS");
                    break;
            }
            GalaxyInstance.Stats().StoreStatsAndAchievements();
        }
        catch (GalaxyInstance.Error error)
        {
            Debug.LogWarning("Galaxy: Could not set value of statistic " + id + " for reason: " + error);
        }
    }

    /// <summary>
    /// This dictionary is only cleared in Initialize; GetStat and SetStat read and write Galaxy
    /// directly.
    /// </summary>
    private Dictionary<string, int> _stats = new Dictionary<string, int>();
    
    public override int GetStat(string id)
    {
        if (!StatsAndAchievementsRetrieved)
            return 0;
        
        int value = 0;
        
        try
        {
            // On an error, value stays 0.
            value = GalaxyInstance.Stats().GetStatInt(id);
        }
        catch (GalaxyInstance.Error error)
        {
            Debug.LogWarning("Galaxy: Could not get value of statistic " + id + " for reason: " + error);
        }

        return value;
    }

    public override void ResetStats()
    {
        if (!StatsAndAchievementsRetrieved)
            return;
        
        try
        {
            // This resets the stats and achievements on the service, and it runs only after they
            // have been retrieved.
            GalaxyInstance.Stats().ResetStatsAndAchievements();
            Debug.Log("Galaxy: User stats and achievements reset");
        }
        catch (GalaxyInstance.Error error)
        {
            Debug.LogWarning("Galaxy: Could not get reset user stats and achievements for reason: " + error);
        }
    }

    public override void SaveStats()
    {
        // Do nothing
    }

    public override void ReadSaveData(SaveData data)
    {
        // Do nothing
    }

    /// <summary>
    /// Success sets the manager's flag, which enables all gated calls. Failure clears the flag, so
    /// a later Initialize requests the stats again.
    /// </summary>
    private class UserStatsAndAchievementsRetrieveListener : GlobalUserStatsAndAchievementsRetrieveListener
    {
        public UserStatsAndAchievementsRetrieveListener(GogAchievementManager manager)
        {
            _manager = manager;
        }

        private GogAchievementManager _manager;
        
        public override void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID)
        {
            _manager.StatsAndAchievementsRetrieved = true;
            Debug.Log("Galaxy: Stats and achievements retrieved");
        }

        public override void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason)
        {
            _manager.StatsAndAchievementsRetrieved = false;
            Debug.LogWarning("Galaxy: Stats and achievements could not be retrieved, for reason " + failureReason);
        }
    }
    
    /// <summary>
    /// Only store failures are logged; success needs no action.
    /// </summary>
    private class StatsAndAchievementsStoreListener : GlobalStatsAndAchievementsStoreListener
    {
        public override void OnUserStatsAndAchievementsStoreFailure(IStatsAndAchievementsStoreListener.FailureReason failureReason)
        {
            Debug.LogWarning("Galaxy: OnUserStatsAndAchievementsStoreFailure: " + failureReason);
        }

        public override void OnUserStatsAndAchievementsStoreSuccess()
        {
        }
    }

    /// <summary>
    /// Logs each unlock that Galaxy reports, including unlocks made by this manager.
    /// </summary>
    private class AchievementChangeListener : GlobalAchievementChangeListener
    {
        public override void OnAchievementUnlocked(string name)
        {
            Debug.Log("Galaxy: Achievement \"" + name + "\" unlocked");
        }
    }
}
