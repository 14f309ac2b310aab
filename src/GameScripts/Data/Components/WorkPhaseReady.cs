using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Signals phase progress for one ItemId across machines.
/// </summary>
public struct WorkPhaseReady : IComponentData
{
	public Guid ItemId;
	public int NumCompletedPhases;
	public bool AllPhasesComplete; //whether all machines have completed their phases
}
