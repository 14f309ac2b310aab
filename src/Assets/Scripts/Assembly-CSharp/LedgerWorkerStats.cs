/*
 * Builds the data the ledger shows for one worker from one of four sources: a live worker entity
 * read from the ECS world, a candidate rolled by weighted template choice, a given generation
 * template, or a saved hireable worker. The generating constructors fill the skill list in
 * skill-type order, and SkillMain indexes that list by type, so a saved list must keep the same
 * order. LedgerWorkerStatsValues holds the shown numbers, and UpdateValues refreshes them from the
 * entity. LedgerWorkerStatsSkills pairs a skill type with its level and a main flag.
 */
using Unity.Entities;
using Unity.Collections;
using static Database;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using static SoulMirror;

[System.Serializable]
public class LedgerWorkerStats
{
    /// <summary>
    /// Stays Entity.Null for generated candidates; only the entity constructor sets it, and Compare
    /// matches on it.
    /// </summary>
    public Entity entity = Entity.Null;

    public string skinName = "";
    public Sprite portrait = null;
    public Sprite uniform = null;

    private string _name = "";
    /// <summary>
    /// Stores the raw name and passes it through Worker.GetLocalizedName on every read, so the
    /// setter takes the unlocalized form.
    /// </summary>
    public string name
    {
        get { return Worker.GetLocalizedName(_name); }
        set { _name = value; }
    }
    public string title = "";
    public Worker.SkillType profession = Worker.SkillType.None;

    public List<WorkerTrait> traits = new List<WorkerTrait>();
    public LedgerWorkerStatsValues values = new LedgerWorkerStatsValues();

    public List<LedgerWorkerStatsSkills> skills = new List<LedgerWorkerStatsSkills>();

    /// <summary>
    /// roam and assigned are set as opposites from ManualAssignment; rest mirrors the worker's
    /// CrunchMode flag.
    /// </summary>
    public bool roam = false;
    public bool assigned = false;
    public bool rest = false;

    /// <summary>
    /// Clones are shown with a wage of zero.
    /// </summary>
    public bool isClone = false;

    public LedgerWorkerStats(){}

