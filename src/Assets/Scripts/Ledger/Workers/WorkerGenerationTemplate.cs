using System;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Serializable so Unity shows these fields in the inspector and stores them with whatever asset
/// holds the template.
/// </summary>
[Serializable]
public class WorkerGenerationTemplate
{
    // Used only to differentiate worker types
    [Header("Used only to differentiate worker types")]
    public string PrefabName;

    // How many random traits are generated 
    [Header("How many random traits are generated")]
    public int RandomTraitsMin;

    // Percentage (0-100)
    [Header("Generation chance in percentage (0-100)")]
    public int SpawnChance;

    // If different values are not added, all skill values are 1
    [Header("If different values are not added, all skill values are 1")]
    public List<WorkerGenerationSkills> StartingValuesForSkills = new List<WorkerGenerationSkills>();

    // Worker will always be generated with all these traits
    [Header("Add ALL of these on generation")]
    public List<WorkerTrait> AllForcedTraits = new List<WorkerTrait>();

    // Worker will always be generated with one of these traits
    [Header("Add ONE of these on generation")]
    public List<WorkerTrait> OneForcedTrait = new List<WorkerTrait>();

    /// <summary>
    /// Upper bound that pairs with RandomTraitsMin. It defaults to 1, while the minimum defaults to
    /// 0.
    /// </summary>
    public int RandomTraitsMax = 1;
    
    // Randomize stamina with these values
    [Header("Randomize stamina with these values")]
    public int StaminaMin = 17;
    /// <summary>
    /// The default stamina range is 17 to 22.
    /// </summary>
    public int StaminaMax = 22;
}

[Serializable]
public class WorkerGenerationSkills
{
    public Worker.SkillType Type;
    /// <summary>
    /// An entry defaults to 2, which differs from the 1 given to skills that have no entry at all.
    /// </summary>
    public int Value = 2;
}
