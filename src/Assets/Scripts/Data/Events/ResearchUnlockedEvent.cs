/*
 * ECS event component carrying the single Guid of unlocked research.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct ResearchUnlockedEvent : IComponentData
{
	public Guid Id;
}