    /// <summary>
    /// Snapshots a live worker entity; Entity.Null leaves every field at its default. The entity
    /// must carry NPC.State, NPC.Stamina, AnimationSkin, Worker.State, a WorkerTraitEntry buffer
    /// and a Worker.Skill buffer with at least Worker.NumSkills entries, because each is read
    /// without a check.
    /// </summary>
    public LedgerWorkerStats(Entity entity_)
    {
        if(entity_ == Entity.Null)
            return;

        entity = entity_;

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        NPC.State state = entityManager.GetComponentData<NPC.State>(entity);
        NPC.Stamina stamina = entityManager.GetComponentData<NPC.Stamina>(entity);
        AnimationSkin skin = entityManager.GetComponentData<AnimationSkin>(entity);

        skinName = skin.DefaultSkinName.ToString();
        string uniformString = skin.UniformSkinName.ToString();

        // This default skin name is swapped for another before the portrait lookup.
        if(skinName == "Special Trailer Witch")
        {
            skinName = "Special Trailer Witch Rose";
        }

        portrait = GameManager.UIManager.IconRegistry.GetWorkerPortrait(skinName);
        uniform = GameManager.UIManager.IconRegistry.GetWorkerPortrait(uniformString);
        _name = state.Name.ToString();
        isClone = entityManager.HasComponent<Clone>(entity);

        traits = new List<WorkerTrait>();
        DynamicBuffer<WorkerTraitEntry> traitEntries = entityManager.GetBuffer<WorkerTraitEntry>(entity_);
        for (int i = 0; i < traitEntries.Length; i++)
        {
            traits.Add(traitEntries[i].Type);
        }

        values = new LedgerWorkerStatsValues();
        // Stamina and experience are truncated to whole numbers for display.
        values.staminaCurrent = (int)stamina.CurrentStamina;
        values.staminaFull = (int)stamina.MaxStamina;

        Worker.State workerState = entityManager.GetComponentData<Worker.State>(entity);
        values.experienceCurrent = (int)workerState.Experience;
        // The bar's target is the XP needed for the next level, so level 3 shows progress toward
        // GetMinXPForLevel(4).
        values.experienceFull = Worker.GetMinXPForLevel(workerState.Level + 1);
        values.level = workerState.Level;
        values.wage = isClone ? 0 : workerState.Wage;
        values.mood = workerState.Mood;
        values.moodStatus = workerState.MoodStatus;

        // Room rating is 0 when the worker is in no room.
        if(state.CurrentRoom != Entity.Null)
            values.roomRating = entityManager.GetComponentData<Room>(state.CurrentRoom).Rating;
        else
            values.roomRating = 0f;

        // Task text priority is resting, then idle, then the current task's description by kind
        // (operate, construct, deliver). A worker with none of these states is shown idle. A
        // current task of some other kind leaves the default "-".
        if(entityManager.HasComponent<Worker.Resting>(entity))
        {
            values.task = Localize.GetText("Worker/Resting");
        }
        else if(entityManager.HasComponent<NPC.Idle>(entity))
        {
            values.task = Localize.GetText("Worker/Idle");
        }
        else if(entityManager.HasComponent<NPC.CurrentTask>(entity))
        {
            Entity task = entityManager.GetComponentData<NPC.CurrentTask>(entity).Task;

            if(entityManager.HasComponent<WorkerTaskOperate>(task))
            {
                WorkerTaskOperate op = entityManager.GetComponentData<WorkerTaskOperate>(task);
                values.task = op.GetDescription();
            }
            else if(entityManager.HasComponent<WorkerTaskConstruct>(task))
            {
                WorkerTaskConstruct con = entityManager.GetComponentData<WorkerTaskConstruct>(task);
                values.task = con.GetDescription();
            }
            else if(entityManager.HasComponent<NPCTaskDeliver>(task))
            {
                NPCTaskDeliver der = entityManager.GetComponentData<NPCTaskDeliver>(task);
                values.task = der.GetDescription();
            }
        }
        else
        {
            values.task = Localize.GetText("Worker/Idle");
        }

        skills = new List<LedgerWorkerStatsSkills>();
        DynamicBuffer<Worker.Skill> skillsData = entityManager.GetBuffer<Worker.Skill> (entity);
        // One entry per skill type in type order, read from the buffer by index, which SkillMain
        // relies on.
        for (int i = 0 ; i < Worker.NumSkills ; i++)
        {
            skills.Add(new LedgerWorkerStatsSkills((Worker.SkillType)i, skillsData[i].Value));
        }

        // Flags the main skill entry; profession is then overwritten below by the entity's stored
        // profession, while the main flag stays.
        SkillMain();

        profession = workerState.Profession;

        roam = !entityManager.HasComponent<Worker.ManualAssignment>(entity);
        assigned = entityManager.HasComponent<Worker.ManualAssignment>(entity);
        rest = workerState.CrunchMode;

    }

