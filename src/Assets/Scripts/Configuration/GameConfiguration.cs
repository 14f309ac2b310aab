/*
 * Holds the game's tunable settings as a ScriptableObject asset, grouped into serializable nested
 * structs that the inspector edits. Initialize builds runtime lookup tables from the asset's JSON
 * text assets and computes the worker XP tables and the customer curve area. It reads
 * scenario.potionAppealValues, so scenario must be assigned before it is called. The customer
 * theme methods work on a dictionary that Initialize creates, so they need Initialize to have run
 * first. The JSON entry classes and the GameEvent helper, which creates ECS event entities through
 * a command buffer or straight through the default world, sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[CreateAssetMenu(menuName = "PT/Game Configuration")]
public class GameConfiguration : ScriptableObject
{
    public static readonly string[] AvailableGraphicsThemes = {"Default", "Winter"};
    public static readonly string DefaultAutosaveName = "Autosave.sav";

    [Serializable]
    public struct AI
    {
        public PlayerProgressionPhasesAsset playerProgressionPhases;
        public RivalPhase[] rivalPhases;
        public PlayerInfoAsset[] Rivals;
        public string RivalStartFunc;
    }

    [Serializable]
    public struct Achievements
    {
        public int totalPotionsSold;
        public int totalRequestsCompleted;
        public int numberOfIngredientsInOnePotion;
        public float minimumPotionGrade;
        public int numActiveWorkers;
        public int highRoomRating;
        public int totalIngredientsGrown;
        public int numResearchGoalsUnlocked;
        public int totalCreditsGained;
        public int totalMarketingActionsUsed;
        public int numIngredientSeeds;
        public int numSuperiorityGained;
        public int potionsInActiveProduction;
        public int totalPremiumPotionsSold;
        public int totalSalesRequestsCompleted;
    }

    [Serializable]
    public struct Alchemy
    {
        public IngredientProcessResult[] ingredientProcessPriority;

        public int baseArcanePower;
        public int minRecipeIngredients;

        public float mainEffectPotency;
        public float stimulantStrength;
        public float impurityStrength;
        public float toxicityPotencyBonus;
        public float elementalPotencyBonus;

        public float catalystStrength;
        public float catalystMultiplier;

        public int potionCrateSize;

        public float potionVeryLowGrade;
        public float potionLowGrade;

        public int finalizeProductTPCost;
        public int productUpdateTPCost;
        public float productRelaunchTPCostPerCrate;

        public float gradeRestrictionMultiplier;

        /// <summary>
        /// Read by GetPotionAppeal through GameManager.Config: Recipe_Potency appeal is potency
        /// times this value, clamped to the range from zero to potencyTagAppealCap.
        /// </summary>
        public float appealPerPointOfPotency;
        public float potencyTagAppealCap;
    }

    [Serializable]
    public struct Economy
    {
        public int startingCredits;
        public int[] potionPricePoints;
        public float[] wholesalePriceMultipliers;

        public int wholesaleMaxActiveRareOrders;
        public float wholesaleCancellationFeePercentage;
        public int wholesaleDeliveryFee;
        [Tooltip("0 = update daily at 6:00")]
        public int wholesaleUpdateInterval;

        public BankLoans bankLoans;

        public int defaultPotionStorageTarget;
        public int defaultRawIngredientStorageTarget;
        public int defaultProcessedIngredientStorageTarget;

        public float rebrandingRepeatSuccessChanceBonus;
        public float cropSizeBonusChance;
        public float shroomsCropSizeBonusChance;
        public float herbsCropSizeBonusChance;
        public float workerTraitCropSizeBonusChance;
    }

    [Serializable]
    public struct EditorDebug
    {
        public bool askHouseNameInEditor;
        public bool showSaveFileNames;
        public bool tutorialTestingMode;
        public bool ledgerAutoHide;
        public bool showAchievementBannerInEditor;
        public bool showPurchaseRollDetails;
        public bool showCustomerSpawnRates;
    }

    [Serializable]
    public struct Fame
    {
        public float potionSaleFameBonus;
        public float potionSaleFameDuration;
        public float maxRecentSalesFame;

        public int smallDepartmentMinPotions;
        public int mediumDepartmentMinPotions;
        public int largeDepartmentMinPotions;
        public int grandDepartmentMinPotions;
        public int royalDepartmentMinPotions;

        public float smallDepartmentFameBonus;
        public float mediumDepartmentFameBonus;
        public float largeDepartmentFameBonus;
        public float grandDepartmentFameBonus;
        public float royalDepartmentFameBonus;

        public float segmentLeaderFameBonus;
    }

    [Serializable]
    public struct Goals
    {
        public float timePenaltyRateOnHaltedProgress;
        public StaticDataAsset[] fameGoals;
        public StaticDataAsset[] serviceGoals;
        public StaticDataAsset[] knowledgeGoals;
        public StaticDataAsset[] commonGoals;
    }

    [Serializable]
    public struct Monsters
    {
        public float temporaryBanishDuration;
        public int maxSpookedNPCs;
    }

    [Serializable]
    public struct Quests
    {
        public float initialQuestTriggerPercentage;
        public float questBasePercentage;
        public float questPercentageIncreasePerDay;

        public int tycoonPointsToPostponeDelivery;

        public float baseRandomEventSpawnChance;
        public float randomEventSpawnChanceIncrease;
        public int numRandomEventChecks;
        /// <summary>
        /// JSON text parsed by Initialize into randomEventGroups; if it is missing, Initialize logs
        /// an error and builds none of its tables.
        /// </summary>
        public TextAsset randomEventGroupData;

        public int askMeAgainDelayHours;

        public bool debugSpawnEventsHourly;
        public bool debugStartEventWhenSpawned;
    }

    [Serializable]
    public struct Resources
    {
        public float baseTycoonPointsPerDay;
        public float initialTycoonPoints;
        public float maxTycoonPoints;

        public int happyCustomerTycoonPointsBonus;
        public int maxHappyCustomerTycoonPointsPerDay;
        public float segmentLeaderTycoonPointsBonus;
        public int leaderboardLeaderPoints;
    }


    [Serializable]
    public struct Sigils
    {
        public Sprite defaultSprite;
        public Color defaultColor;
        public List<Sprite> sprites;
        public List<HouseSigils> dlcSprites;
        public List<SigilsColors> colors;
        public List<SigilsRivals> rivals;
    }

    [Serializable]
    public struct SigilsColors
    {
        public string name;
        public Color color;
    }

    [Serializable]
    public struct SigilsRivals
    {
        public string name;
        public int index;
        public Sprite sprite;
    }

    [Serializable]
    public struct Time
    {
        public float secondsPerGameHour;
        public float gameHoursPerDay;
        public float secondsPerProductionBlock;

        public float morningStartHour;
        public float dayStartHour;
        public float eveningStartHour;
    }

    [Serializable]
    public struct Tutorial
    {
        public TutorialData tutorialData;
        public float dimmerAmount;
        public float dimmerDuration;
        public float delayTime;
    }

    [Serializable]
    public struct UI
    {
        [Tooltip("World seconds")]
        public float notificationDuration;
        public float newNotificationHighlightTime;
        [Tooltip("World seconds")]
        public float cabinetPurchaseIconDuration;
        [Tooltip("World seconds")]
        public float npcStatusIconDuration;
        public float workerTiredIconStaminaPercentage;

        public float promotionPopupInterval;
        public float researchViewScrollSpeed;

        public bool middleMouseInvertX;
        public bool middleMouseInvertY;
        public float middleMouseSensitivity;

        public float monoPrefabPopupDelay;

        public float dailyReportIntervalHours;
    }

    [Serializable]
    public struct VIPEndorsers
    {
        public int numFavorsNeeded;
        public float productEndorsementCooldownDays;

        public float firstGiftDelayMinHours;
        public float firstGiftDelayMaxHours;
        public float dailyGiftPercentage;
    }

    [Serializable]
    public struct WorkerMoodModifiers
    {
        public float MoveSpeedMultiplier;
        public float StaminaMultiplier;
        public float XPGainMultiplier;
        public int WorkloadModifier;
        public float modPerSecond;
    }

    [Serializable]
    public struct WorkerPayRates
    {
        public float novicePayRate;
        public float adeptPayRate;
        public float veteranPayRate;
        public float masterPayRate;
        public float grandMasterPayRate;

        public float alchemistPayRateModifier;
        public float operatorPayRateModifier;
        public float clerkPayRateModifier;
        public float gardenerPayRateModifier;
        public float greaserPayRateModifier;
        public float managerPayRateModifier;
    }

    [Serializable]
    public struct Workers
    {
        /// <summary>
        /// Sets the length of both XP arrays built in Initialize; zero gives empty arrays and skips
        /// the XP loop.
        /// </summary>
        public int maxLevel;

        [Tooltip("Stamina increase per second when resting in crew quarters")]
        public float baseCrewQuartersRecovery;
        [Tooltip("Stamina increase per second when resting without crew quarters available")]
        public float baseNoCrewQuartersRecovery;
        public float allowRestWhenStaminaLessThan;
        [Tooltip("Rest if stamina is below this value and the worker has been idle for more than idleRestHours1")]
        public float idleRestStaminaPercentage1;

        public float idleRestHours1;
        [Tooltip("Rest if stamina is below this value and the worker has been idle for more than idleRestHours2")]
        public float idleRestStaminaPercentage2;

        public float idleRestHours2;
        public float minStamina;

        /// <summary>
        /// The step up to level n costs baseLevelXP*(n-1) + n*n*levelXPMultiplierIncrease, as
        /// computed in Initialize.
        /// </summary>
        public int baseLevelXP;
        public int levelXPMultiplierIncrease;
        /// <summary>
        /// Once the array index passes this value, minXPForLevel stops growing and repeats its last
        /// total.
        /// </summary>
        public int freezeXPRequiredAfterLevel;
        public int xpGainPerTimeBlock;
        [Tooltip("For delivery and other non-timeblock based tasks")]
        public int xpGainPerStaminaUsed;

        public float[] greaserMovementRates;
        public float[] greaserCarryRates;
        public float deliveryBotMovementRate;

        public WorkerPayRates workerPayRates;
        

        public WorkerGenerationAuthoring workerGeneration;
        public WorkerSkinPartsAuthoring workerSkinParts;
        public WorkerTraitAuthoring traitSettings;
        public List<WorkerTrait> ignoredTraits;
        public List<float> workerMinRoomRatingPerLevel;
        public List<float> workerMoodPenaltyPerLevel;
        public float moodResistanceStartPoint;
        public float moodResistanceEndPoint;
        public float moodResistanceMax;

        public float workerStartingMood;
        public int workerPromotionTPCost;
        public float workerPromotionMoodIncrease;
        public int workerPromotionMinTemporaryMoodBonus;
        public int workerPromotionMaxTemporaryMoodBonus;
        public float workerPromotionTemporaryMoodBonusDecayPerHour;
    
        public float workerNotPromotedMoodPenaltyPerDay;
        public float workerNotPromotedMaxMoodPenalty;

        public float workerShockInstantMoodChange;
        public int workerShockMinTemporaryMoodModifier;
        public int workerShockMaxTemporaryMoodModifier;
        public float workerShockModifierDecayPerHour;

        public float workerMoodAfterBreak;
        public float workerMoodBreakMinDurationHours;
        public float workerMoodBreakMaxDurationHours;

        [Tooltip("Angry, Unhappy, Neutral, Happy, Ecstatic")]
        public WorkerMoodModifiers[] workerMoodModifiers;

        public float workerBoostTPCost;
        public int workerNumBoostsBeforeRest;

        public float workerBoostMoodRecovery;
        public float workerBoostDurationHours;
        public float workerBoostMoveBonusPercentage;
        public float workerBoostWorkSpeedBonusPercentage;
        public float workerBoostStaminaBonusPercentage;

        public float deliveryTaskPriority;
        public float constructionTaskPriority;
        public float banishTaskPriority;
        public float taskPriorityHourEquivalent;
        
    }

    [Serializable]
    public struct Construction
    {
        public RoomStyle[] roomStyles;
        public float constructionCostReturnPercentage;
        public int defaultNewRoomHeight;
        public int defaultNewRoomWidth;
        public int maxRoomWidth;
        public int maxRoomWidthWithResearch;

        public RoomSizeModifier[] roomSizeModifiers;
    }

    [Serializable]
    public struct CameraConfig
    {
        public float cameraSizeMin;
        public float cameraSizeMax;
        public float backgroundCameraZMin;
        public float backgroundCameraZMax;
        public float backgroundCameraYFollow;

        public float scrollWheelSensitivity;
        public float zoomKeySensitivity;
        public float cameraMoveSensitivity;
        public float cameraMoveZoomFactor;

        public float boundsZoomAdjustmentX;
        public float boundsZoomAdjustmentY;

        public float soundListenerZMin;
        public float soundListenerZMax;
    }

    [Serializable]
    public struct Animals
    {
        public int maxBirds;
        public float minBirdSpawnInterval;
        public float maxBirdSpawnInterval;
        public float birdFlyByChance;
        public float birdFlybyNoiseMultiplier;
        public float  birdFlybyNoiseAmplitude;

        public float minBirdIdleTime;
        public float maxBirdIdleTime;
        public float birdSpeed;
        public float birdTakeoffSpeed;
        public float birdSpeedRandomRange;
        public Vector2 birdWaypointOffsetMin;
        public Vector2 birdWaypointOffsetMax;
        public float birdPreTakeoffDuration;

        public int maxMoles;
        public float minMoleSpawnInterval;
        public float maxMoleSpawnInterval;
        public float moleMaxLifetime;
    }

    [Serializable]
    public struct Animation
    {
        public float minWalkFastAnimationSpeed;
        public float minRunAnimationSpeed;
        /// <summary>
        /// JSON text parsed by Initialize into skinTags; if it is missing, Initialize aborts the
        /// same way as for random event groups.
        /// </summary>
        public TextAsset skinTags;
    }

    [Serializable]
    public struct Customers
    {
        /// <summary>
        /// IsCustomerGroupEnabled searches the entries of these settings by group Guid.
        /// </summary>
        public CustomerGroupSettings initialCustomerGroupSettings;

        /// <summary>
        /// Its area is computed once in Initialize and cached in dailyCustomerCurveArea.
        /// </summary>
        [AnimationCurveArea]
        public AnimationCurve dailyCustomerSpawnCurve;
        public TextAsset potionAppealValueData;

        public int evaluatePotionStaminaCost;
        public int purchaseStaminaCost;

        public float lowAppealMax;
        public float tooExpensiveForItsGradeAppealMax;
        public float matchingPriceSegmentAppealBonus;
        public float nonMatchingPriceSegmentAppealBonus;

        public float cashRegisterQueueOffset;
        public float minimumCustomerSpawnInterval;
        public float clientGroupUpdateIntervalHours;
        public float purchaseAnimationDuration;
        public float browsingMinDuration;
        public float browsingMaxDuration;
        public float visitRoomStaminaCostMultiplier;
        public float salesBoothVisitDuration;

        public float customerSpawnMultiplier;
        public float customerSpawnClampFactor;

        public float minNewKeyPotionUnlockDays;
        public float maxNewKeyPotionUnlockDays;

        public float customerSpeechBubbleChance;
        public float customerSpeechBubbleDuration;
        public float customerSpeechBubbleEnterTriggerDistance;
        public float customerSpeechBubbleExitTriggerDistance;
        public float customerReactionTextDuration;
        public float customerDrinkAnimationChance;
        public CustomerPotionAnimationAuthoring customerDrinkAnimations;

        public int cashierQueueTooLong;
        public int minCustomerCredits;
        public int maxCustomerCredits;
        [Tooltip("Stop browsing if credits < limit")]
        public int leaveCreditLimit;

        public float shockMoveSpeedMultiplier;
    }

    public static readonly Worker.SkillType[] WorkerSkillDisplayOrder =
    {
        Worker.SkillType.Alchemy,
        Worker.SkillType.Machinery,
        Worker.SkillType.Sales,
        Worker.SkillType.Gardening,
        Worker.SkillType.Greasing,
        Worker.SkillType.Administration,
    };

    public static readonly int[] MainWorkerSkillPriorities = { 1, 2, 3, 5, 6, 4 };

    public static readonly PotionCategory[] TrackedPotionCategories =
    {
        PotionCategory.Health,
        PotionCategory.Provisions,
        PotionCategory.Sorcery,
    };

    public string[] startupScriptsWithTutorial;
    public string[] startupScriptsWithoutTutorial;
    public string[] otherScriptsToCopy;
    public string[] startupWholesaleIngredients;
    public Achievements achievements;
    public AI ai;
    public Alchemy alchemy;
    public Animals animals;
    public Animation animation;
    public CameraConfig camera;
    public Construction construction;
    public Customers customers;
    public Economy economy;
    public Fame fame;
    public Goals goals;
    public Monsters monsters;
    public Quests quests;
    public Resources resources;
    /// <summary>
    /// GetSceneSettings searches sceneSettings here by sceneId.
    /// </summary>
    public HouseSceneConfiguration scenes;
    public Time time;
    public Tutorial tutorial;
    public UI ui;
    public VIPEndorsers vips;
    public VIPFactionTierEntry[] VIPFactionTiers;
    public Workers workers;
    public TextAsset launchMarketingCommentsData;
    public int numberOfDLCPackages;
    public Sigils sigils;

    public EditorDebug debug;

    //////////////////////////////////////////////////////////////////////////

    [NonSerialized]
    public ScenarioConfig scenario;

    /// <summary>
    /// Tag name to maximum active events, built by Initialize; stays null if Initialize returns
    /// early.
    /// </summary>
    [NonSerialized]
    public Dictionary<string, int> randomEventGroups;

    /// <summary>
    /// Skin name to its tag list, split from the comma-separated string in the JSON entry.
    /// </summary>
    [NonSerialized]
    public Dictionary<string, string[]> skinTags;

    [NonSerialized]
    public LaunchMarketingComment[] launchMarketingComments; // Contains the raw data from the marketing comments .json file

    [NonSerialized]
    public int[] xpNeededForNextLevel; //XP Required to get to next level

    [NonSerialized]
    public int[] minXPForLevel; //Min XP The Worker should have at a certain level (used for recovery after unfreezing)
    /// <summary>
    /// The spawn curve's GetArea(100f) result, stored at the end of Initialize so it does not need
    /// computing again.
    /// </summary>
    [NonSerialized]
    public float dailyCustomerCurveArea;

    /// <summary>
    /// Keyed by theme key; entries arrive asynchronously from AddCustomerTheme once their
    /// Addressable load completes.
    /// </summary>
    [NonSerialized]
    public Dictionary<string, List<CustomerTheme>> customerThemes;

    /// <summary>
    /// Checks three inputs first, and on the first missing one logs and returns, leaving every
    /// runtime table unset. After that the steps run in order, and an exception in one stops the
    /// rest. A duplicate key in either dictionary makes Dictionary.Add throw, and an unknown potion
    /// tag name makes Enum.Parse throw.
    /// </summary>
    public void Initialize()
    {
        if (scenario.potionAppealValues == null)
        {
            Debug.LogError("Potion appeal values missing from config");
            return;
        }

        if (!quests.randomEventGroupData)
        {
            Debug.LogError("Random event groups missing from config");
            return;
        }

        if (!animation.skinTags)
        {
            Debug.LogError("Skin tags missing from config");
            return;
        }

        // JsonUtility cannot read a top-level array, so the JSON must be an object whose "values"
        // array matches RandomEventGroupEntry.
        var randomEventGroupAsset = JsonUtility.FromJson<RandomEventGroupAsset>(quests.randomEventGroupData.text);

        randomEventGroups = new Dictionary<string, int>();
        foreach (var entry in randomEventGroupAsset.values)
        {
            randomEventGroups.Add(entry.tagName, entry.maxActiveEvents);
        }

        var skinTagAsset = JsonUtility.FromJson<SkinTagAsset>(animation.skinTags.text);
        skinTags = new Dictionary<string, string[]>();
        foreach (var entry in skinTagAsset.values)
        {
            // RemoveEmptyEntries drops blanks such as "a,,b" to ["a","b"], but spaces are not
            // trimmed, so "a, b" yields "a" and " b".
            string[] tags = entry.tags.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            skinTags.Add(entry.skinName, tags);
        }

        // Created only after the early checks pass; AddCustomerTheme, RemoveCustomerTheme and
        // ResetCustomerThemes all use this dictionary.
        customerThemes = new Dictionary<string, List<CustomerTheme>>();

        // Get marketing review comments from the json file that contains all the comments and their weights
        var commentAsset = JsonUtility.FromJson<LaunchMarketingCommentAsset>(launchMarketingCommentsData.text);

        // One runtime comment per JSON entry, in file order, so an index into
        // launchMarketingComments matches the entry's position in the file.
        launchMarketingComments = new LaunchMarketingComment[commentAsset.values.Length];

        for (int i = 0; i < commentAsset.values.Length; ++i)
        {
            LaunchMarketingCommentData asset = commentAsset.values[i];
            // The tag name is matched ignoring case, so "health" and "Health" give the same
            // PotionTag; a name with no matching member throws.
            launchMarketingComments[i] = new LaunchMarketingComment
            {
                Tag = (PotionTag)Enum.Parse(typeof(PotionTag), asset.TagName, true),
                TagWeight = asset.TagWeight,
                Importance = asset.Importance,
                MinRating = asset.MinRating,
                MaxRating = asset.MaxRating,
                TextKey = asset.TextKey
            };
        }

        // Index i holds the step from level i+1 to level i+2, so both arrays have maxLevel
        // entries.
        xpNeededForNextLevel = new int[workers.maxLevel];
        minXPForLevel = new int[workers.maxLevel];
        int totalXP = 0;
        for (int i = 0; i < workers.maxLevel; ++i)
        {
            // Example with baseLevelXP 100 and levelXPMultiplierIncrease 10: i=0 gives newLevel 2,
            // so 100*1 + 4*10 = 140; i=1 gives newLevel 3, so 200 + 90 = 290.
            int newLevel = i + 2;
            //Increasing XP Requirements Per Level After Level 1
            xpNeededForNextLevel[i] = (workers.baseLevelXP * (newLevel - 1)) + (newLevel * newLevel * workers.levelXPMultiplierIncrease);

            // minXPForLevel[0] is left at 0. With the numbers above and freezeXPRequiredAfterLevel
            // 2, index 1 gets 140 and index 2 gets 430; with a freeze value of 1, index 2 stays at
            // 140 because the running total no longer grows.
            if (i > 0)
            {
                if (i <= workers.freezeXPRequiredAfterLevel)
                {
                    totalXP += xpNeededForNextLevel[i - 1];
                }

                minXPForLevel[i] = totalXP;
            }
        }

        this.dailyCustomerCurveArea = this.customers.dailyCustomerSpawnCurve.GetArea(100f);
    }

    /// <summary>
    /// Ignores null or empty keys and keys already loaded, then loads the Addressable at
    /// "CustomerTheme/" plus the key. The key is added only when the load completes. Until then a
    /// second call with the same key passes the check and starts another load.
    /// </summary>
    public void AddCustomerTheme(string themeKey)
    {
        if (string.IsNullOrEmpty(themeKey) || customerThemes.ContainsKey(themeKey)) return;

        Addressables.LoadAssetAsync<CustomerThemeAsset>("CustomerTheme/" + themeKey).Completed += op =>
        {
            if (op.Status == AsyncOperationStatus.Succeeded)
            {
                // The overrides are copied into a new list before the loaded asset is released, so
                // the dictionary keeps its own list and not the asset's array.
                customerThemes.Add(themeKey, new List<CustomerTheme>(op.Result.themeOverrides));
                Addressables.Release(op.Result);
            }
            else
            {
                // On failure nothing is added, so a later call with the same key tries the load
                // again.
                Debug.LogError("Error loading customer theme " + themeKey);
            }
        };
    }

    /// <summary>
    /// Static and independent of instance state: turns JSON of the form {"values":[...]} into a
    /// PotionTag-to-appeal map. Tag names are matched ignoring case, the integer appeal values
    /// become floats, and a duplicate or unknown tag throws.
    /// </summary>
    public static Dictionary<PotionTag, PotionAppealValue> ReadPotionAppealData(TextAsset data)
    {
        var appealData = new Dictionary<PotionTag, PotionAppealValue>();

        var appealAsset = JsonUtility.FromJson<AppealValueAsset>(data.text);

        foreach (var entry in appealAsset.values)
        {
            appealData.Add((PotionTag)System.Enum.Parse(typeof(PotionTag), entry.tagName, true), new PotionAppealValue
            {
                PositiveAppeal = entry.positiveAppeal,
                NegativeAppeal = entry.negativeAppeal
            });
        }
        return appealData;
    }

    /// <summary>
    /// Removing a key that is not present does nothing. A load still pending from AddCustomerTheme
    /// is not cancelled, so its theme is added when the load completes.
    /// </summary>
    public void RemoveCustomerTheme(string themeKey)
    {
        if (string.IsNullOrEmpty(themeKey)) return;
        customerThemes.Remove(themeKey);
    }

    /// <summary>
    /// Like RemoveCustomerTheme, this does not stop pending loads, which can refill the dictionary
    /// afterwards.
    /// </summary>
    public void ResetCustomerThemes()
    {
        customerThemes.Clear();
    }

    /// <summary>
    /// Returns 0 for zero weight before any lookup. Branding scales the current game state's
    /// branding bonus by weight. Recipe_Potency uses potency only, and weight matters only through
    /// the zero check. Any other tag uses the scenario's appeal table.
    /// </summary>
    public float GetPotionAppeal(PotionTag tag, float potency, int weight)
    {
        if (weight == 0) return 0;

        if (tag == PotionTag.Branding)
        {
            return GameManager.Instance.GetGameState().Branding.AppealBonus * weight;
        }

        if (tag == PotionTag.Recipe_Potency)
        {
            // Example: potency 12, 2.5 appeal per point and cap 25 give 30, which is clamped to 25
            // and then rounded. Negative potency clamps to 0.
            return Utils.RoundToInt(Mathf.Clamp(potency * GameManager.Config.alchemy.appealPerPointOfPotency, 0f, GameManager.Config.alchemy.potencyTagAppealCap));
        }

        // The sign of weight chooses the column: NegativeAppeal 3 with weight -2 gives -6. A tag
        // missing from potionAppealValues throws KeyNotFoundException.
        return (weight > 0 ? scenario.potionAppealValues[tag].PositiveAppeal : scenario.potionAppealValues[tag].NegativeAppeal) * weight;
    }

    /// <summary>
    /// Linear search that returns the Enabled flag of the first entry whose group Guid matches; an
    /// id with no entry counts as disabled.
    /// </summary>
    public bool IsCustomerGroupEnabled(Guid id)
    {
        foreach (var entry in customers.initialCustomerGroupSettings.entries)
        {
            if (entry.CustomerGroup.Id.Guid == id)
            {
                return entry.Enabled;
            }
        }

        return false;
    }

    /// <summary>
    /// Array.Find returns the first setting with an equal sceneId, or the type's default value when
    /// none matches.
    /// </summary>
    public HouseSceneSettings GetSceneSettings(string sceneId)
    {
        return Array.Find(scenes.sceneSettings, s => s.sceneId == sceneId);
    }
}

[Serializable]
public class RoomSizeModifier
{
    public int maxWidth;
    public int roomRatingBonus;
}

/// <summary>
/// Runtime form of AppealValueAssetEntry, filled by ReadPotionAppealData.
/// </summary>
public class PotionAppealValue
{
    public float PositiveAppeal;
    public float NegativeAppeal;
}

/// <summary>
/// Root wrapper that JsonUtility needs, because it cannot read a bare JSON array.
/// </summary>
[Serializable]
public class AppealValueAsset
{
    public AppealValueAssetEntry[] values;
}

[Serializable]
public class AppealValueAssetEntry
{
    public string tagName;
    public int positiveAppeal;
    public int negativeAppeal;
}

[Serializable]
public class RandomEventGroupAsset
{
    public RandomEventGroupEntry[] values;
}

[Serializable]
public class RandomEventGroupEntry
{
    public string tagName;
    public int maxActiveEvents;
}

public class SkinTags
{
    public string skinName;
    public string[] tags;
}

/// <summary>
/// Tags are kept as one comma-separated string in JSON and split into an array by Initialize.
/// </summary>
[Serializable]
public class SkinTagAssetEntry
{
    public string skinName;
    public string tags;
}

[Serializable]
public class SkinTagAsset
{
    public SkinTagAssetEntry[] values;
}

[Serializable]
public class PlayerInfoAsset
{
    public string actorName;
    public string shortActorName;
    public string houseNameKey;
    public int potionNameGroup;
    public MarketSegment[] marketSegments;
    public string AIUpdateFunc;
}

[Serializable]
public class VIPFactionTierEntry
{
    public string faction;
    public int numSuccessfulRequests;
    public int tier;
    public string newTierConversation;
    public float baseFame;
}

/// <summary>
/// TagName must name a PotionTag member, matched ignoring case in Initialize; the other fields are
/// copied over unchanged.
/// </summary>
[Serializable]
public class LaunchMarketingCommentData
{
    public string TagName;
    public int TagWeight;
    public int Importance;
    public int MinRating;
    public int MaxRating;
    public string TextKey;
}

[Serializable]
public class LaunchMarketingCommentAsset
{
    public LaunchMarketingCommentData[] values;
}

public partial struct GameEvent : IComponentData
{
    /// <summary>
    /// Tag with no data; both Create overloads add it only when lateUpdate is true.
    /// </summary>
    public struct UntilEndOfFrame : IComponentData
    {
    }

    /// <summary>
    /// Records commands only: the entity exists once the buffer plays back, and the returned Entity
    /// is a deferred handle that is meaningful only to later commands in this same buffer. The
    /// entity carries the GameEvent tag and the payload T.
    /// </summary>
    public static Entity Create<T>(EntityCommandBuffer ecb, T data, bool lateUpdate=false) where T: struct, IComponentData
    {
        Entity evt = ecb.CreateEntity();
        ecb.AddComponent<GameEvent>(evt);
        ecb.AddComponent<T>(evt, data);

        if (lateUpdate)
            ecb.AddComponent<UntilEndOfFrame>(evt);
        
        return evt;
    }

    /// <summary>
    /// Makes the structural change at once through the default world's EntityManager, so it needs
    /// that world to exist and must run where structural changes are allowed, not inside a job.
    /// </summary>
    public static Entity Create<T>(T data, bool lateUpdate=false) where T: struct, IComponentData
    {
        EntityManager mgr = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity evt = mgr.CreateEntity();
        mgr.AddComponent<GameEvent>(evt);
        mgr.AddComponentData(evt, data);

        if (lateUpdate)
            mgr.AddComponent<UntilEndOfFrame>(evt);
        
        return evt;
    }
}

/// <summary>
/// Options gathered for starting a new game; scenarioConfig is the same type as the configuration's
/// non-serialized scenario field.
/// </summary>
public class NewGameOptions
{
    public GameDifficulty difficulty;
    public string sceneId;
    public ScenarioConfig scenarioConfig;
}
