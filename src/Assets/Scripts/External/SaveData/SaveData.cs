/*
 * Holds one saved game as plain fields with no methods: header values, tutorial and loan arrays,
 * goal, rival and message data, and a list of entities. Each saved entity carries its components
 * and dynamic buffers as boxed interface values.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Core;
using Unity.Entities;
using Debug = UnityEngine.Debug;

public class  SaveData
{
    public const int CURRENT_VERSION = 14;
    /// <summary>
    /// Data is typed to the interface, so each element is stored boxed; ElementType keeps the
    /// concrete element type that the list itself does not carry.
    /// </summary>
    public class SavedBuffer
    {
        public Type ElementType;
        public List<IBufferElementData> Data;
    }
    
    public class SavedEntity
    {
        public int Index;
        public int Version;
        /// <summary>
        /// Components and Buffers start as empty lists, so entries can be appended to a new
        /// SavedEntity without null checks.
        /// </summary>
        public List<IComponentData> Components = new List<IComponentData>();
        public List<SavedBuffer> Buffers = new List<SavedBuffer>();
        
    }
    
    public int Version;
    public string HouseName;
    public string HouseSigil;
    public string HouseColor;
    public float WorldTime;
    public string DialogueData;
    public bool TutorialActive;
    public bool TutorialsEnabled;
    public string[] TutorialModulesPlayed;
    public string[] TutorialBarksPlayed;
    public string[] TutorialGoalsPlayed;
    public string[] TutorialGoalsActive;
    public int[] LoansAmount;
    public string[] TutorialModulesFinished;
    public int[] LoansPaid;
    public RivalSaveState Rivals;
    public Dictionary<System.Guid, Goals.GoalEntry> Goals;
    public List<GoalPath> HiddenGoalPaths;
    public List<NotificationDialogue.Letter> UnreadMessages;
    public Dictionary<System.Guid, int> PrefabInstanceIds;
    public Dictionary<RoomType, int> RoomTypeIds;
    public GameDifficulty Difficulty;
    public string ActiveEffectsContainer;
    public string SceneId;
    /// <summary>
    /// Entities and hireableWorkers are created empty with each instance; every other collection
    /// and array field starts null until assigned.
    /// </summary>
    public List<SavedEntity> Entities = new List<SavedEntity>();
    public List<string> CustomerThemes;

    public class HireableWorkers
    {
        public string portrait;
        public string name;
        public List<WorkerTrait> traits;
        public List<LedgerWorkerStatsSkills> skills;
        public int stamina;
    }
    
    public List<HireableWorkers> hireableWorkers = new List<HireableWorkers>();
    public Dictionary<System.Guid, float> LaunchStrategyStartTimes;
    public HashSet<string> UnlockedAchievements;
    public ScenarioConfig ScenarioConfig;
}