    /// <summary>
    /// Rolls a new hire candidate with the given name. It picks a portrait not already in use and
    /// one generation template by weighted chance. From that template it takes skills, traits,
    /// stamina, wage and tycoon points, and it chooses a uniform from the main skill.
    /// </summary>
    public LedgerWorkerStats(string name_)
    {
        portrait = GetWorkerPortrait();
        _name = name_;

        // Sum of every template weight; the roll below lands in [0, total).
        int totalChance = 0;

        for(int i = 0; i < GameManager.Config.workers.workerGeneration.entries.Count; i++)
        {
            totalChance += GameManager.Config.workers.workerGeneration.entries[i].SpawnChance;
        }

        skills = new List<LedgerWorkerStatsSkills>();
        traits = new List<WorkerTrait>();

        // Example: weights 50, 30 and 20 give a total of 100. A roll of 65 misses [0,50), so
        // currentTemp becomes 50, and then falls in [50,80), picking the second template.
        int rand = Random.Range(0, totalChance);

        int currentTemp = 0;

        for(int i = 0; i < GameManager.Config.workers.workerGeneration.entries.Count; i++)
        {
            WorkerGenerationTemplate template = GameManager.Config.workers.workerGeneration.entries[i];

            if(rand >= currentTemp && rand < currentTemp + template.SpawnChance)
            {
                // Skills the template omits start at 1, so the list ends with exactly NumSkills
                // entries in type order.
                for(int j = 0; j < Worker.NumSkills; j++)
                {
                    bool foundStartingValue = false;

                    for(int k = 0; k < template.StartingValuesForSkills.Count; k++)
                    {
                        if((int)template.StartingValuesForSkills[k].Type == j)
                        {
                            skills.Add(new LedgerWorkerStatsSkills(template.StartingValuesForSkills[k].Type,template.StartingValuesForSkills[k].Value));
                            foundStartingValue = true;
                            break;
                        }
                    }

                    if(!foundStartingValue)
                        skills.Add(new LedgerWorkerStatsSkills((Worker.SkillType)j,1));
                }

                SkillMain();

                // Forced traits listed in the config's ignoredTraits are left out.
                for (int j = 0; j < template.AllForcedTraits.Count; j++)
                {
                    if (!GameManager.Config.workers.ignoredTraits.Contains(template.AllForcedTraits[j]))
                        traits.Add(template.AllForcedTraits[j]);
                }

                // Picks one trait from OneForcedTrait, starting at a random index and stepping
                // forward with wraparound past ignored ones. After Count tries without a match,
                // none is added.
                if (template.OneForcedTrait.Count > 0)
                {
                    int index = Random.Range(0, template.OneForcedTrait.Count);
                    int maxErrors = 0;
                    bool findTrait = true;

                    while (findTrait)
                    {
                        WorkerTrait tt = template.OneForcedTrait[index];
                        if (!GameManager.Config.workers.ignoredTraits.Contains(tt))
                        {
                            traits.Add(tt);
                            findTrait = false;
                        }
                        else
                        {
                            index++;
                            if (index >= template.OneForcedTrait.Count)
                                index = 0;
                        }

                        maxErrors++;
                        if (maxErrors >= template.OneForcedTrait.Count)
                            findTrait = false;
                    }
                }

                if (template.RandomTraitsMax > 0)
                {
                    // Integer Random.Range excludes its upper bound, so +1 makes the count
                    // inclusive: a minimum of 1 and a maximum of 3 yield 1, 2 or 3 traits.
                    AddRandomTraits(Random.Range(template.RandomTraitsMin, template.RandomTraitsMax + 1));
                }

                float staminaMin = template.StaminaMin;
                float staminaMax = template.StaminaMax;

                // Feeble keeps the lowest 20% of the stamina range and Tough the highest: with
                // 60..100, Feeble gives 60..68 and Tough 92..100. Feeble wins when both are
                // present.
                if (traits.Contains(WorkerTrait.Feeble))
                    staminaMax = staminaMin + ((staminaMax - staminaMin) * 0.2f);
                else if(traits.Contains(WorkerTrait.Tough))
                    staminaMin = staminaMax - ((staminaMax - staminaMin) * 0.2f);

                values = new LedgerWorkerStatsValues(Utils.RoundToInt(staminaMin), Utils.RoundToInt(staminaMax));

                values.wage = WorkerWagesManager.GetWage(skills);
                

                // Tycoon points are ten times the highest skill, so a highest skill of 4 gives 40,
                // and all skills at 0 give 0.
                int highestSkill = 0;

                for (int j = 0; j < skills.Count; j++)
                {
                    if (highestSkill < skills[j].value)
                        highestSkill = skills[j].value;
                }

                int tycoon = 0;

                if (highestSkill > 0)
                    tycoon = highestSkill * 10;

                values.tycoonPoints = tycoon;

                // Only the first matching template is used.
                break;

            }
            else
            {
                // Moves the lower edge up to the start of the next template's slot.
                currentTemp += GameManager.Config.workers.workerGeneration.entries[i].SpawnChance;
            }
        }

        // Runs last because the uniform depends on the main skill computed above.
        GetWorkerUniform();
    }

