using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// One entry per machine and item; NumCompletedPhases is tracked against NumPhases.
/// </summary>
public struct WorkPhaseStatus : IBufferElementData
{
	public Guid ItemId;
	public Entity Machine; //a work phase will be created/completed per machine and stack
	public int NumCompletedPhases;
	public int NumPhases;
	public int PhasesInProgress;
}
