/*
 * Once per in-game day, at the hour in UpdateHour, rolls a chance to offer a random VIP quest and
 * adjusts that chance for the next day. The roll compares a random value from 0 to 100 with
 * GameState.QuestTriggerPercentage. On success it collects the unassigned quests in the
 * RandomVIPQuests group and keeps those whose faction tier and required potion effect fit the
 * current game. It then makes one of them grantable at random, and the percentage resets to the
 * configured base. On a failed roll the percentage grows by the configured daily increase, so the
 * odds climb until a roll succeeds.
 */
using System;
using BovineLabs.Event.Systems;
using static Database;
using Unity.Entities;
using UnityEngine;
using PixelCrushers.DialogueSystem;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(TriggerTimedQuests))]
public partial class TriggerQuests : SystemBase
{
    private const int UpdateHour = 18;  // Only set up quests at 6pm
    private EntityQuery _query;

    protected override void OnCreate()
    {
        _query = GetEntityQuery(ComponentType.ReadOnly<HourTickEvent>());
        // Updates need both an initialized database and an HourTickEvent, so OnUpdate runs only on
        // hour ticks.
        RequireSingletonForUpdate<Database.Initialized>();
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var tick = GetSingleton<HourTickEvent>();
        if (tick.Time.Hour != UpdateHour)
            return;

        var gameState = GetSingleton<GameState>();
        if (UnityEngine.Random.Range(0f, 100f) < gameState.QuestTriggerPercentage)
        {
            var quests = QuestLog.GetAllQuests(QuestState.Unassigned, false, "RandomVIPQuests");
            if (quests.Length > 0)
            {
                var possibleRandomQuests = new System.Collections.Generic.List<string>();
                foreach (var quest in quests)
                {
                    var reputationMatch = false;
                    var reqFaction = DialogueLua.GetQuestField(quest, "Faction").AsString;
                    var reqTier = DialogueLua.GetQuestField(quest, "Tier").AsInt;
                    // A quest with no Faction passes the reputation test at once.
                    if (string.IsNullOrEmpty(reqFaction))
                        reputationMatch = true;
                    else
                    {
                        // A missing Tier reads as 0 and counts as tier 1, and a reputation of 0
                        // counts as 1, so untiered quests match a faction at reputation 0 or 1.
                        // The match is exact, so a tier-1 quest is skipped once reputation reaches
                        // 2.
                        if (reqTier == 0)
                            reqTier = 1;
                        
                        var currentFactionReputation = DialogueLua.GetVariable(reqFaction + "_Reputation").AsInt;
                        if (currentFactionReputation == 0)
                            currentFactionReputation = 1;

                        if (reqTier == currentFactionReputation)
                            reputationMatch = true;
                    }

                    if (reputationMatch)
                    {
                        var reqEffect = DialogueLua.GetQuestField(quest, "EffectRequired").AsString;
                        bool effectAvailable = false;
                        if (!string.IsNullOrEmpty(reqEffect))
                        {
                            // Any one listed effect that is currently available qualifies the
                            // quest. Entries that fail to parse are logged and skipped.
                            var split = reqEffect.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var entry in split)
                            {
                                if (Enum.TryParse(entry, true, out PotionEffect effect))
                                {
                                    if (Ingredient.IsMainEffectAvailable(effect))
                                    {
                                        effectAvailable = true;
                                        break;
                                    }
                                }
                                else
                                    Debug.LogError("Invalid EffectRequired in " + quest + ": " + entry);
                            }

                            if (!effectAvailable)
                                continue;
                        }

                        possibleRandomQuests.Add(quest);
                    }
                }

                if (possibleRandomQuests.Count > 0)
                {
                    QuestLog.SetQuestState(possibleRandomQuests[UnityEngine.Random.Range(0, possibleRandomQuests.Count)], QuestState.Grantable);
                }
            }

            // This reset follows any successful roll, even when no candidate quest was found.
            gameState.QuestTriggerPercentage = GameManager.Config.quests.questBasePercentage;
        }
        else
        {
            // This branch is only reached at hour 18, so the increase applies once per day. For
            // example, 20 plus an increase of 10 gives 30 for tomorrow's roll.
            gameState.QuestTriggerPercentage += GameManager.Config.quests.questPercentageIncreasePerDay;
        }
        // GetSingleton returned a copy, so the changed percentage must be written back here.
        SetSingleton(gameState);
    }
}