    /// <summary>
    /// Names of skins not reserved for special use whose required DLC is -1, which needs no DLC, or
    /// is enabled.
    /// </summary>
    private List<string> GetSkinNames()
    {
        List<int> dlcs = GameManager.DLCManager.GetEnabledDLCs();
        return (
            from s in Database.GetItems<WorkerSkin>()
            where !s.SpecialUse && (s.RequiredDLC == -1 || dlcs.Contains(s.RequiredDLC))
            select s.SkinName
        ).ToList();
    }

    /// <summary>
    /// Picks a random skin and sets skinName as a side effect. The first pass scans every skin once
    /// from a random start and takes the first one for which WorkerSkinFound(..., true) is false.
    /// The second pass does the same with false, and if that also finds none, a random skin is
    /// taken anyway. It needs a non-empty skin list.
    /// </summary>
    private Sprite GetWorkerPortrait()
    {
        List<string> skins = GetSkinNames();

        Sprite portrait = null;

        int rand = Random.Range(0, skins.Count);
        int attempts = 0;

        while(portrait == null)
        {
            if(!GameManager.UIManager.ledgerPanel.workersPanel.WorkerSkinFound(skins[rand], true))
            {
                skinName = skins[rand];
                portrait = GameManager.UIManager.IconRegistry.GetWorkerPortrait(skinName);
            }
            else
            {
                rand++;
                if(rand >= skins.Count)
                    rand = 0;
            }

            attempts++;

            if(attempts >= skins.Count)
                break;
        }

        rand = Random.Range(0, skins.Count);
        attempts = 0;

        while(portrait == null)
        {
            if(!GameManager.UIManager.ledgerPanel.workersPanel.WorkerSkinFound(skins[rand], false))
            {
                skinName = skins[rand];
                portrait = GameManager.UIManager.IconRegistry.GetWorkerPortrait(skinName);
            }
            else
            {
                rand++;
                if(rand >= skins.Count)
                    rand = 0;
            }

            attempts++;

            // Once every skin has been tried, a random one is used, and the loop ends if it yields
            // a portrait.
            if(attempts >= skins.Count)
            {
                rand = Random.Range(0, skins.Count);
                skinName = skins[rand];
                portrait = GameManager.UIManager.IconRegistry.GetWorkerPortrait(skinName);
            }
        }

        return portrait;
    }

    /// <summary>
    /// Sets the uniform sprite from the main skill; skill types not listed here leave uniform
    /// unchanged.
    /// </summary>
    private void GetWorkerUniform()
    {
        Worker.SkillType mainskill = GameManager.UIManager.ledgerPanel.workersPanel.GetMainSkill(skills).type;

        switch(mainskill)
        {
            case Worker.SkillType.Administration:
                uniform = GameManager.UIManager.IconRegistry.GetWorkerPortrait("Manager Sand");
                break;
            case Worker.SkillType.Alchemy:
                uniform = GameManager.UIManager.IconRegistry.GetWorkerPortrait("Alchemist Sand");
                break;
            case Worker.SkillType.Greasing:
                uniform = GameManager.UIManager.IconRegistry.GetWorkerPortrait("Greaser Sand");
                break;
            case Worker.SkillType.Machinery:
                uniform = GameManager.UIManager.IconRegistry.GetWorkerPortrait("Operator Sand");
                break;
            case Worker.SkillType.Sales:
                uniform = GameManager.UIManager.IconRegistry.GetWorkerPortrait("Clerk Sand");
                break;
            case Worker.SkillType.Gardening:
                uniform = GameManager.UIManager.IconRegistry.GetWorkerPortrait("Gardener Sand");
                break;
        }

        return;
    }

