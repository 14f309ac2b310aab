/*
 * Holds the editor-authored settings of one random event as a Unity asset and turns them into the
 * runtime Database.RandomEvent record through Convert. Convert copies the plain fields across and
 * gives each array its own new copy. It turns every min/max time pair into seconds using the unit
 * chosen for that pair. The required game days are scaled instead through the game's configured
 * seconds per game hour.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "New Random Event", menuName = "PT/Database/Random Event")]
public class RandomEventAsset : StaticDataAsset, IDatabaseAsset<Database.RandomEvent>
{
    public string eventName;
    public string[] tags;
    public int weight;
    public int level;
    public bool ignoreScenarioLimits;
    public bool spawnsOnConditions;
    public bool requiresConditions;
    [Tooltip("After hidden time")]
    public string setMusicStateOnSpawn;
    public string setMusicStateOnLoad;
    public string newspaperLeadParagraphKey;
    public string newspaperLeftColumnKey;
    public string newspaperRightColumnKey;

    // Conditions
    public float requiredGameDays;
    public string[] requiredActiveTags;
    public float requiredGlobalFame;
    public int requiredMoney;
    public EventTriggerType conditionType;
    public string hourUpdateFunc;


    // Event properties
    public float minDuration;
    public float maxDuration;
    [HideInInspector]
    public TimeUnit durationUnit;
    public float minHiddenTime;
    public float maxHiddenTime;
    [HideInInspector]
    public TimeUnit hiddenTimeUnit;
    public float minEndHiddenTime;
    public float maxEndHiddenTime;
    [HideInInspector]
    public TimeUnit endHiddenTimeUnit;
    public float minCooldown;
    public float maxCooldown;
    [HideInInspector]
    public TimeUnit cooldownUnit;

    // Event elements
    public RandomEventElement[] elements;
    


    public enum TimeUnit
    {
        Days,
        Hours,
    }

    /// <summary>
    /// Builds a fresh record on every call, with Id taken from the asset's Id.Guid. It reads
    /// GameManager.Config, so the config must be available when this runs. If tags,
    /// requiredActiveTags or elements is null, reading its Length throws. Example: requiredGameDays
    /// 2 with secondsPerGameHour 30 gives RequiredGameTime 2 * 24 * 30 = 1440.
    /// </summary>
    public Database.RandomEvent Convert()
    {
        var dbEvent = new Database.RandomEvent()
        {
            Id = Id.Guid,
        };
        dbEvent.EventName = eventName;

        // New arrays of the same length are allocated and filled from the asset's arrays.
        // Replacing or resizing the asset's arrays later therefore leaves the record's arrays as
        // they were.
        dbEvent.Tags = new string[tags.Length];
        dbEvent.Weight = weight;
        Array.Copy(tags, dbEvent.Tags, dbEvent.Tags.Length);
        dbEvent.Level = level;
        dbEvent.IgnoreScenarioLimits = ignoreScenarioLimits;
        dbEvent.SpawnsOnConditions = spawnsOnConditions;
        dbEvent.RequiresConditions = requiresConditions;
        dbEvent.SetMusicStateOnLoad = setMusicStateOnLoad;
        dbEvent.SetMusicStateOnSpawn = setMusicStateOnSpawn;
        dbEvent.NewspaperLeadParagraphKey = newspaperLeadParagraphKey;
        dbEvent.NewspaperLeftColumnKey = newspaperLeftColumnKey;
        dbEvent.NewspaperRightColumnKey = newspaperRightColumnKey;

        dbEvent.RequiredActiveTags = new string[requiredActiveTags.Length];
        Array.Copy(requiredActiveTags, dbEvent.RequiredActiveTags, dbEvent.RequiredActiveTags.Length);
        dbEvent.RequiredGlobalFame = requiredGlobalFame;
        dbEvent.RequiredMoney = requiredMoney;
        dbEvent.ConditionType = conditionType;
        dbEvent.HourUpdateFunc = hourUpdateFunc;
        // Unlike the durations below, this uses the configured seconds per game hour rather than a
        // fixed 3600.
        dbEvent.RequiredGameTime = requiredGameDays * 24f * GameManager.Config.time.secondsPerGameHour;
        
        dbEvent.MinDuration = ConvertTime(minDuration, durationUnit);
        dbEvent.MaxDuration = ConvertTime(maxDuration, durationUnit);
        dbEvent.MinHiddenTime = ConvertTime(minHiddenTime, hiddenTimeUnit);
        dbEvent.MaxHiddenTime = ConvertTime(maxHiddenTime, hiddenTimeUnit);
        dbEvent.MinEndHiddenTime = ConvertTime(minEndHiddenTime, endHiddenTimeUnit);
        dbEvent.MaxEndHiddenTime = ConvertTime(maxEndHiddenTime, endHiddenTimeUnit);
        dbEvent.MinCooldown = ConvertTime(minCooldown, cooldownUnit);
        dbEvent.MaxCooldown = ConvertTime(maxCooldown, cooldownUnit);

        dbEvent.Elements = new RandomEventElement[elements.Length];
        Array.Copy(elements, dbEvent.Elements, dbEvent.Elements.Length);

        return dbEvent;
    }

    /// <summary>
    /// Converts a value in days or hours into seconds with fixed factors: 2 days gives 2 * 86400 =
    /// 172800, and 1.5 hours gives 5400. Any unit other than Days is treated as hours.
    /// </summary>
    private float ConvertTime(float t, TimeUnit unit)
    {
        if (unit == TimeUnit.Days)
        {
            return t * 24f * 60f * 60f;
        }
        else
        {
            return t * 60f * 60f;
        }
    }
}
