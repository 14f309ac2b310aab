/*
 * An asset, created from the editor's asset menu, that holds a list of worker trait records.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Entities;
using Unity.Transforms;
using Unity.Collections;

[CreateAssetMenu(menuName = "PT/Worker Trait Data")]
public class WorkerTraitAuthoring : ScriptableObject
{
    public List<WorkerTraitData> entries;
}