    /// <summary>
    /// Builds a candidate straight from a template: a random allowed skin, a name from the workers
    /// panel, and the same skill, stamina, wage and tycoon rules as the rolling constructor. Here
    /// the forced traits are added without the ignored-trait filter, and no random traits are
    /// added.
    /// </summary>
    public LedgerWorkerStats(WorkerGenerationTemplate template)
    {
        List<string> skins = GetSkinNames();
        skinName = skins[Random.Range(0, skins.Count)];
        portrait = GameManager.UIManager.IconRegistry.GetWorkerPortrait(skinName);
        _name = GameManager.UIManager.ledgerPanel.workersPanel.GetName();

        skills = new List<LedgerWorkerStatsSkills>();
        traits = new List<WorkerTrait>();

        for(int i = 0; i < Worker.NumSkills; i++)
        {
            bool foundStartingValue = false;

            for(int j = 0; j < template.StartingValuesForSkills.Count; j++)
            {
                if((int)template.StartingValuesForSkills[j].Type == i)
                {
                    skills.Add(new LedgerWorkerStatsSkills(template.StartingValuesForSkills[j].Type,template.StartingValuesForSkills[j].Value));
                    foundStartingValue = true;
                    break;
                }
            }

            if(!foundStartingValue)
                skills.Add(new LedgerWorkerStatsSkills((Worker.SkillType)i,1));
        }

        SkillMain();

        if (template.OneForcedTrait.Count > 0)
            traits.Add(template.OneForcedTrait[Random.Range(0, template.OneForcedTrait.Count)]);

        for(int i = 0; i < template.AllForcedTraits.Count; i++)
        {
            traits.Add(template.AllForcedTraits[i]);
        }

        float staminaMin = template.StaminaMin;
        float staminaMax = template.StaminaMax;

        if (traits.Contains(WorkerTrait.Feeble))
            staminaMax = staminaMin + ((staminaMax - staminaMin) * 0.2f);
        else if(traits.Contains(WorkerTrait.Tough))
            staminaMin = staminaMax - ((staminaMax - staminaMin) * 0.2f);

        values = new LedgerWorkerStatsValues(Utils.RoundToInt(staminaMin), Utils.RoundToInt(staminaMax));

        values.wage = WorkerWagesManager.GetWage(skills);

        int highestSkill = 0;

        for (int j = 0; j < skills.Count; j++)
        {
            if (highestSkill < skills[j].value)
                highestSkill = skills[j].value;
        }

        int tycoon = 0;

        if (highestSkill > 0)
            tycoon = highestSkill * 10;

        values.tycoonPoints = tycoon;

        GetWorkerUniform();
    }

    /// <summary>
    /// Restores a saved hireable worker. The saved skin is kept only while it is still allowed, for
    /// example if its DLC is enabled; otherwise a random allowed skin replaces it. Skills and
    /// traits are used as stored, and stamina becomes both current and full because min and max are
    /// equal. Level is 1, and wage and tycoon points are recomputed.
    /// </summary>
    public LedgerWorkerStats(SaveData.HireableWorkers worker)
    {
        List<string> skins = GetSkinNames();
        if (skins.Contains(worker.portrait))
        {
            skinName = worker.portrait;
        }
        else
        {
            skinName = skins[Random.Range(0, skins.Count)];
        }
        portrait = GameManager.UIManager.IconRegistry.GetWorkerPortrait(skinName);
        _name = worker.name;
        skills = worker.skills;
        traits = worker.traits;

        SkillMain();

        values = new LedgerWorkerStatsValues(worker.stamina, worker.stamina);

        values.wage = WorkerWagesManager.GetWage(skills);
        values.level = 1;

        int highestSkill = 0;

        for (int j = 0; j < skills.Count; j++)
        {
            if (highestSkill < skills[j].value)
                highestSkill = skills[j].value;
        }

        int tycoon = 0;

        if (highestSkill > 0)
            tycoon = highestSkill * 10;

        values.tycoonPoints = tycoon;

        GetWorkerUniform();
    }

