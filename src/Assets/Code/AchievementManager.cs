/*
 * Keeps the set of unlocked achievement ids and carries it through save and load. Initialize
 * registers the manager with the save manager both as a save-data owner and for a post-load
 * callback. WriteSaveData and ReadSaveData copy the set to and from SaveData. After a full load,
 * OnAfterLoad passes each restored id back through the virtual UnlockAchievement, so a subclass
 * override sees every one.
 */
using System.Collections.Generic;
using OdinSerializer;
using Unity.Entities;
using UnityEngine;

public class AchievementManager : MonoBehaviour, ISaveDataOwner
{
    public virtual void Initialize()
    {
        // Until this registration runs, saves neither write nor restore the unlocked set.
        GameManager.SaveManager.AddSaveDataOwner(this);
        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
    }

    public virtual void NewGameReset()
    {
        _unlockedAchievements.Clear();
    }

    public virtual void Shutdown()
    {
    }

    public virtual void UnlockAchievement(string id)
    {
        _unlockedAchievements.Add(id);
    }

    public virtual bool IsAchievementUnlocked(string id)
    {
        return true;
    }

    public virtual void IncrementStat(string id, int value)
    {
    }

    public virtual void SetStat(string id, int value)
    {
    }

    public virtual int  GetStat(string id)
    {
        return 0;
    }

    public virtual void ResetStats()
    {
    }

    public virtual void SaveStats()
    {
    }

    public virtual void WriteSaveData(SaveData data)
    {
        // The set is copied, so later unlocks do not change a SaveData that is already written.
        data.UnlockedAchievements = new HashSet<string>(_unlockedAchievements);
    }

    public virtual void ReadSaveData(SaveData data)
    {
        // Clearing first stops ids from the earlier session from surviving. A save with no set
        // leaves the set empty.
        _unlockedAchievements.Clear();
        if (data.UnlockedAchievements != null)
        {
            foreach (var id in data.UnlockedAchievements)
                _unlockedAchievements.Add(id);
        }
    }

    protected virtual void OnAfterLoad(EntityManager manager)
    {
        // A partial load skips the replay.
        if (GameManager.SaveManager.PartialLoad)
            return;

        // In the base class each replayed id is already in the set, so re-adding it leaves the set
        // unchanged.
        foreach (var id in _unlockedAchievements)
        {
            UnlockAchievement(id);
        }
    }

    protected HashSet<string> _unlockedAchievements = new HashSet<string>();
}
