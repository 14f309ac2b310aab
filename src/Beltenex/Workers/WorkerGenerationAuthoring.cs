/*
 * Holds the designer-editable settings for the pool of hireable workers. These cover the pool's
 * size limit, the hours at which workers are added and removed, and the min/max counts for each.
 * The asset also stores template lists and how many localized worker names exist.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName="PT/Worker Generation Data")]
public class WorkerGenerationAuthoring : ScriptableObject {
    [Header("How many hireable workers can be available?")]
    public int MaxHireableWorkers;
    
    [Header("What hour to generate new hireable workers?")]
    public int NewWorkersHour;
    
    [Header("How many hireable workers are generated?")]
    public int NewWorkersMin;
    /// <summary>
    /// NewWorkersMin and NewWorkersMax form a count range, as do RemoveWorkersMin and
    /// RemoveWorkersMax below.
    /// </summary>
    public int NewWorkersMax;
    
    [Header("What hour to remove old hireable workers?")]
    public int RemoveWorkersHour;
    
    [Header("How many hireable workers are removed?")]
    public int RemoveWorkersMin;
    public int RemoveWorkersMax;
    public List<WorkerGenerationTemplate> entries;
    public List<WorkerGenerationTemplate> forced;

    [Header("How many localized worker names are available?")]
    public int LocalizedWorkerNameCount;
}