    /// <summary>
    /// Adds the given number of innate traits that are not in ignoredTraits. Each pick starts at a
    /// random candidate and steps forward with wraparound past traits the worker already has.
    /// </summary>
    private void AddRandomTraits(int amount)
    {
        EntityManager dstManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        DatabaseSystem existingSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>();
        NativeHashMap<int, WorkerTraitData> workerTraitLookup = existingSystem.workerTraitLookup;

        List<WorkerTrait> innatesTraits = new List<WorkerTrait>();

        // Casts 0..N-1 to WorkerTrait, which assumes the enum's values run contiguously from 0.
        for (int i = 0; i < System.Enum.GetValues(typeof(WorkerTrait)).Length; i++)
        {
            if (WorkerTraits.GetData((WorkerTrait)i, in workerTraitLookup).Category == WorkerTraitCategory.Innate
             && !GameManager.Config.workers.ignoredTraits.Contains((WorkerTrait)i))
                innatesTraits.Add((WorkerTrait)i);
        }

        for (int i = 0; i < amount; i++)
        {
            int index = Random.Range(0, innatesTraits.Count);
            int maxErrors = 0;
            while (traits.Contains(innatesTraits[index]))
            {
                index++;
                if (index >= innatesTraits.Count)
                    index = 0;
                maxErrors++;
                if (maxErrors >= innatesTraits.Count)
                    break;
            }
            traits.Add(innatesTraits[index]);
        }

    }
    

    /// <summary>
    /// Asks the workers panel for the main skill, stores its type as profession and flags that
    /// entry, indexing the list by the type's integer value. This needs NumSkills entries in type
    /// order. Earlier main flags are not cleared.
    /// </summary>
    public void SkillMain()
    {
        profession = GameManager.UIManager.ledgerPanel.workersPanel.GetMainSkill(skills).type;
        
        skills[(int)profession].main = true;
    }

    /// <summary>
    /// Equality by entity only, so two generated candidates, both Entity.Null, match each other.
    /// </summary>
    public bool Compare(LedgerWorkerStats worker)
    {
        return this.entity == worker.entity;
    }
}

/// <summary>
/// Display numbers for one worker; tycoonPoints is set only by the generating constructors.
/// </summary>
public class LedgerWorkerStatsValues
{
    public int staminaCurrent = 0;
    public int staminaFull = 0;

    public int experienceCurrent = 0;
    public int experienceFull = 0;

    public int level = 0;

    public float wage = 0;

    public float mood = 0;
    /// <summary>
    /// moodChange and promotionMoodPenalty are filled only by UpdateValues.
    /// </summary>
    public float moodChange = 0;

    public float promotionMoodPenalty = 0;

    public Worker.MoodState moodStatus = Worker.MoodState.None;

    public float roomRating = 0;

    public int tycoonPoints = 0;

    public string task = "-";

    public LedgerWorkerStatsValues() { }

    /// <summary>
    /// Rolls stamina in the inclusive range (60 and 68 give 60..68) and starts the worker full.
    /// </summary>
    public LedgerWorkerStatsValues(int staminaMin, int staminaMax)
    {
        staminaCurrent = Random.Range(staminaMin, staminaMax + 1);
        staminaFull = staminaCurrent;
    }

    public LedgerWorkerStatsValues(LedgerWorkerStatsValues values_)
    {
        this.staminaCurrent = values_.staminaCurrent;
        this.staminaFull = values_.staminaFull;
        this.experienceCurrent = values_.experienceCurrent;
        this.experienceFull = values_.experienceFull;
        this.level = values_.level;
        this.wage = values_.wage;
        this.mood = values_.mood;
        this.moodChange = values_.moodChange;
        this.promotionMoodPenalty = values_.promotionMoodPenalty;
        this.moodStatus = values_.moodStatus;
        this.roomRating = values_.roomRating;
        this.task = values_.task;
    }

