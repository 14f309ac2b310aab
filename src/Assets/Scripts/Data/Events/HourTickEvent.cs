/*
 * ECS event component carrying the WorldTime value of an hour tick.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct HourTickEvent : IComponentData
{
	public WorldTime Time;
}
