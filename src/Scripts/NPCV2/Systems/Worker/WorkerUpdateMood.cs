/*
 * Moves each active worker's mood every frame from room rating, global and per-NPC modifiers,
 * promotion waiting time, level penalty, a pull back toward zero and trait effects. OnCreate
 * copies per-level penalties and five mood modifier sets from the game configuration into
 * persistent native arrays, which OnUpdate reads and OnDestroy frees. The summed rate is per game
 * hour, scaled by frame time and clamped to plus or minus 100, and the result is mapped to one of
 * five mood statuses.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Unity.Burst;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCMoveSystem))]
public class WorkerUpdateMood : SystemBase
{
    private EntityQuery _query;
    /// <summary>
    /// Holds one penalty per worker level, indexed by level minus one; OnUpdate clamps that index
    /// to the array bounds.
    /// </summary>
    public NativeArray<float> moodPenaltiesPerLevel;
    public NativeArray<GameConfiguration.WorkerMoodModifiers> moodModifiers;

    protected override void OnCreate()
    {
        int length = GameManager.Config.workers.workerMoodPenaltyPerLevel.Count;
        moodPenaltiesPerLevel = new NativeArray<float>(length, Allocator.Persistent);
        for (int i = 0; i < length; i++)
        {
            moodPenaltiesPerLevel[i] = GameManager.Config.workers.workerMoodPenaltyPerLevel[i];
        }

        // Exactly five entries are copied, so the configured modifier list must hold at least
        // five.
        moodModifiers = new NativeArray<GameConfiguration.WorkerMoodModifiers>(5, Allocator.Persistent);
        for (int i = 0; i < 5; i++)
        {
            moodModifiers[i] = GameManager.Config.workers.workerMoodModifiers[i];
        }

        RequireForUpdate(_query);
    }

    protected override void OnDestroy()
    {
        moodPenaltiesPerLevel.Dispose();
        moodModifiers.Dispose();
    }

    /// <summary>
    /// Looks up the modifier set for a mood state; for example, a state whose integer value is 4
    /// reads index 3.
    /// </summary>
    public static GameConfiguration.WorkerMoodModifiers GetMoodModifiers(NativeArray<GameConfiguration.WorkerMoodModifiers> modifiers, Worker.MoodState state)
    {
        // Content mood uses the modifiers at index 2. All others are offset by -1.
        if (state == Worker.MoodState.Neutral)
        {     
            return modifiers[2];
        }
        else
        {
            return modifiers[(int)state - 1];
        }
    }

    protected override void OnUpdate()
    {
        int numEcstatic = 0;

        var gameTime = GetSingleton<GameTime>();
        float roomRatingGlobalMod = Stats.GetGlobalModifier(GlobalModifierType.RoomRating);
        float workerMoodGlobalMod = Stats.GetGlobalModifier(GlobalModifierType.WorkerMood);
        // The Neutral modifier rate is added for every worker, whatever that worker's own mood
        // status is.
        float workerMoodGlobalContentMod = GetMoodModifiers(moodModifiers, Worker.MoodState.Neutral).modPerSecond;
        float secondsPerHour = GameManager.Config.time.secondsPerGameHour;
        float secondsPerDay = secondsPerHour * GameManager.Config.time.gameHoursPerDay;
        float promotionReadyPenalty = GameManager.Config.workers.workerNotPromotedMoodPenaltyPerDay;
        float promotionReadyMaxPenalty = GameManager.Config.workers.workerNotPromotedMaxMoodPenalty;

        NativeArray<float> levelPenalties = moodPenaltiesPerLevel;
        float resistanceStart = GameManager.Config.workers.moodResistanceStartPoint;
        // Width of the mood band over which the pull toward zero grows from nothing to
        // resistanceMax.
        float resistanceRange = GameManager.Config.workers.moodResistanceEndPoint - GameManager.Config.workers.moodResistanceStartPoint;
        float resistanceMax = GameManager.Config.workers.moodResistanceMax;
        var traitData = World.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup;

        // Workers that are dismissed or in a mood break are excluded, so their mood stays frozen
        // until those flags are removed.
        Entities
        .WithName("Worker_Update_Mood")
        .WithStoreEntityQueryInField(ref _query)
        .WithNone<Worker.Dismissed, Worker.MoodBreak>()
        .WithAny<NPC.Idle, NPC.CurrentTask>()
        .ForEach((Entity worker, ref Worker.State state, in NPC.State npcState, in DynamicBuffer<Worker.Skill> skills, in DynamicBuffer<WorkerTraitEntry> traits, in DynamicBuffer<Stats.NPCStatModifier> stats) =>
        {
            float moodMod = 0f;

            // Room rating impact
            if (npcState.CurrentRoom != Entity.Null && HasComponent<Room>(npcState.CurrentRoom))
            {
                var room = GetComponent<Room>(npcState.CurrentRoom);
                moodMod += room.Rating;
            }

            moodMod += roomRatingGlobalMod;
            moodMod += workerMoodGlobalMod;
            moodMod += workerMoodGlobalContentMod;

            moodMod += Stats.GetNPCModifier(stats, StatType.MoodChange);

            // Penalty per day of waiting for a promotion, unless a skill already reached 5
            if (state.ReadyForPromotionSince > 0f)
            {
                var workerSkills = GetBuffer<Worker.Skill>(worker);
                int highestSkill = 0;
                foreach (var skill in workerSkills)
                {
                    if (skill.Value > highestSkill)
                    {
                        highestSkill = skill.Value;
                    }
                }

                if (highestSkill < 5)
                {
                    // Only whole days count: with 240 seconds per day and 500 seconds waited,
                    // daysWaiting is 2, and the penalty is twice the daily rate unless the cap is
                    // lower.
                    int daysWaiting = (int)math.floor((gameTime.Time - state.ReadyForPromotionSince) / secondsPerDay);
                    float promotionPenalty = math.min(promotionReadyPenalty * daysWaiting, promotionReadyMaxPenalty);
                    moodMod += -promotionPenalty;
                }
            }

            // Level penalty
            int levelIndex = math.clamp(state.Level - 1, 0, levelPenalties.Length - 1);
            // A level of 0 or below uses the first entry, and levels beyond the list use the last
            // entry.
            moodMod += levelPenalties[levelIndex];

            if (math.abs(state.Mood) > resistanceStart)
            {
                // Lerp between scale 0f and maxPenalty
                float t = math.clamp((math.abs(state.Mood) - resistanceStart) / resistanceRange, 0f, 1f);
                // The correction has the opposite sign to the mood, pulling it back toward zero:
                // with start 50, end 100 and mood 80, t is 0.6, so 0.6 of resistanceMax is
                // subtracted, and at mood -80 the same amount is added.
                moodMod -= math.lerp(0f, resistanceMax, t) * math.sign(state.Mood);
            }

            float cultivatorMoodBonus = 0f;

            WorkerTraits.GetValues(traitData, traits, WorkerTrait.Zen, out float mod, out float _);
            
            // The Zen bonus is applied at most once, when the worker's current room holds any
            // equipment entity with a Cultivator component.
            if (mod> 0f && npcState.CurrentRoom != Entity.Null && HasComponent<Room>(npcState.CurrentRoom))
            {
                var contentEntries = GetBuffer<RoomContentEntry>(npcState.CurrentRoom);

                foreach(var content in contentEntries)
                {
                    if((content.ContentType & RoomContentType.Equipment) != 0 && HasComponent<Cultivator>(content.Value))
                    {
                        cultivatorMoodBonus = mod;
                        break;
                    }
                }
            }

            // Traits
            WorkerTraits.GetValues(traitData, traits, WorkerTrait.Resilient, out var resilientMood, out var _);
            WorkerTraits.GetValues(traitData, traits, WorkerTrait.Cool, out var coolMood, out var _);
            WorkerTraits.GetValues(traitData, traits, WorkerTrait.Diva, out var divaMood, out var _);
            WorkerTraits.GetValues(traitData, traits, WorkerTrait.Tranquil, out var tranquilMood, out var _);
            WorkerTraits.GetValues(traitData, traits, WorkerTrait.Cry_Baby, out var cryBabyMood, out var _);

            // Tranquil shrinks and Cry_Baby grows the whole sum as percentages, including the room
            // and global terms: Tranquil 20 and Cry_Baby 10 give a factor of 0.9.
            var add = (moodMod + cultivatorMoodBonus + resilientMood + coolMood + divaMood) * (1f + (-tranquilMood / 100f) + (cryBabyMood / 100f));
            state.MoodChange = add;
            // MoodChange is a rate per game hour; dividing by secondsPerHour and multiplying by
            // DeltaTime turns it into this frame's step.
            state.Mood += (add / secondsPerHour) * gameTime.DeltaTime;
            state.Mood = math.clamp(state.Mood, -100f, 100f);

            // Thresholds at -60, -20, 20 and 60 split the clamped range into five statuses, and a
            // value exactly on a threshold falls into the higher status.
            if (state.Mood < -60f)
            {
                state.MoodStatus = Worker.MoodState.Angry;
            }
            else if(state.Mood < -20f)
            {
                state.MoodStatus = Worker.MoodState.Unhappy;
            }
            else if(state.Mood < 20f)
            {
                state.MoodStatus = Worker.MoodState.Neutral;
            }
            else if (state.Mood < 60f)
            {
                state.MoodStatus = Worker.MoodState.Happy;
            }
            else
            {
                state.MoodStatus = Worker.MoodState.Ecstatic;
                numEcstatic++;
            }
        })
        .Run();
    }
}