    /// <summary>
    /// Refreshes the values from a live entity; a null or destroyed entity keeps the numbers as
    /// they are.
    /// </summary>
    public void UpdateValues(Entity worker)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        if(worker != Entity.Null && entityManager.Exists(worker))
        {
            NPC.State state = entityManager.GetComponentData<NPC.State>(worker);
            NPC.Stamina stamina = entityManager.GetComponentData<NPC.Stamina>(worker);

            staminaCurrent = (int)stamina.CurrentStamina;
            staminaFull = (int)stamina.MaxStamina;

            Worker.State workerState = entityManager.GetComponentData<Worker.State>(worker);
            experienceCurrent = (int)workerState.Experience;
            experienceFull = Worker.GetMinXPForLevel(workerState.Level + 1);
            level = workerState.Level;
            wage = workerState.Wage;

            mood = workerState.Mood;
            moodChange = workerState.MoodChange;
            moodStatus = workerState.MoodStatus;

            // The penalty applies only while the worker is ready for promotion and its highest
            // skill is below 5. Days waited are whole game days since ReadyForPromotionSince, and
            // the penalty is the per-day amount times days, capped and negated. With 2 per day and
            // a cap of 10, 3 days give -6 and 7 days give -10. Otherwise the previous penalty
            // stays.
            if(workerState.ReadyForPromotionSince > 0)
            {
                Worker.SkillType mainskill;

                if(Worker.GetHighestSkill(entityManager.GetBuffer<Worker.Skill>(worker), out mainskill) < 5)
                {
                    int days = Mathf.FloorToInt((GameManager.Singletons.Get<GameTime>().Time - workerState.ReadyForPromotionSince) / (GameManager.Config.time.secondsPerGameHour * GameManager.Config.time.gameHoursPerDay));
                    promotionMoodPenalty = -Mathf.Min(GameManager.Config.workers.workerNotPromotedMoodPenaltyPerDay * days, GameManager.Config.workers.workerNotPromotedMaxMoodPenalty);
                }
            }

            if(state.CurrentRoom != Entity.Null)
                roomRating = entityManager.GetComponentData<Room>(state.CurrentRoom).Rating;
            else
                roomRating = 0f;
        }
        
        // Same task-text priority as the entity constructor; a current task of an unlisted kind
        // keeps the previous text.
        if(entityManager.HasComponent<Worker.Resting>(worker))
        {
            task = Localize.GetText("Worker/Resting");
        }
        else if(entityManager.HasComponent<NPC.Idle>(worker))
        {
            task = Localize.GetText("Worker/Idle");
        }
        else if(entityManager.HasComponent<NPC.CurrentTask>(worker))
        {
            Entity taskEntity = entityManager.GetComponentData<NPC.CurrentTask>(worker).Task;

            if(entityManager.HasComponent<WorkerTaskOperate>(taskEntity))
            {
                WorkerTaskOperate op = entityManager.GetComponentData<WorkerTaskOperate>(taskEntity);
                task = op.GetDescription();
            }
            else if(entityManager.HasComponent<WorkerTaskConstruct>(taskEntity))
            {
                WorkerTaskConstruct con = entityManager.GetComponentData<WorkerTaskConstruct>(taskEntity);
                task = con.GetDescription();
            }
            else if(entityManager.HasComponent<NPCTaskDeliver>(taskEntity))
            {
                NPCTaskDeliver der = entityManager.GetComponentData<NPCTaskDeliver>(taskEntity);
                task = der.GetDescription();
            }
        }
        else
        {
            task = Localize.GetText("Worker/Idle");
        }
    }
}

/// <summary>
/// One skill entry; main marks the profession skill and is set by SkillMain.
/// </summary>
public class LedgerWorkerStatsSkills
{
    public Worker.SkillType type;
    public int value;

    public bool main;

    public LedgerWorkerStatsSkills(Worker.SkillType type_, int value_, bool main_ = false)
    {
        this.type = type_;
        this.value = value_;
        this.main = main_;
    }
}
