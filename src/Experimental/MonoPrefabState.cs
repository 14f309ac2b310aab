/*
 * System state component storing a spawn index; it remains after its entity is destroyed until it
 * is removed explicitly.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Experimental.Video;

public struct MonoPrefabState : ISystemStateComponentData
{
	public Int32 SpawnIndex;
}
